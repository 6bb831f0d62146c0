using ApiCatalog.Exceptions;
using ApiCatalog.Model;
using ApiPolaris.WebConnect.Models;
using Newtonsoft.Json;
using piu_GestionStock.Metier.BaseSetup.MetierArticle;
using piu_GestionStock.Metier.BaseSetup.MetierCritmod;
using piu_GestionStock.Metier.BaseSetup.MetierCritstat;
using piu_GestionStock.Metier.BaseSetup.MetierGroupeTheme;
using piu_GestionStock.Metier.BaseSetup.MetierNiveau;
using piu_GestionStock.Metier.BaseSetup.MetierPlanSolde;
using piu_GestionStock.Metier.BaseSetup.MetierSiSite;
using piu_GestionStock.Metier.BaseSetup.MetierTask;
using piu_GestionStock.Metier.BaseSetup.MetierTheme;
using piu_GestionStock.Metier.RepProduit.Stat;
using piu_GestionStock.Metier.RepStock;
using piu_GestionStock.Metier.RepWebConnect;
using piu_GestionStock.Tarifs;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionSQL.AutoSql;
using RepGestionSQL.SqlOld;
using RepGestionSQL.SqlParametre;
using RepMetier.Metier.BaseSetup.MetierModele;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet;
using TemplateObjet.API;
using WebConnect;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;
using ParamsControl = TemplateObjet.ParamsControl;

namespace ApiPolaris.WebConnect
{
    public partial class Catalog : WebConnect, IRestAPI
    {
        /// <summary>
        /// Obtient les niveaux de type 3 des produits
        /// </summary>
        /// <param name="ctx">Objets contenant les informations de contexte du client</param>
        /// <param name="session">Session WebConnect</param>
        /// <param name="filtreProduit">Filtres à appliquer pour obtenir les produits</param>
        /// <param name="derniereModification">Si précisé, ne renvoi que les niveaux ayant changées depuis cette date</param>
        /// <param name="pager">Informations sur comment paginer les résultats</param>
        [RestApi]
        [RestApiDoc("Obtient les informations étendues de niveaux de type 3 des produits")]
        [return: RestApiDoc("Niveaux")]
        public async Task<WebServiceCore.SQL.PagedResult<WebConnectNiveauComplete>> GetNiveaux3Ext(
            ContexteReplicateur ctx,
            WebServiceSession session,

            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondant au filtrage")] FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")] DateTime? derniereModification = null,
            WebServiceCore.SQL.PagerConfig pager = null
        )
        {
            // Level type 3 uses the extended form. See GetNiveaux3Complete.
            return await GetNiveaux3Complete(session, ctx, derniereModification, pager, filtreProduit).ConfigureAwait(false);
        }

        /// <summary>
        /// Obtient les niveaux de type 4 des produits
        /// </summary>
        /// <param name="ctx">Objets contenant les informations de contexte du client</param>
        /// <param name="session">Session WebConnect</param>
        /// <param name="filtreProduit">Filtres à appliquer pour obtenir les produits</param>
        /// <param name="derniereModification">Si précisé, ne renvoi que les niveaux ayant changées depuis cette date</param>
        /// <param name="pager">Informations sur comment paginer les résultats</param>
        [RestApi]
        [RestApiDoc("Obtient les informations de niveaux de type 4 des produits")]
        [return: RestApiDoc("Niveaux")]
        public async Task<WebServiceCore.SQL.PagedResult<WebConnectNiveau>> GetNiveaux4(
            ContexteReplicateur ctx,
            WebServiceSession session,

            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondants au filtrage")] FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")] DateTime? derniereModification = null,
            WebServiceCore.SQL.PagerConfig pager = null
        )
        {
            // Level type 4 is returned in the basic form. GetNiveaux4Ext returns the extended form
            // of the same level.
            return await GetNiveaux4(session, ctx, derniereModification, pager, filtreProduit).ConfigureAwait(false);
        }

        /// <summary>
        /// Obtient les niveaux de type 4 des produits
        /// </summary>
        /// <param name="ctx">Objets contenant les informations de contexte du client</param>
        /// <param name="session">Session WebConnect</param>
        /// <param name="filtreProduit">Filtres à appliquer pour obtenir les produits</param>
        /// <param name="derniereModification">Si précisé, ne renvoi que les niveaux ayant changées depuis cette date</param>
        /// <param name="pager">Informations sur comment paginer les résultats</param>
        [RestApi]
        [RestApiDoc("Obtient les informations étendues de niveaux de type 4 des produits")]
        [return: RestApiDoc("Niveaux")]
        public async Task<WebServiceCore.SQL.PagedResult<WebConnectNiveauComplete>> GetNiveaux4Ext(
            ContexteReplicateur ctx,
            WebServiceSession session,

            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondant au filtrage")] FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")] DateTime? derniereModification = null,
            WebServiceCore.SQL.PagerConfig pager = null
        )
        {
            return await GetNiveaux4Complete(session, ctx, derniereModification, pager, filtreProduit).ConfigureAwait(false);
        }

        /// <summary>
        /// Obtient les produits invalidés, c'est à dire ceux qui ne doivent pas ou plus figurer sur le site.
        ///                                 En l'occurence, il s'agit de la totalité des articles gérés par le système, hormis ceux qui sont explicitement désignés pour être publiés sur le site.
        /// </summary>
        /// <param name="ctx">>Objets contenant les informations de contexte du client</param>
        /// <param name="session">Session WebConnect</param>
        /// <param name="pager">Informations sur comment paginer les résultats</param>
        [RestApi]
        [RestApiDoc("Obtient les produits invalidés, c'est à dire ceux qui ne doivent pas ou plus figurer sur le site.\r\n                                En l'occurence, il s'agit de la totalité des articles gérés par le système, hormis ceux qui sont explicitement désignés pour être publiés sur le site.")]
        [return: RestApiDoc("Produits invalidés")]
        public async Task<WebServiceCore.SQL.PagedResult<RefProduitInvalide>> GetProduitsInvalides(
            ContexteReplicateur ctx,
            WebServiceSession session,

            WebServiceCore.SQL.PagerConfig pager = null
        )
        {
            WebConnectConfig cfg = GetCfg(session);
            StringBuilder query = new StringBuilder();
            // Only rows whose code type is 0 are considered. Articles with no matching code row
            // drop out here, because of the LEFT JOIN to code.
            query.Append("{code}.type = 0");

            // A product is invalid if any level in its chain is quarantined: article, critmod,
            // model or classification.
            query.Append(" AND ({article}.quarantaine != 0 OR {critmod}.quarantaine != 0 OR {modele}.quarantaine != 0 OR {classification}.quarantaine != 0");
            if(cfg.QueProduitsPublies)
            {
                // When only published products go online, a product not flagged as published for
                // this site also counts as invalid, whether the flag is missing or zero.
                query.Append(" OR {si_critmod}.published IS NULL OR {si_critmod}.published = 0");
            }
            query.Append(")");
            // The si_critmod join is restricted to the configured site, so the published flag is
            // read for that site only.
            AutoSqlQuery<RefProduitInvalide> SQL = new AutoSqlQuery<RefProduitInvalide>(string.Format(@"article AS a
                                        LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
                                        LEFT JOIN si_critmod AS sc ON (sc.no_critmod = c.no_critmod AND sc.no_si_site = {0})
                                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                                        LEFT JOIN classification AS cl ON (m.no_classification = cl.no_classification)
                                        LEFT JOIN critcode AS cc ON (a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille)
                                        LEFT JOIN code AS cd ON (cd.no_code = cc.no_code)", cfg.NoSite), query.ToString(), null, null, "", "");

            // The default sort key DerniereModification is used when the caller gives no pager.
            return await PagedQuery<RefProduitInvalide>.RunAsync(ctx, SQL, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }


        /// <summary>
        /// Obtient les produits
        /// </summary>
        /// <param name="ctx">>Objets contenant les informations de contexte du client</param>
        /// <param name="session">Session WebConnect</param>
        /// <param name="filtreProduit">Filtres à appliquer pour obtenir les produits</param>
        /// <param name="derniereModification">Si précisé, ne renvoi que les produits ayant changés depuis cette date</param>
        /// <param name="pager">Informations sur comment paginer les résultats</param>
        /// <param name="dateSolde">Date de prise en compte des plans de promotion ou de solde, par défaut la date de jour est utilisé</param>
        /// <param name="isSolde">Le plan est en plan de solde</param>
        /// <param name="isPromo">Le plan est en plan de promotions</param>
        /// <param name="isInternet">Le plan est valable sur internet</param>
        /// <param name="isMagasin">Le plan est valable en boutique</param>
        /// <param name="codePromo">Code du plan</param>
        /// <param name="derniereChangement">Si précisé, ne renvoi que les produits ayant changés depuis cette date, (produit, prix et stock)</param>
        [RestApi]
        [RestApiDoc("Obtient les produits")]
        [return: RestApiDoc("Produits")]
        public async Task<PagedResult<Produit>> GetProduits(
            ContexteReplicateur ctx,
            WebServiceSession session,

            [RestApiDoc("Si précisé, ne renvoi que les produits correspondants au filtrage")] FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les produits ayant changés depuis cette date")] DateTime? derniereModification = null,
            WebServiceCore.SQL.PagerConfig pager = null,
            [RestApiDoc("Date de prise en compte des plans de promotion ou de solde, par défaut la date de jour est utilisé")] DateTime? dateSolde = null,
            [RestApiDoc("Le plan est en plan de solde")] bool isSolde = true,
            [RestApiDoc("Le plan est en plan de promotions")] bool isPromo = true,
            [RestApiDoc("Le plan est valable sur internet")] bool isInternet = true,
            [RestApiDoc("Le plan est valable en boutique")] bool isMagasin = true,
            [RestApiDoc("Code du plan")] string codePromo = "",
            [RestApiDoc("Si précisé, ne renvoi que les produits ayant changés depuis cette date, (produit, prix et stock)")] DateTime? derniereChangement = null
    )
        {
            WebConnectConfig cfg = GetCfg(session);
            List<string> clause = new List<string>();
            // The filter is always applied. GetCritmodQueryFromFilter returns a subquery of
            // critmod numbers, and @@No is matched against it.
            clause.Add(string.Format("@@No IN ({0})", GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_critmod", filtreProduit)));
            if (derniereModification != null)
            {
                // The "u" format gives a sortable universal form such as "2000-01-31 13:05:00Z".
                // The value is inlined as a SQL literal, not as a parameter.
                clause.Add(string.Format("@@DerniereModification >= '{0}'", derniereModification.Value.ToString("u")));
            }
            if (derniereChangement != null)
            {
                // This differs from derniereModification: per the parameter doc it also counts
                // price and stock changes.
                clause.Add(string.Format("@@DerniereChangement >= '{0}'", derniereChangement.Value.ToString("u")));
            }
            
            string queryMedia = "";

            // This applies only when a specific media type is requested. A photo with a null
            // typemedia is treated as type 2 here. For example, TypeMedia 2 keeps photos whose
            // typemedia is 2 or null.
            if (filtreProduit != null && filtreProduit.TypeMedia != null && filtreProduit.TypeMedia != TypeMedia.tm_All)
            {
                queryMedia = string.Format("and COALESCE(p.typemedia,2) = {0}", (int)filtreProduit.TypeMedia);
            }
            else
            {
                // With no filter, or with tm_All, only media whose typemedia is exactly 1 is
                // excluded. A null typemedia counts as 0, so it is kept.
                queryMedia = "and COALESCE(p.typemedia, 0) != 1";
            }

            AutoSqlQuery<Produit> query = new AutoSqlQuery<Produit>(
                string.Format(@"critmod AS c LEFT JOIN si_critmod AS sc ON(sc.no_critmod = c.no_critmod AND sc.no_si_site = {0})
                                        LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1) LEFT JOIN si_niveau1 AS sn1 ON(sn1.no_niveau1 = c.no_niveau1 AND sn1.no_si_site = {0})
                                        LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2) LEFT JOIN si_niveau2 AS sn2 ON(sn2.no_niveau2 = c.no_niveau2 AND sn2.no_si_site = {0})
                                        LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3) LEFT JOIN si_niveau3 AS sn3 ON(sn3.no_niveau3 = c.no_niveau3 AND sn3.no_si_site = {0})
                                        LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4) LEFT JOIN si_niveau4 AS sn4 ON(sn4.no_niveau4 = c.no_niveau4 AND sn4.no_si_site = {0})
                                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN grille_taille AS gt USING (no_grille_taille)  LEFT JOIN si_modele AS sm ON(sm.no_modele = m.no_modele AND sm.no_si_site = {0})

                                        LEFT JOIN categorie1 AS c1 ON (c1.no_categorie1 = m.no_categorie1) LEFT JOIN si_categorie1 AS sc1 ON(sc1.no_categorie1 = c1.no_categorie1 AND sc1.no_si_site = {0})
                                        LEFT JOIN categorie2 AS c2 ON (c2.no_categorie2 = m.no_categorie2) LEFT JOIN si_categorie2 AS sc2 ON(sc2.no_categorie2 = c2.no_categorie2 AND sc2.no_si_site = {0})
                                        LEFT JOIN categorie3 AS c3 ON (c3.no_categorie3 = m.no_categorie3) LEFT JOIN si_categorie3 AS sc3 ON(sc3.no_categorie3 = c3.no_categorie3 AND sc3.no_si_site = {0})
                                        LEFT JOIN categorie4 AS c4 ON (c4.no_categorie4 = m.no_categorie4) LEFT JOIN si_categorie4 AS sc4 ON(sc4.no_categorie4 = c4.no_categorie4 AND sc4.no_si_site = {0})

                                        LEFT JOIN collection AS co ON (co.no_collection = c.no_collection)
                                        LEFT JOIN saison AS sa ON (sa.no_saison = c.no_saison)
                                        LEFT JOIN classification AS cl ON (cl.no_classification = m.no_classification) LEFT JOIN si_classification AS scl ON (scl.no_classification = cl.no_classification AND scl.no_si_site = {0})
                                        LEFT JOIN marque AS ma ON (ma.no_marque = m.no_marque) LEFT JOIN si_marque AS sma ON (sma.no_marque = ma.no_marque AND sma.no_si_site = {0})
                                        LEFT JOIN pays AS paysfab ON (paysfab.no_pays = m.no_pays)", cfg.NoSite),
                string.Join(" AND ", clause),
                    null,
                    null,
                    "",
                    null,
                    $@"(SELECT ARRAY_ACCUM(no_photo) FROM (SELECT no_photo FROM photo AS p LEFT JOIN listesequencephoto AS sp USING(no_photo) where sp.no_sequencephoto = c.no_sequencephoto {queryMedia} ORDER BY typemedia asc , index) as ph) AS photos",
                    (Produit obj, IDataReader result) =>
                    {
                        // The photo numbers come back as an array, ordered by typemedia and then
                        // by index. The value is null if the column is not a long[] (for example,
                        // when there are no photos).
                        obj.Photos = result.GetValue("photos") as long[];
                    }
                );
            
            query.SetCustomMacro("NoMagasin", cfg.NoMagasin.ToString());
            // When the store list is absent or empty, the macro falls back to a subquery of all stores
            // whose quarantaine = 0. NoMagasinsCompat and NoMagasins always receive the same
            // value.
            query.SetCustomMacro("NoMagasinsCompat", cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? String.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");
            query.SetCustomMacro("NoMagasins", cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? String.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");

            Dictionary<long, Produit> critmods = new Dictionary<long, Produit>();
            WebServiceCore.SQL.PagedResult<Produit> results = null;

            // Optimisation settings are applied on the connection before the paged query runs. The
            // finally block always restores them, even if the query throws. The later theme,
            // property and stock queries therefore run with the restored settings.
            await ((ISqlConnectionsPoolPrimaire)ctx.Pool).SetOptimisationAsync(ctx.ProgressTraitment, await ctx.GetDbConnectionAsync().ConfigureAwait(false), 12, 8, 50).ConfigureAwait(false);
            try
            {
                results = await PagedQuery<Produit>.RunAsync(ctx, query, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
            finally
            {
                await ((ISqlConnectionsPoolPrimaire)ctx.Pool).RestaureOptimisationAsync(ctx.ProgressTraitment, ctx.SqlConnection).ConfigureAwait(false);
            }

            foreach (Produit res in results.Items)
            {
                // Dictionary.Add throws on a duplicate key. This relies on the paged query
                // returning each critmod number only once.
                critmods.Add(res.No, res);
            }

            // The follow-up queries are skipped on an empty page. Otherwise "IN ()" would be built
            // with no values.
            if (critmods.Count > 0)
            {
                await ctx.SqlForEachAsync(string.Format(@"SELECT 
                                            c.no_critmod, t.no_theme, COALESCE(st.libelle, t.libelle) AS libelle, t.no_groupetheme
                                            FROM 
                                                thememodele AS tm
                                                LEFT JOIN theme AS t ON (t.no_theme = tm.no_theme)
                                                LEFT JOIN si_theme AS st ON (st.no_theme = t.no_theme AND st.no_si_site = {0})
                                                LEFT JOIN groupetheme AS g ON (g.no_groupetheme = t.no_groupetheme)
                                                LEFT JOIN modele AS m ON (m.no_modele = tm.no_modele)
                                                FULL JOIN critmod AS c ON (c.no_modele = m.no_modele)
                                            WHERE 
                                                g.quarantaine = 0 AND t.quarantaine = 0 AND c.no_critmod IN ({1})", cfg.NoSite, String.Join(", ", critmods.Keys)),
                                            (DataVega result) =>
                                            {
                                                long noCritmod = result.GetInt64("no_critmod");
                                                // The indexer throws KeyNotFoundException if a row's
                                                // critmod is not on this page. The IN clause on
                                                // critmods.Keys limits rows to this page's critmods.
                                                // Because the WHERE clause filters on g and t
                                                // quarantine, rows from the FULL JOIN with no theme
                                                // are excluded.
                                                critmods[noCritmod].Themes.Add(new ProduitTheme
                                                {
                                                    No = result.GetInt64("no_theme"),
                                                    NoGroupe = result.GetInt64("no_groupetheme"),
                                                    Nom = result.GetString("libelle")
                                                });
                                            }).ConfigureAwait(false);
                    
                StringBuilder sp = new StringBuilder();
                                    
                // The column list is built in a fixed order: model properties 1 to 60 first, then
                // critmod properties 1 to 40. A property is skipped when its UsePropriete user
                // parameter equals -1. The reading loop below must walk the same order with
                // the same test, because values are read by position.
                for (int i = 1; i <= 60; i++) { QueryPropriete(sp, i, ctx.UserParams, true); }
                for (int i = 1; i <= 40; i++) { QueryPropriete(sp, i, ctx.UserParams, false); }

                await ctx.SqlForEachAsync(string.Format(@"SELECT 
                                            c.no_critmod{1}
                                            FROM modele AS m
                                                FULL JOIN critmod AS c ON (c.no_modele = m.no_modele)
                                            WHERE 
                                                c.no_critmod IN ({0})", String.Join(", ", critmods.Keys), sp.ToString()),
                                            (DataVega result) =>
                                            {
                                                long noCritmod = result.GetInt64("no_critmod");
                                                Produit critmod = critmods[noCritmod];

                                                int cpt = 1;
                                                // The index cpt starts at 1 because ordinal 0 is
                                                // no_critmod. Each enabled property takes the next
                                                // ordinal, so this order and the skip test must stay
                                                // identical to the loops above. Otherwise
                                                // values land on the wrong property names.
                                                for (int i = 1; i <= 60; i++) { ProduitPropriete(result, critmod, true, ctx.UserParams, ref cpt, i); }
                                                for (int i = 1; i <= 40; i++) { ProduitPropriete(result, critmod, false, ctx.UserParams, ref cpt, i); }
                                            }).ConfigureAwait(false);
                // Stocks and sale prices are filled in last, in place on the same Produit objects
                // that were returned in results.
                await Stocks.FillStocksAsync(ctx, cfg, critmods, dateSolde, isSolde, isPromo, isInternet, isMagasin, codePromo).ConfigureAwait(false);
            }
            return results;
        }
        /// <summary>
        /// This appends ",m.proprieteN" for a model property, or ",c.proprieteN" for a critmod
        /// property, when user parameter "Params{Mod|Crit}UsePropriete{i}" is not -1. For example,
        /// i = 3 and isMod = true appends ",m.propriete3".
        /// </summary>
        internal void QueryPropriete(StringBuilder sp, int i, ParamsControl.IParamsValues UserParams, bool isMod)
        {
            if (UserParams.GetInt32("Params" + (isMod ? "Mod" : "Crit") + "UsePropriete" + i) != -1)
            {
                sp.AppendFormat(",{0}.propriete", (isMod ? "m" : "c"));
                sp.Append(i);
            }
        }

        /// <summary>
        /// This reads the next positional column into a property of type "m{i}" or "c{i}", then
        /// advances cpt. It runs only under the same condition as QueryPropriete, so the column
        /// count and the reads stay aligned. A null value becomes an empty string.
        /// </summary>
        internal void ProduitPropriete(DataVega result, Produit critmod, bool isMod, ParamsControl.IParamsValues UserParams, ref int cpt, int i)
        {
            if (UserParams.GetInt32("Params" + (isMod ? "Mod" : "Crit") + "UsePropriete" + i) != -1)
            {
                critmod.Proprietes.Add(new ProduitPropriete
                {
                    Type = (isMod ? "m" : "c") + i,
                    Data = result.GetString(cpt++) ?? "",
                    Nom = UserParams.GetString("Params" + (isMod ? "Mod" : "Crit") + "NamePropriete" + i)
                });
            }
        }

        /// <summary>
        /// Obtient les produits
        /// </summary>
        /// <param name="ctx">Objets contenant les informations de contexte du client</param>
        /// <param name="session">Session WebConnect</param>
        /// <param name="filtreProduit">Filtres à appliquer pour obtenir les produits</param>
        /// <param name="pager">Informations sur comment paginer les résultats</param>
        [RestApi]
        public async Task<PagedResult<ProduitGroupe>> GetGroupeProduits(
                ContexteReplicateur ctx,
                WebServiceSession session,

                [RestApiDoc("Si précisé, ne renvoi que les produits correspondants au filtrage")] FiltreProduit filtreProduit = null,
                PagerConfig pager = null
        )
        {
            WebConnectConfig cfg = GetCfg(session);
            // Here the filter subquery yields model numbers, not critmod numbers, so @@No refers
            // to the model for ProduitGroupe.
            List<string> clause = new List<string> { string.Format("@@No IN ({0})", GetCritmodQueryFromFilter(ctx, cfg, "modele.no_modele", filtreProduit)) };
            // The "m.no_modele" argument is passed alongside the same joins as in GetProduits, so
            // the query yields one result per model. Unlike GetProduits, grille_taille and the
            // photo column are not joined.
            AutoSqlQuery<ProduitGroupe> query = new AutoSqlQuery<ProduitGroupe>(
                String.Format(@"critmod AS c LEFT JOIN si_critmod AS sc ON(sc.no_critmod = c.no_critmod AND sc.no_si_site = {0})
                                        LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1) LEFT JOIN si_niveau1 AS sn1 ON(sn1.no_niveau1 = c.no_niveau1 AND sn1.no_si_site = {0})
                                        LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2) LEFT JOIN si_niveau2 AS sn2 ON(sn2.no_niveau2 = c.no_niveau2 AND sn2.no_si_site = {0})
                                        LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3) LEFT JOIN si_niveau3 AS sn3 ON(sn3.no_niveau3 = c.no_niveau3 AND sn3.no_si_site = {0})
                                        LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4) LEFT JOIN si_niveau4 AS sn4 ON(sn4.no_niveau4 = c.no_niveau4 AND sn4.no_si_site = {0})
                                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN si_modele AS sm ON(sm.no_modele = m.no_modele AND sm.no_si_site = {0})

                                        LEFT JOIN categorie1 AS c1 ON (c1.no_categorie1 = m.no_categorie1) LEFT JOIN si_categorie1 AS sc1 ON(sc1.no_categorie1 = c1.no_categorie1 AND sc1.no_si_site = {0})
                                        LEFT JOIN categorie2 AS c2 ON (c2.no_categorie2 = m.no_categorie2) LEFT JOIN si_categorie2 AS sc2 ON(sc2.no_categorie2 = c2.no_categorie2 AND sc2.no_si_site = {0})
                                        LEFT JOIN categorie3 AS c3 ON (c3.no_categorie3 = m.no_categorie3) LEFT JOIN si_categorie3 AS sc3 ON(sc3.no_categorie3 = c3.no_categorie3 AND sc3.no_si_site = {0})
                                        LEFT JOIN categorie4 AS c4 ON (c4.no_categorie4 = m.no_categorie4) LEFT JOIN si_categorie4 AS sc4 ON(sc4.no_categorie4 = c4.no_categorie4 AND sc4.no_si_site = {0})

                                        LEFT JOIN collection AS co ON (co.no_collection = c.no_collection)
                                        LEFT JOIN saison AS sa ON (sa.no_saison = c.no_saison)
                                        LEFT JOIN classification AS cl ON (cl.no_classification = m.no_classification) LEFT JOIN si_classification AS scl ON (scl.no_classification = cl.no_classification AND scl.no_si_site = {0})
                                        LEFT JOIN marque AS ma ON (ma.no_marque = m.no_marque) LEFT JOIN si_marque AS sma ON (sma.no_marque = ma.no_marque AND sma.no_si_site = {0})
                                        LEFT JOIN pays AS paysfab ON (paysfab.no_pays = m.no_pays)", cfg.NoSite),
                    String.Join(" AND ", clause),
                    null,
                    "m.no_modele",
                    "",
                    null);

            query.SetCustomMacro("NoMagasin", cfg.NoMagasin.ToString());
            query.SetCustomMacro("NoMagasinsCompat", cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? String.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");
            query.SetCustomMacro("NoMagasins", cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? String.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");

            WebServiceCore.SQL.PagedResult<ProduitGroupe> results = null;

            // The third optimisation value is 50 here, compared with 8 in GetProduits. The same
            // restore-in-finally rule applies.
            await ((ISqlConnectionsPoolPrimaire)ctx.Pool).SetOptimisationAsync(ctx.ProgressTraitment, await ctx.GetDbConnectionAsync().ConfigureAwait(false), 12, 50, 50).ConfigureAwait(false);
            try
            {
                results = await PagedQuery<ProduitGroupe>.RunAsync(ctx, query, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
            finally
            {
                await ((ISqlConnectionsPoolPrimaire)ctx.Pool).RestaureOptimisationAsync(ctx.ProgressTraitment, ctx.SqlConnection).ConfigureAwait(false);
            }
            
            var critmodGroups = new Dictionary<long, ProduitGroupe>();
            foreach (var group in results.Items)
            {
                // Add throws if a model number appears twice on the page.
                critmodGroups.Add(group.No, group);
            }

            FiltreProduit filtreModele;

            if (filtreProduit != null)
            {
                // The NoModeles list is replaced by the model numbers of the current page only.
                // Every other filter criterion is copied over, so the nested products follow the
                // same filters as the groups.
                filtreModele = new FiltreProduit {
                    NoModeles = critmodGroups.Keys.ToArray(),
                    NoMagasins = filtreProduit.NoMagasins,
                    NoNiveaux1 = filtreProduit.NoNiveaux1,
                    NoNiveaux2 = filtreProduit.NoNiveaux2,
                    NoNiveaux3 = filtreProduit.NoNiveaux3,
                    NoNiveaux4 = filtreProduit.NoNiveaux4,
                    NoTailles = filtreProduit.NoTailles,
                    AvecPhoto = filtreProduit.AvecPhoto,
                    AvecStock = filtreProduit.AvecStock,
                    EnLigne = filtreProduit.EnLigne,
                    Tailles = filtreProduit.Tailles,
                    TypeMedia = filtreProduit.TypeMedia
                };
            } else
            {
                filtreModele = new FiltreProduit {
                    NoModeles = critmodGroups.Keys.ToArray()
                };
            }

            // An empty page has no models to fill; otherwise every product of the page's models is
            // read in one call (PagerConfig.All), not just a default page of them.
            if (critmodGroups.Count == 0)
                return results;
            PagedResult<Produit> produits = await GetProduits(ctx, session, filtreModele, null, PagerConfig.All).ConfigureAwait(false);

            foreach (Produit produit in produits.Items)
            {
                // Only products whose model is in the current page of groups are attached. Others
                // are ignored rather than raising an error.
                if (critmodGroups.ContainsKey(produit.NoModele))
                {
                    critmodGroups[produit.NoModele].Produits.Add(produit);
                }
            }

            return results;
        }
    }
}

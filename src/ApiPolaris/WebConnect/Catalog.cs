/*
 * Exposes read-only catalogue endpoints (stores, brands, theme groups, themes and collections) as
 * REST methods of a partial class. Each endpoint takes a replicator context, a web session, an
 * optional product filter, an optional change date and a pager, and passes them to an async helper
 * defined elsewhere in the class. The shared helper GetCritmodQueryFromFilter turns a
 * WebConnectConfig and a FiltreProduit into one SQL SELECT DISTINCT statement over product
 * variants (critmod), so callers can restrict any listing to the products the filter keeps.
 * AssureDefaultPager fills in paging defaults before a query runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using WebServiceCore.SQL;
using WebServiceCore.RestApi;
using ApiCatalog.Model;
using piu_GestionStock.Metier.BaseSetup;
using RepGestionBase;
using RepDaemon.WebService2;
using RepClient;
using RepCommon;
using piu_GestionStock.Metier.BaseSetup.Taille;
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.BaseSetup.CritModifCritmod.Divers;
using Polaris;
using piu_GestionStock.Metier.BaseSetup.MetierMagasin;
using ApiDocumentation = WebServiceCore.RestApi.RestApiDocAttribute;
using TemplateObjet.API;
using piu_GestionStock.Metier.BaseSetup.MetierMarque;
using piu_GestionStock.Metier.BaseSetup.MetierGroupeThemes;
using piu_GestionStock.Metier.BaseSetup.MetierTheme;
using piu_GestionStock.Metier.BaseSetup.MetierCollection;
using System.Dynamic;

namespace ApiPolaris.WebConnect
{
    /// <summary>
    /// Les API de Catalog permettent d'interroger le catalogue de produits gérés.
    /// </summary>
    [ApiDocumentation("Les API de Catalog permettent d'interroger le catalogue de produits gérés.")]
    public partial class Catalog : WebConnect, IRestAPI
    {

        #region "Private"

        /// <summary>
        /// Changes the given pager in place rather than copying it, and creates one only when none
        /// was passed. Callers should use the returned instance, because a null argument becomes a
        /// new object that the caller's variable never sees.
        /// </summary>
        internal static PagerConfig AssureDefaultPager(PagerConfig pager, string defaultSort = "DerniereModification")
        {
            if (pager == null)
                pager = new PagerConfig();

            // A sort made only of whitespace counts as missing, so "  " is replaced by the default
            // sort, which is "DerniereModification" unless the caller names another.
            if (pager.Sort == null || pager.Sort.Trim() == "")
                pager.Sort = defaultSort;

            // The result is never null and its Sort is never blank.
            return pager;
        }

        /// <summary>
        /// Retourne le prefixe de where avant here non incluse 
        /// </summary>
        internal static string GetCritmodQueryFromFilter(ContexteMetier ctx, WebConnectConfig cfg, string field, ApiCatalog.Model.FiltreProduit filter)
        {
            // A missing filter becomes an empty FiltreProduit, so the filter block below still
            // runs AssureLoaded and adds no optional conditions. The method returns a complete
            // SELECT DISTINCT statement whose text ends with the WHERE conditions, with no ORDER
            // BY or LIMIT.
            if (filter == null)
                filter = new ApiCatalog.Model.FiltreProduit();

            // Every entry in parts is joined with AND at the end. These three quarantine
            // conditions are always added, so the WHERE clause is never empty even when the filter
            // sets nothing.
            var parts = new List<string>();
            parts.Add("critmod.quarantaine = 0");
            parts.Add("modele.quarantaine = 0");
            parts.Add("classification.quarantaine = 0");

            // The configured XML filter applies only when the configuration does not restrict
            // output to published products. Otherwise the published check below replaces it.
            if (cfg.QueProduitsPublies == false)
            {
                if (cfg.XMLFilter != null)
                {
                    // apply filter
                    var userFilter = ctx.CreateFilter("");
                    userFilter.FilterQuery($"FROM critmod as __c LEFT JOIN modele as __m USING(no_modele) ");
                    userFilter.XMLFilter = cfg.XMLFilter;
                    // The user filter is built against the aliases __c and __m and is wrapped in a
                    // subquery on no_critmod, so its table names never clash with the outer query.
                    // An empty SQLFilter becomes "true", which lets every critmod through.
                    parts.Add($"critmod.no_critmod IN (SELECT __c.no_critmod FROM critmod as __c LEFT JOIN modele as __m USING(no_modele) WHERE {(userFilter.SQLFilter != "" ? userFilter.SQLFilter : "true")})");
                }
            }

            if (cfg.QueProduitsPublies)
            {
                // si_critmod is joined per site further down, so "published" is read for
                // cfg.NoSite only.
                parts.Add("si_critmod.published > 0");
            }

            // Filtrage reçu en entrée
            if (cfg.NoMagasins != null && cfg.NoMagasins.Count > 0)
            {
                // This store list comes from the configuration. If the filter also names stores,
                // both IN conditions are ANDed, and only stores present in both lists match.
                parts.Add($"article.no_magasin IN ({string.Join(", ", cfg.NoMagasins)})");
            }


            // filter was replaced by an empty instance above when null, so this block always runs.
            if (filter != null)
            {
                // AssureLoaded is called before any filter field is read, so values it fills in
                // are seen by the conditions below.
                filter.AssureLoaded(ctx);
                if (filter.CodesRef != null && filter.CodesRef.Length > 0)
                {
                    // The reference code comes from coderefint over the model and variant codes
                    // and is compared as BIGINT. The codes are joined into the IN list as their
                    // raw text.
                    parts.Add($"(coderefint(modele.coderef, critmod.coderef)::BIGINT) IN ({string.Join(",", filter.CodesRef)})");
                }

                if (filter.NoProduits != null && filter.NoProduits.Length > 0)
                {
                    parts.Add($"critmod.no_critmod IN ({string.Join(",", filter.NoProduits)})");
                }

                if (filter.NoModeles != null && filter.NoModeles.Length > 0)
                {
                    parts.Add($"critmod.no_modele IN ({string.Join(",", filter.NoModeles)})");
                }

                if (filter.RefEanPolaris != null && filter.RefEanPolaris.Length > 0)
                {
                    List<string> refs = new List<string>();
                    foreach (var r in filter.RefEanPolaris)
                        refs.Add("'" + FormatString.SqlEscape(r.ToString().TrimStart('0').Trim('\'')) + "'");

                    // A variant matches when any of its linked codes (critcode joined to code)
                    // equals one of the cleaned references.
                    parts.Add($"critmod.no_critmod IN (SELECT no_critmod FROM critcode LEFT JOIN code USING (no_code) WHERE code IN ({string.Join(",", refs)}))");
                }

                if (filter.AvecStock)
                {
                    // Available stock is stock minus qrev. Because this condition mentions
                    // article, it also makes the final query start from the article table.
                    parts.Add($"(article.stock - article.qrev) > 0 and critmod.t_n_artenstock > 0");
                }

                if (filter.AvecPhoto)
                {
                    parts.Add($"critmod.no_sequencephoto IS NOT NULL");
                }

                if (filter.EnLigne)
                {
                    parts.Add($"si_critmod.published > 0");
                }

                // Each id array below adds one IN condition only when it is non-null and
                // non-empty, so an empty array never produces an invalid "IN ()". The numbers are
                // joined as their raw text.
                if (filter.NoMarques != null && filter.NoMarques.Length > 0)
                {
                    parts.Add($"modele.no_marque IN ({string.Join(", ", filter.NoMarques)})");
                }

                if (filter.NoMagasins != null && filter.NoMagasins.Length > 0)
                {
                    // Filter stores use the same column as the configured stores above, so giving
                    // both narrows the result to their intersection.
                    parts.Add($"article.no_magasin IN ({string.Join(", ", filter.NoMagasins)})");
                }

                if (filter.NoTailles != null && filter.NoTailles.Length > 0)
                {
                    // Size ids refer to article.no_libtaille, which switches the query to the
                    // article-based form below.
                    parts.Add($"article.no_libtaille IN ({string.Join(", ", filter.NoTailles)})");
                }

                if (filter.NoClassifications != null && filter.NoClassifications.Length > 0)
                {
                    parts.Add($"modele.no_classification IN ({string.Join(", ", filter.NoClassifications)})");
                }

                if (filter.NoCollections != null && filter.NoCollections.Length > 0)
                {
                    parts.Add($"critmod.no_collection IN ({string.Join(", ", filter.NoCollections)})");
                }

                if (filter.NoSaisons != null && filter.NoSaisons.Length > 0)
                {
                    parts.Add($"critmod.no_saison IN ({string.Join(", ", filter.NoSaisons)})");
                }

                if (filter.NoCategories1 != null && filter.NoCategories1.Length > 0)
                {
                    parts.Add($"modele.no_categorie1 IN ({string.Join(", ", filter.NoCategories1)})");
                }
                if (filter.NoCategories2 != null && filter.NoCategories2.Length > 0)
                {
                    parts.Add($"modele.no_categorie2 IN ({string.Join(", ", filter.NoCategories2)})");
                }
                if (filter.NoCategories3 != null && filter.NoCategories3.Length > 0)
                {
                    parts.Add($"modele.no_categorie3 IN ({string.Join(", ", filter.NoCategories3)})");
                }
                if (filter.NoCategories4 != null && filter.NoCategories4.Length > 0)
                {
                    parts.Add($"modele.no_categorie4 IN ({string.Join(", ", filter.NoCategories4)})");
                }

                if (filter.NoNiveaux1 != null && filter.NoNiveaux1.Length > 0)
                {
                    parts.Add($"critmod.no_niveau1 IN ({string.Join(", ", filter.NoNiveaux1)})");
                }

                if (filter.NoNiveaux2 != null && filter.NoNiveaux2.Length > 0)
                {
                    parts.Add($"critmod.no_niveau2 IN ({string.Join(", ", filter.NoNiveaux2)})");
                }

                if (filter.NoNiveaux3 != null && filter.NoNiveaux3.Length > 0)
                {
                    parts.Add($"critmod.no_niveau3 IN ({string.Join(", ", filter.NoNiveaux3)})");
                }

                if (filter.NoNiveaux4 != null && filter.NoNiveaux4.Length > 0)
                {
                    parts.Add($"critmod.no_niveau4 IN ({string.Join(", ", filter.NoNiveaux4)})");
                }

                if (filter.Tailles != null && filter.Tailles.Length > 0)
                {
                    // Size labels are quoted by GenerationINCote and matched against
                    // libtaille.libelle, which also needs the article-based form.
                    parts.Add($"libtaille.libelle IN ({RepCommon.StringSQL.GenerationINCote(filter.Tailles)})");
                }

                if (filter.DerniereDateModif != null)
                {
                    // The expression in Produit.LastModif has its braces removed so it can be used
                    // as plain SQL. It is compared as strictly greater than the date written in
                    // the "u" pattern (yyyy-MM-dd HH:mm:ssZ).
                    parts.Add(Models.Produit.LastModif.Replace("{","").Replace("}", "") + $" > '{filter.DerniereDateModif.Value.ToString("u")}'");
                }
                if (filter.DerniereDateChangement != null)
                {
                    // Same as above for the last-change expression, with the same strict
                    // comparison.
                    parts.Add(Models.Produit.LastChangement.Replace("{", "").Replace("}", "") + $" > '{filter.DerniereDateChangement.Value.ToString("u")}'");
                }

                if (filter.RechercheTxt != null && filter.RechercheTxt.Trim() != "")
                {
                    // The search text is split on single spaces. Each token builds its own OR
                    // group, and the groups are ANDed, so every token has to match at least one
                    // field.
                    foreach (var part in filter.RechercheTxt.Split(' '))
                    {
                        // The word set is created anew for each token, so variants from one token
                        // never leak into another token's group.
                        HashSet<string> words = new HashSet<string>();

                        var w = part.Trim().ToLower();
                        if (w != "")
                        {
                            words.Add(w);

                            // Tokens that IsEntier accepts are searched as given, with no plural
                            // or feminine variants.
                            if (w.IsEntier() == false)
                            {
                                string w2 = w;

                                // Strips one trailing s or x, then one trailing e. For example,
                                // "chemises" becomes "chemis", which yields chemise, chemises,
                                // chemiss and chemisx next to the original "chemises".
                                if (w2.EndsWith("s"))
                                    w2 = w2.Substring(0, w2.Length - 1);
                                else if (w2.EndsWith("x"))
                                    w2 = w2.Substring(0, w2.Length - 1);
                                if (w2.EndsWith("e"))
                                    w2 = w2.Substring(0, w2.Length - 1);

                                // A token such as "s" or "e" shrinks to an empty stem and gets no
                                // variants, so only the token itself is searched.
                                if (w2.Length > 0)
                                {
                                    words.Add(w2 + "e");
                                    words.Add(w2 + "es");
                                    words.Add(w2 + "s");
                                    words.Add(w2 + "x");
                                }
                            }
                        }

                        // words is empty only when the token was blank, for example between two
                        // spaces, and then no group is added.
                        if (words.Count > 0)
                        {
                            // mots is the quoted IN list of the token and its variants, reused by
                            // every lookup below.
                            var mots = RepCommon.StringSQL.GenerationINCote(words);

                            StringBuilder filtreRecherche = new StringBuilder();

                            filtreRecherche.Append("(");
                            // The code lookup uses only the token itself, with its leading zeros
                            // removed, not its variants. For example, "00123" looks up code '123'.
                            filtreRecherche.Append($"critmod.no_critmod IN (SELECT no_critmod FROM critcode LEFT JOIN code USING (no_code) WHERE code = '{w.TrimStart('0').SqlEscape()}')");
                            // The remaining lookups compare the word list against search fields,
                            // brand and classification names, per-site labels and level labels.
                            filtreRecherche.Append($" OR critmod.no_critmod IN (SELECT no_critmod FROM re_critmod WHERE champ IN ({mots}))");
                            filtreRecherche.Append($" OR modele.no_marque IN (SELECT no_marque FROM marque WHERE nom IN ({mots}))");
                            filtreRecherche.Append($" OR modele.no_marque IN (SELECT no_marque FROM si_marque WHERE libelle IN ({mots}))");
                            filtreRecherche.Append($" OR modele.no_classification IN (SELECT no_classification FROM classification WHERE libelle IN ({mots}))");
                            filtreRecherche.Append($" OR modele.no_classification IN (SELECT no_classification FROM si_classification WHERE libelle IN ({mots}))");
                            filtreRecherche.Append($" OR si_modele.libelle IN ({mots})");
                            filtreRecherche.Append($" OR si_critmod.libelle IN ({mots})");
                            filtreRecherche.Append($" OR critmod.no_niveau1 IN (SELECT no_niveau1 FROM niveau1 WHERE libelle IN ({mots}))".Replace("[NO_SITE]", cfg.NoSite.ToString()));
                            filtreRecherche.Append($" OR critmod.no_niveau2 IN (SELECT no_niveau2 FROM niveau2 WHERE libelle IN ({mots}))".Replace("[NO_SITE]", cfg.NoSite.ToString()));
                            filtreRecherche.Append($" OR critmod.no_niveau3 IN (SELECT no_niveau3 FROM niveau3 WHERE libelle IN ({mots}))".Replace("[NO_SITE]", cfg.NoSite.ToString()));
                            filtreRecherche.Append($" OR critmod.no_niveau4 IN (SELECT no_niveau4 FROM niveau4 WHERE libelle IN ({mots}))".Replace("[NO_SITE]", cfg.NoSite.ToString()));
                            // The per-site level tables are filtered on cfg.NoSite and compare
                            // lowercased libelle and generic_name. The plain niveau tables above
                            // compare libelle as stored.
                            filtreRecherche.Append($" OR critmod.no_niveau1 IN (SELECT no_niveau1 FROM si_niveau1 WHERE no_si_site = {cfg.NoSite} AND (LOWER(libelle) IN ({mots}) OR LOWER(generic_name) IN ({mots}) ))");
                            filtreRecherche.Append($" OR critmod.no_niveau2 IN (SELECT no_niveau2 FROM si_niveau2 WHERE no_si_site = {cfg.NoSite} AND (LOWER(libelle) IN ({mots}) OR LOWER(generic_name) IN ({mots}) ))");
                            filtreRecherche.Append($" OR critmod.no_niveau3 IN (SELECT no_niveau3 FROM si_niveau3 WHERE no_si_site = {cfg.NoSite} AND (LOWER(libelle) IN ({mots}) OR LOWER(generic_name) IN ({mots}) ))");
                            filtreRecherche.Append($" OR critmod.no_niveau4 IN (SELECT no_niveau4 FROM si_niveau4 WHERE no_si_site = {cfg.NoSite} AND (LOWER(libelle) IN ({mots}) OR LOWER(generic_name) IN ({mots}) ))");

                            filtreRecherche.Append(")");
                            parts.Add(filtreRecherche.ToString());
                        }
                    }
                }
            }


            StringBuilder builder = new StringBuilder();

            // Joins every collected condition with AND. This step comes before the check below,
            // which looks at the finished text.
            string where = string.Join(" AND ", parts);

            // When either the selected field or any condition refers to article or libtaille
            // columns, the query has to start from article so those columns exist. Quarantined
            // articles and sizes are then excluded as well.
            if (field.Contains("article.") || field.Contains("libtaille.") || where.Contains("article.") || where.Contains("libtaille."))
            {
                where = "article.quarantaine = 0 AND libtaille.quarantaine = 0 AND " + where;
                where = where.Replace("critmod.no_critmod", "article.no_critmod");
                // The variant id is rewritten to article.no_critmod in both the conditions and the
                // selected field, so they match the article-based FROM clause.
                field = field.Replace("critmod.no_critmod", "article.no_critmod");

                builder.AppendLine($@"SELECT DISTINCT {field} FROM article
                                LEFT JOIN critmod ON (critmod.no_critmod = article.no_critmod)
                                LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille)
                    ");
            }
            else
            {
                // With no article or size columns involved, the query runs on critmod alone and
                // returns one row per distinct field value.
                builder.AppendLine($"SELECT DISTINCT {field} FROM critmod");
            }

            // modele, si_modele, si_critmod and classification are joined in both forms, because
            // the fixed quarantine conditions and many filters refer to them. The si_ tables are
            // limited to cfg.NoSite.
            builder.AppendLine($@"
                                LEFT JOIN modele ON (modele.no_modele = critmod.no_modele)
                                LEFT JOIN si_modele ON (si_modele.no_modele = critmod.no_modele AND si_modele.no_si_site = {cfg.NoSite})
                                LEFT JOIN si_critmod ON (si_critmod.no_critmod = critmod.no_critmod AND si_critmod.no_si_site = {cfg.NoSite})
                                LEFT JOIN classification ON (classification.no_classification = modele.no_classification)                                
                    ");
            // The string ends with the WHERE conditions, so a caller can append its own clauses
            // after it.
            builder.Append(" WHERE ");
            builder.Append(where);
            return builder.ToString();
        }


        #endregion

        #region "Responsables"

        /// <summary>
        /// Thin REST entry point. It passes its arguments to GetMagasinsAsync with session and
        /// context in swapped order, leaving filtering, the change date and paging to that helper.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations de magasins")]
        [return: ApiDocumentation("Magasins")]
        public async Task<PagedResult<WebConnectMagasin>> GetMagasins(
                ContexteReplicateur ctx,
                WebServiceSession session,
                [ApiDocumentation("Si précisé, ne renvoi que les magasins correspondants au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null,
                [ApiDocumentation("Si précisé, ne renvoi que les magasins ayant changées depuis cette date")]
                DateTime? derniereModification = null,
                PagerConfig pager = null
            )
        {
            return await GetMagasinsAsync(session, ctx, filtreProduit, derniereModification, pager);
        }


        /// <summary>
        /// Same parameters as GetMagasins, but returns the complete store model through
        /// GetMagasinsCompletAsync.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations de magasins des produits")]
        [return: ApiDocumentation("Magasins")]
        public async Task<PagedResult<WebConnectMagasinComplet>> GetMagasinsExt(
        ContexteReplicateur ctx
        , WebServiceSession session
        , [ApiDocumentation("Si précisé, ne renvoi que les magasins correspondants au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null
        , [ApiDocumentation("Si précisé, ne renvoi que les magasins ayant changées depuis cette date")]
                DateTime? derniereModification = default
        , PagerConfig pager = null)
        {
            return await GetMagasinsCompletAsync(session, ctx, filtreProduit, derniereModification, pager);
        }


        /// <summary>
        /// Fetches one store by its internal number through GetMagasinAsync.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations d'un magasin")]
        [return: ApiDocumentation("Magasin")]
        public async Task<WebConnectMagasinComplet> GetMagasin(
            ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Numéro interne du magasin à récupérer")]
                long no
        )
        {
            return await GetMagasinAsync(session, ctx, no);
        }


        /// <summary>
        /// Lists brands through GetMarquesAsync, with an optional product filter, change date and
        /// pager.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations de marques des produits")]
        [return: ApiDocumentation("Marques")]
        public async Task<PagedResult<WebConnectMarque>> GetMarques(
            ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Si précisé, ne renvoi que les marques des produits correspondants au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null
            , [ApiDocumentation("Si précisé, ne renvoi que les marques ayant changées depuis cette date")]
                DateTime? derniereModification = default
            , PagerConfig pager = null)
        {
            return await GetMarquesAsync(session, ctx, filtreProduit, derniereModification, pager);
        }


        /// <summary>
        /// Returns the complete brand model by calling a GetMarques overload whose arguments come
        /// in session, context, date, pager, filter order.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations de marques des produits")]
        [return: ApiDocumentation("Marques")]
        public async Task<PagedResult<WebConnectMarqueComplete>> GetMarquesExt(
                ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Si précisé, ne renvoi que les marques des produits correspondant au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null
            , [ApiDocumentation("Si précisé, ne renvoi que les marques ayant changées depuis cette date")]
                DateTime? derniereModification = default
            , PagerConfig pager = null)
        {
            return await GetMarques(session, ctx, derniereModification, pager, filtreProduit);
        }


        /// <summary>
        /// Fetches one brand by its internal number through GetMarqueAsync.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations d'une marque de produits")]
        [return: ApiDocumentation("Marque")]
        public async Task<WebConnectMarqueComplete> GetMarque(
            ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Numéro interne de la marque à récupérer")]
                long no
        )
        {
            return await GetMarqueAsync(session, ctx, no);
        }

        #endregion


        /// <summary>
        /// Lists theme groups through GetGroupesThemesAsync, with the same optional filter, change
        /// date and pager.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations des groupes de thèmes des produits")]
        [return: ApiDocumentation("Groupes de thèmes")]
        public async Task<PagedResult<WebConnectGroupeThemes>> GetGroupesThemes(
            ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Si précisé, ne renvoi que les groupes de thèmes des produits correspondants au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null
            , [ApiDocumentation("Si précisé, ne renvoi que les groupes de thèmes ayant changées depuis cette date")]
                DateTime? derniereModification = default
            , PagerConfig pager = null)
        {
            return await GetGroupesThemesAsync(session, ctx, filtreProduit, derniereModification, pager);
        }


        #region "Themes"

        /// <summary>
        /// Lists themes through GetListeTheme, passing the arguments unchanged apart from putting
        /// session first.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations des thèmes des produits")]
        [return: ApiDocumentation("Thèmes")]
        public async Task<PagedResult<WebConnectTheme>> GetThemes(
            ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Si précisé, ne renvoi que les thèmes des produits correspondants au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null
            , [ApiDocumentation("Si précisé, ne renvoi que les thèmes ayant changées depuis cette date")]
                DateTime? derniereModification = default
            , PagerConfig pager = null)
        {
            return await GetListeTheme(session, ctx, filtreProduit, derniereModification, pager);
        }


        /// <summary>
        /// Returns the complete theme model through GetListeThemeComplete, with the same arguments
        /// as GetThemes.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations de thèmes des produits")]
        [return: ApiDocumentation("Thèmes")]
        public async Task<PagedResult<WebConnectThemeComplete>> GetThemesExt(
                ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Si précisé, ne renvoi que les thèmes des produits correspondant au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null
            , [ApiDocumentation("Si précisé, ne renvoi que les thèmes ayant changées depuis cette date")]
                DateTime? derniereModification = default
            , PagerConfig pager = null)
        {
            return await GetListeThemeComplete(session, ctx, filtreProduit, derniereModification, pager);
        }

        #endregion

        #region "Collections"

        /// <summary>
        /// Lists collections through GetCollectionsAsync, with an optional product filter, change
        /// date and pager.
        /// </summary>
        [RestApi]
        [ApiDocumentation("Obtient les informations de collections des produits")]
        [return: ApiDocumentation("Collections")]
        public async Task<PagedResult<WebConnectCollection>> GetCollections(
                ContexteReplicateur ctx
            , WebServiceSession session
            , [ApiDocumentation("Si précisé, ne renvoi que les collections des produits correspondants au filtrage")]
                ApiCatalog.Model.FiltreProduit filtreProduit = null
            , [ApiDocumentation("Si précisé, ne renvoi que les collections ayant changées depuis cette date")]
                DateTime? derniereModification = default
            , PagerConfig pager = null)
        {
            return await GetCollectionsAsync(session, ctx, filtreProduit, derniereModification, pager);
        }

        #endregion

    }
}

/*
 * Serves REST query endpoints for stock, prices, stock movements, RFID serials and preparation
 * tables. Each endpoint builds SQL filter fragments from its parameters and from the session's
 * ApiRFIDConfig shop list, adds default paging, then runs the query through AutoSqlQuery and
 * PagedQuery. GetStocks first pages product records, then hands them, keyed by their No, to
 * FillStocksAsync. FillStocksAsync streams one row per article and shop and grows each record's
 * sizes and per-shop figures in place; FillTaillesAsync builds the same size entries without shop
 * rows. Shop scoping repeats across the endpoints: the configured NoMagasins list, or every shop
 * whose quarantaine is 0 when that list is null or empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ApiCatalog.Model;
using ApiPolaris.ApiRFID.Models;
using ApiPolaris.WebConnect;
using piu_GestionStock.Metier.Mouvement;
using static piu_GestionStock.Metier.Mouvement.MetierMvt;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionSQL.AutoSql;
using TemplateObjet.API;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;

namespace ApiPolaris.ApiRFID
{
    /// <summary>
    /// REST class for stock, movement, RFID serial and preparation-table queries. Each public
    /// method marked RestApi takes the replicator context and the web session, reads its
    /// ApiRFIDConfig through GetCfg, and returns a PagedResult.
    /// </summary>
    [RestApiDoc("L'API Stocks permet d'interroger le système d'information sur les données de stock, la base des prix et de mouvementer le stock vers/depuis les dépôts/magasins")]
    public class Stocks : ApiRFID, IRestAPI
    {
        /// <summary>
        /// Filter for GetMouvements. Each non-null, non-empty member adds one AND-ed condition on
        /// the _view_mouvement alias m. A null filter is replaced by a fresh instance, so only
        /// TirerCI's default then applies.
        /// </summary>
        [Description("Filtre sur les bons")]
        public class FiltreBon
        {
            /// <summary>
            /// Matched against m.keytlr. An empty array is treated like null and adds no condition.
            /// </summary>
            [Description("Filtre les bons spécifiés par numéro d'identification")]
            public long[] NoBons;
            /// <summary>
            /// DateDebut and DateFin bound m.date_mvt inclusively, with &gt;= and &lt;=
            /// respectively. Either one can be given alone for an open range.
            /// </summary>
            [Description("Mouvement à partir de")]
            public DateTime? DateDebut;
            [Description("Mouvement jusqu'aux")]
            public DateTime? DateFin;
            /// <summary>
            /// When NoMagasins has entries, CodeMagasins is ignored rather than combined, and
            /// NoMagasinLiens has the same priority over CodeMagasinLiens. These filters narrow the
            /// result but never widen it past the configured shop scope, which is always added.
            /// </summary>
            [Description("Filtre sur les numéros magasins spécifiés, prioritaire sur CodeMagasins")]
            public long[] NoMagasins;
            [Description("Filtre sur les numéros magasins liés spécifiés, prioritaire sur CodeMagasinLiens")]
            public long[] NoMagasinLiens;
            [Description("Filtre sur les codes magasins spécifiés")]
            public int[] CodeMagasins;
            [Description("Filtre sur les codes magasins liés spécifiés")]
            public int[] CodeMagasinLiens;
            /// <summary>
            /// Compared as its integer enum value against m.TypeMVT; sousTypeMVT is compared the
            /// same way against m.sousTypeMVT.
            /// </summary>
            [Description("Type de mouvement")]
            public TypeRealMvt? TypeMVT;
            [Description("Sous Type de mouvement")]
            public TypeUniversalMvt? sousTypeMVT;
            /// <summary>
            /// Rendered through bool formatting as True or False in m.reste = ..., a literal
            /// PostgreSQL accepts regardless of case.
            /// </summary>
            [Description("Reste sur le mouvement, le mouvement n'est pas complétement réceptionner ou contrôler")]
            public bool? Reste;
            /// <summary>
            /// Compared with ILIKE, so the match ignores case and the caller may include % or _
            /// wildcards. Single quotes are doubled before the value is inserted.
            /// </summary>
            [Description("'Tag' de lien")]
            public string Tag;
            /// <summary>
            /// Compared as given with m.maj. The value is not checked against the two documented
            /// states.
            /// </summary>
            [Description("Etat de mise à jour, le programme supporte 1 : mise à jour partiel et 2 mise à jour complète")]
            public int? EtatDeMaj;
            /// <summary>
            /// Appended by plain string concatenation, so true becomes m.isnotmaj = True.
            /// </summary>
            [Description("Mouvement sans  au moins une fois de validation de stock(commandes, demandes de transferts ...)")]
            public bool? IsNotMoveStock;
            /// <summary>
            /// Filters m.datecreate &gt;= value and switches the default sort to DateCreation,
            /// unless a modification date also applies.
            /// </summary>
            [Description("Date de création")]
            public DateTime? DateCreation;
            /// <summary>
            /// Used only when the derniereModification argument of GetMouvements is null; both
            /// values feed m.t_lastmodif &gt;= value.
            /// </summary>
            [Description("Date de modification")]
            public DateTime? DateModification;

            /// <summary>
            /// Non-nullable and false by default, so unless it is set every query excludes the
            /// AchatCI and VenteCI subtypes.
            /// </summary>
            [Description("Autoriser le tirage de commande interne")]
            public bool TirerCI;
        }
        /// <summary>
        /// Shop filter for GetSerialRFID, applied on the joined magasin alias m. NoMagasins takes
        /// priority over CodeMagasins, as in FiltreBon.
        /// </summary>
        [Description("Filtre sur les bons")]
        public class FiltreRFID
        {
            [Description("Filtre sur les numéros magasins spécifiés, prioritaire sur CodeMagasins")]
            public long[] NoMagasins;
            [Description("Filtre sur les codes magasins spécifiés")]
            public int[] CodeMagasins;
        }

        /// <summary>
        /// Returns the same pager instance when one is given and changes its Sort, so the caller's
        /// object is modified. Example: a pager whose Sort is blank or spaces comes back sorted on
        /// DerniereModification; a null pager becomes a new PagerConfig with that sort; an existing
        /// Sort such as DateCreation is kept.
        /// </summary>
        internal static PagerConfig AssureDefaultPager(PagerConfig pager, string defaultSort = "DerniereModification")
        {
            if (pager == null)
                pager = new PagerConfig();

            // Ensure that we do a real pagination based on changes date
            if (pager.Sort == null || pager.Sort.Trim() == "")
                pager.Sort = defaultSort;

            return pager;
        }

        /// <summary>
        /// Fills the records in critmods instead of returning data. For each non-quarantined
        /// article of the requested critmods in the scoped shops, it finds or creates the size
        /// entry in Tailles and appends one ProduitDetailMagasin. Shops come from cfg.NoMagasins,
        /// or from every shop with quarantaine 0 when that list is null or empty. The dictionary
        /// keys become an IN list, so the empty case returns early rather than producing IN ().
        /// Each record's Tailles, and each size's Magasins, must be non-null lists.
        /// </summary>
        internal static async Task FillStocksAsync<T>(ContexteReplicateur ctx, WebConnectConfig cfg, Dictionary<long, T> critmods,
            [RestApiDoc("Date de prise en compte des plans de promotion ou de solde, par défaut la date de jour est utilisé")] DateTime? dateSolde = null,
            [RestApiDoc("Le plan est en plan de solde")] bool isSolde = true,
            [RestApiDoc("Le plan est en plan de promotions")] bool isPromo = true,
            [RestApiDoc("Le plan est valable sur internet")] bool isInternet = true,
            [RestApiDoc("Le plan est valable en boutique")] bool isMagasin = true,
            [RestApiDoc("Code du plan")] string codePromo = "")
            where T : CritmodParTailles
        {
            if (critmods.Count == 0)
                return;

            // A missing date becomes now. The plan arguments go into returnsolde: the date through
            // StringSQL.FormatSQLDate, the four flags as TRUE or FALSE from
            // bool.ToString().ToUpper(), and the code with quotes doubled, so l'été becomes
            // l''été.
            if (dateSolde == null)
                dateSolde = DateTime.Now;

            // A null code would make the quote-doubling Replace throw, so it becomes an empty
            // string.
            if (codePromo == null)
                codePromo = "";


            // Select prices for each critmods
            long currentNoCritmod = 0;
            // These three locals are captured by the row delegate and persist across rows. They
            // cache the last record and size, so consecutive rows of one product skip the lookups.
            CritmodParTailles critmod = null;
            ProduitDetailTaille taille = null;
            // Returns one row per article and shop. The stock column is stock minus qrev, floored
            // at 0 (stock 3, qrev 5 gives 0). pvs is returnsolde's price for the given date, flags
            // and code. solde tells whether a non-quarantined, non-promotion plan covers today.
            // Each array column collects trimmed codes of one type. datecde collects delivery
            // dates of order lines with quantity still open, qt_cde - qt_liv - qt_ann > 0.
            // Ordering by critmod, size order, then shop keeps each product's rows together, which
            // the delegate's cache relies on.
            await ctx.SqlForEachAsync(string.Format("SELECT a.no_critmod, mag.code_magasin, lt.no_libtaille, lt.libelle, GREATEST(a.stock - a.qrev,0) AS stock, a.qtrarep AS stock_attente, a.pva, COALESCE(NULLIF(d.libellefour, ''), lt.libelle) as libellefour, d.zonage,\r\n" +
                                      "                                            returnsolde(a.no_article, '{3}', {4}, {5}, {6}, {7}, '{8}'::VARCHAR) AS pvs, a.cde,\r\n" +
                                      "                                            EXISTS((\r\n" +
                                      "                                                SELECT no_soldeprix \r\n" +
                                      "                                                FROM soldeprix AS sp \r\n" +
                                      "                                                LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin) \r\n" +
                                      "                                                LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)\r\n" +
                                      "                                                WHERE sp.no_article = a.no_article AND sp.quarantaine = 0 AND sm.quarantaine = 0 AND se.quarantaine = 0 AND\r\n" +
                                      "                                                    CURRENT_DATE BETWEEN sm.date1 AND sm.date_fin AND se.promotion = FALSE\r\n" +
                                      "                                            )) AS solde,\r\n                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 0) AS ean_rensaren,\r\n                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 1) AS ean_fournisseur,\r\n                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 2) AS ean_mm,\r\n                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 14) AS gtin_rensaren,\r\n" +
                                      "                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 16) AS gtin_fournisseur,\r\n" +
                                      "                                            mon.code_int_a AS code_devise, a.pa_hc as pcf, a.pa, a.pamp,\r\n" +
                                      "                                            (SELECT ARRAY_ACCUM(date_liv)  FROM detcde as d  LEFT JOIN ligcde USING(no_ligcde) LEFT JOIN entcde ec USING(no_entcde)                                           \r\n" +
                                      "                                            WHERE d.no_article = a.no_article and d.qt_cde - d.qt_liv - d.qt_ann > 0 and not ec.annulation and ec.quarantaine  = 0 and ec.maj = 2) as datecde, d.coderef as t_coderef, c.coderef as c_coderef, m.coderef as m_coderef\r\n" +
                                      "                                            FROM article AS a LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) LEFT JOIN critmod as c USING(no_critmod) LEFT JOIN dispotaille as d USING(no_dispotaille)  LEFT JOIN modele as m USING(no_modele) \r\n" +
                                      "                                            LEFT JOIN magasin AS mag ON (mag.no_magasin = a.no_magasin)\r\n" +
                                      "                                            LEFT JOIN monnaies AS mon ON (mon.no_monnaies = mag.no_monnaies)\r\n" +
                                      "                                            WHERE a.quarantaine = 0 AND (a.no_magasin = {1} OR a.no_magasin IN ({2})) AND a.no_critmod IN ({0}) ORDER BY a.no_critmod ASC, lt.ordre ASC, a.no_magasin ASC",
                new Object[] { string.Join(", ", critmods.Keys),
                    cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? cfg.NoMagasins[0].ToString() : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0 limit 1)",
                    cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? string.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)",
                    StringSQL.FormatSQLDate(dateSolde.Value),
                    isSolde.ToString().ToUpper(),
                    isPromo.ToString().ToUpper(),
                    isInternet.ToString().ToUpper(),
                    isMagasin.ToString().ToUpper(),
                    codePromo.Replace("'", "''")
                }),
                delegate (DataVega reader)
                {
                    // The WHERE clause limits no_critmod to the dictionary's keys, so this indexer
                    // finds an entry for every row.
                    long noCritmod = reader.GetInt64("no_critmod");
                    // On a product change the cached size is dropped, so that a size label equal
                    // to the previous product's doesn't reuse that product's entry.
                    if (critmod == null || currentNoCritmod != noCritmod)
                    {
                        critmod = critmods[noCritmod];
                        currentNoCritmod = noCritmod;
                        taille = null; // Must select the right taille
                    }

                    // Sizes are matched by trimmed label. The cache hit covers the usual case,
                    // where the shop rows of one size arrive one after another.
                    string strTaille = reader.GetString("libelle").Trim();
                    if (taille == null || taille.Taille != strTaille)
                    {
                        taille = null;
                        // Linear search of the record's existing sizes, so a size already present
                        // with this label is extended rather than duplicated.
                        foreach (ProduitDetailTaille ttaille in critmod.Tailles)
                            if (ttaille.Taille == strTaille)
                            {
                                taille = ttaille;
                                break;
                            }

                        // On the first sight of a label, the descriptive columns come from this
                        // row only; later rows with the same label only add shop entries.
                        if (taille == null)
                        {
                            // CodeLien joins m_coderef, c_coderef and t_coderef, zero-padded to 6,
                            // 3 and 2 digits: 123, 4 and 5 give 00012300405. A longer value is
                            // kept whole, not cut. A NULL, or a boxed value of another type than
                            // the cast, gives null from the as operator and counts as 0.
                            taille = new ProduitDetailTaille
                            {
                                Taille = strTaille,
                                TailleFour = reader.GetString("libellefour")?.Trim(),
                                Zonage = reader.GetString("zonage")?.Trim(),
                                Refs = reader.GetValue("ean_rensaren") as string[],
                                Eans = reader.GetValue("ean_fournisseur") as string[],
                                GTIN_P = reader.GetValue("gtin_rensaren") as string[],
                                GTIN_F = reader.GetValue("gtin_fournisseur") as string[],
                                CodeLien = String.Format("{0:000000}{1:000}{2:00}",
                                    (reader.GetValue("m_coderef") as long?) ?? 0,
                                    (reader.GetValue("c_coderef") as int?) ?? 0,
                                    (reader.GetValue("t_coderef") as int?) ?? 0)
                            };
                            // CodeLienOctop takes the first ean_mm code, left-pads it with zeros
                            // to 13 characters and keeps the first 8. For example, 12345 becomes
                            // 0000000012345, then 00000000. Without such a code it falls back to
                            // CodeLien.
                            string[] gtinMMs = reader.GetValue("ean_mm") as string[];
                            if (gtinMMs != null && gtinMMs.Length > 0)
                                taille.CodeLienOctop = gtinMMs[0].PadLeft(13, '0').Substring(0, 8);
                            else
                                taille.CodeLienOctop = taille.CodeLien;

                            // Adding to the record's own list is what makes the new size visible
                            // to the caller.
                            critmod.Tailles.Add(taille);
                        }
                    }

                    // Builds one shop entry per row. PrixTTC uses pvs only when it is positive,
                    // otherwise pva: pvs 19.99 with pva 29.99 gives 19.99, and pvs 0 gives 29.99.
                    // EnSolde needs the solde flag and a positive pvs strictly below pva, so a
                    // plan price equal to the normal price is not flagged.
                    ProduitDetailMagasin magasin = new ProduitDetailMagasin
                    {
                        CodeMagasin = reader.GetInt32("code_magasin"),
                        PrixTTC = reader.GetDecimal("pvs") > 0 ? reader.GetDecimal("pvs") : reader.GetDecimal("pva"),
                        PrixNormalTTC = reader.GetDecimal("pva"),
                        Devise = reader.GetString("code_devise"),
                        EnSolde = reader.GetBoolean("solde") && reader.GetDecimal("pvs") > 0 && reader.GetDecimal("pvs") < reader.GetDecimal("pva"),
                        Dispo = reader.GetInt32("stock"),
                        Cde = reader.GetInt32("cde"),
                        ARecevoir = reader.GetInt32("stock_attente"),
                        PCF = reader.GetDecimal("pcf"),
                        DerPA = reader.GetDecimal("pa"),
                        PAMP = reader.GetDecimal("pamp")
                    };
                    // When datecde is NULL, DatesLivrPrev keeps whatever default the entry has.
                    if (!reader.IsDBNull(reader.GetOrdinal("datecde")))
                    {
                        // ToArray copies the dates, so the entry doesn't share the array read from
                        // the row.
                        DateTime[] dts = (DateTime[])reader.GetValue("datecde");
                        magasin.DatesLivrPrev = dts.ToArray();
                    }



                    // Shop rows of one size accumulate here in no_magasin order, as the query
                    // sorts them.
                    taille.Magasins.Add(magasin);
                }).ConfigureAwait(false);
        }
        /// <summary>
        /// Builds the same size entries as FillStocksAsync, but from dispotaille rows alone and
        /// with upper-cased labels. It adds no shop entries, so sizes are listed even for products
        /// without article rows. Like FillStocksAsync, it searches existing Tailles before
        /// appending and returns before querying when the dictionary is empty.
        /// </summary>
        internal static async Task FillTaillesAsync<T>(ContexteReplicateur ctx, ApiRFIDConfig cfg, Dictionary<long, T> critmods,
           [RestApiDoc("Date de prise en compte des plans de promotion ou de solde, par défaut la date de jour est utilisé")] DateTime? dateSolde = null,
           [RestApiDoc("Le plan est en plan de solde")] bool isSolde = true,
           [RestApiDoc("Le plan est en plan de promotions")] bool isPromo = true,
           [RestApiDoc("Le plan est valable sur internet")] bool isInternet = true,
           [RestApiDoc("Le plan est valable en boutique")] bool isMagasin = true,
           [RestApiDoc("Code du plan")] string codePromo = "")
           where T : CritmodParTailles
        {
            if (critmods.Count == 0)
                return;

            if (dateSolde == null)
                dateSolde = DateTime.Now;

            if (codePromo == null)
                codePromo = "";


            // The nullable locals are compared through GetValueOrDefault, so they behave like the
            // plain long used in FillStocksAsync.
            long? currentNoCritmod = 0;
            CritmodParTailles critmod = null;
            ProduitDetailTaille taille = null;
            // Returns one row per size availability of each product, ordered by product and then
            // size order. The label and supplier label are upper-cased in SQL, so Taille here is
            // upper-case, while FillStocksAsync keeps the stored case.
            await ctx.SqlForEachAsync(string.Format("SELECT d.no_critmod, lt.no_libtaille, upper(lt.libelle) as libelle, upper(COALESCE(NULLIF(d.libellefour, ''), lt.libelle)) as libellefour, d.zonage,                                       \r\n" +
                                      "                                           \r\n" +
                                      "                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = d.no_critmod AND cc.no_libtaille = d.no_libtaille AND c.type = 0) AS ean_rensaren,\r\n                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = d.no_critmod AND cc.no_libtaille = d.no_libtaille AND c.type = 1) AS ean_fournisseur,\r\n                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = d.no_critmod AND cc.no_libtaille = d.no_libtaille AND c.type = 2) AS ean_mm,\r\n                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = d.no_critmod AND cc.no_libtaille = d.no_libtaille AND c.type = 14) AS gtin_rensaren,\r\n" +
                                      "                                            (SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = d.no_critmod AND cc.no_libtaille = d.no_libtaille AND c.type = 16) AS gtin_fournisseur,\r\n" +
                                      "                                            d.coderef as t_coderef, c.coderef as c_coderef, m.coderef as m_coderef\r\n" +
                                      "                                            FROM dispotaille as d LEFT JOIN libtaille as lt USING(no_libtaille) LEFT JOIN critmod as c USING(no_critmod) LEFT JOIN modele as m USING(no_modele) \r\n" +
                                      "                                          \r\n" +
                                      "                                            WHERE d.no_critmod IN ({0}) ORDER BY d.no_critmod ASC, lt.ordre ASC",

                                   string.Join(", ", critmods.Keys)),

                delegate (DataVega reader)
                {
                    Int64? noCritmod = reader.GetInt64("no_critmod");
                    // Same product switch as in FillStocksAsync: a new no_critmod looks up its
                    // record and resets the cached size.
                    if (critmod == null || currentNoCritmod != noCritmod.GetValueOrDefault())
                    {
                        critmod = critmods[noCritmod.GetValueOrDefault()];
                        currentNoCritmod = noCritmod.GetValueOrDefault();
                        taille = null; // Must select the right taille
                    }

                    // The null-conditional Trim tolerates a NULL label, which the LEFT JOIN on
                    // libtaille can yield; the size then gets a null Taille.
                    string strTaille = reader.GetString("libelle")?.Trim();
                    if (taille == null || taille.Taille != strTaille)
                    {
                        taille = null;
                        // Existing sizes are searched before a new one is created, so calling this
                        // again on the same records doesn't duplicate sizes.
                        foreach (ProduitDetailTaille ttaille in critmod.Tailles)
                            if (ttaille.Taille == strTaille)
                            {
                                taille = ttaille;
                                break;
                            }

                        if (taille == null)
                        {
                            // Same construction as in FillStocksAsync, including the CodeLien
                            // padding. Only size-level data is read, since these rows carry no
                            // shop columns.
                            taille = new ProduitDetailTaille
                            {
                                Taille = strTaille,
                                TailleFour = reader.GetString("libellefour")?.Trim(),
                                Zonage = reader.GetString("zonage")?.Trim(),
                                Refs = reader.GetValue("ean_rensaren") as string[],
                                Eans = reader.GetValue("ean_fournisseur") as string[],
                                GTIN_P = reader.GetValue("gtin_rensaren") as string[],
                                GTIN_F = reader.GetValue("gtin_fournisseur") as string[],
                                CodeLien = String.Format("{0:000000}{1:000}{2:00}",
                                    (reader.GetValue("m_coderef") as long?) ?? 0,
                                    (reader.GetValue("c_coderef") as int?) ?? 0,
                                    (reader.GetValue("t_coderef") as int?) ?? 0)
                            };
                            // Same ean_mm rule as in FillStocksAsync: the first code is padded to
                            // 13 characters and cut to 8, otherwise CodeLien is used.
                            string[] gtinMMs = reader.GetValue("ean_mm") as string[];
                            if (gtinMMs != null && gtinMMs.Length > 0)
                                taille.CodeLienOctop = gtinMMs[0].PadLeft(13, '0').Substring(0, 8);
                            else
                                taille.CodeLienOctop = taille.CodeLien;

                            // Appending to the record's list exposes the size to the caller.
                            critmod.Tailles.Add(taille);
                        }
                    }



                }).ConfigureAwait(false);
        }
        /// <summary>
        /// Works in two phases. A paged query first picks the ReleveStock product records that
        /// match filtreProduit and, optionally, were modified since derniereModification.
        /// FillStocksAsync then adds sizes, shop prices and stock to those same objects. Only the
        /// current page's products are filled, so the page size bounds the IN list of the second
        /// query.
        /// </summary>
        [RestApi, RestApiDoc("Obtient les changements de stocks et de prix.")]
        [return: RestApiDoc("Relevé de stocks et de prix")]
        public async Task<PagedResult<ReleveStock>> GetStocks(
            ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les articles des produits correspondants au filtrage")] FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que le relevé de stock des articles dont le stock ou le prix ou une promotion attachée à ce produit a changé depuis la date précisée")] DateTime? derniereModification = null,
            PagerConfig pager = null,
            [RestApiDoc("Date de prise en compte des plans de promotion ou de solde, par défaut la date de jour est utilisé")] DateTime? dateSolde = null,
            [RestApiDoc("Le plan est en plan de solde")] bool isSolde = true,
            [RestApiDoc("Le plan est en plan de promotions")] bool isPromo = true,
            [RestApiDoc("Le plan est valable sur internet")] bool isInternet = true,
            [RestApiDoc("Le plan est valable en boutique")] bool isMagasin = true,
            [RestApiDoc("Code du plan")] string codePromo = ""
        )
        {
            // The configuration comes from the session; its NoMagasins list sets the shop scope in
            // FillStocksAsync.
            ApiRFIDConfig cfg = GetCfg(session);

            // Select all critmods
            Dictionary<long, ReleveStock> critmods = new Dictionary<long, ReleveStock>();
            // The product restriction is the subquery returned by
            // Catalog.GetCritmodQueryFromFilter on critmod.no_critmod, embedded in an IN on @@No.
            List<string> filters = new List<string>();
            filters.Add(String.Format("@@No IN ({0})", Catalog.GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_critmod", filtreProduit)));
            // Joins soldeprix and soldemagasin to the articles, so plan rows take part in the
            // query alongside article rows.
            AutoSqlQuery<ReleveStock> autoSql = new AutoSqlQuery<ReleveStock>("article AS a LEFT JOIN soldeprix p ON (p.no_article = a.no_article) LEFT JOIN soldemagasin s ON (s.no_soldemagasin = p.no_soldemagasin)", String.Join(" AND ", filters), null, "@@No");
            if (derniereModification.HasValue)
            {
                // The date filter goes into Having rather than the WHERE list. The value is
                // formatted with the u pattern, yyyy-MM-dd HH:mm:ssZ, and compared with >=, so a
                // product modified exactly at that instant is returned again.
                autoSql.Having = String.Format("@@DerniereModification >= '{0}'", derniereModification.Value.ToString("u"));
            }
            // Paging defaults come from Catalog.AssureDefaultPager, not from this class's copy of
            // the helper.
            PagedResult<ReleveStock> results = await PagedQuery<ReleveStock>.RunAsync(ctx, autoSql, Catalog.AssureDefaultPager(pager)).ConfigureAwait(false);
            foreach (ReleveStock produit in results.Items)
            {
                // Indexing by No lets FillStocksAsync reach each page item; the dictionary holds
                // the same objects that results returns.
                critmods[produit.No] = produit;
            }

            // Fill tailles with sql requests
            await FillStocksAsync(ctx, cfg, critmods, dateSolde, isSolde, isPromo, isInternet, isMagasin, codePromo).ConfigureAwait(false);

            // The returned results already carry the filled records, because FillStocksAsync
            // changed those objects in place.
            return results;
        }

        /// <summary>
        /// Builds a list of SQL conditions from FiltreBon, the configured shop scope and the
        /// modification date, joins them with AND, and pages _view_mouvement rows as ApiRFIDMvtEnt.
        /// The shop-scope condition is always added, so the WHERE list is never empty.
        /// </summary>
        [RestApi, RestApiDoc("Obtient les mouvements de stock")]
        [return: RestApiDoc("Mouvements de stock")]
        public async Task<PagedResult<ApiRFIDMvtEnt>> GetMouvements(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si, précisé, ne renvoie que les mouvements de stock correspondants au filtrage")] FiltreBon FiltreBon = null,
            [RestApiDoc("Si, précisé, ne renvoie que les mouvements de stock ayant changé depuis cette date")] DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // sortOn applies only when the pager has no sort of its own, because
            // AssureDefaultPager keeps an existing Sort.
            string sortOn = "DerniereModification";
            ApiRFIDConfig cfg = GetCfg(session);

            List<string> filter = new List<string>();
            StringBuilder strMagasins = new StringBuilder();

            // A null filter becomes an empty one, which still applies the TirerCI exclusion.
            if (FiltreBon == null)
            {
                FiltreBon = new FiltreBon();
            }

            if (FiltreBon.NoBons != null && FiltreBon.NoBons.Length != 0)
            {
                filter.Add(string.Format("m.keytlr IN ({0})", string.Join(", ", FiltreBon.NoBons)));
            }
            if (FiltreBon.DateDebut != null)
            {
                // Dates are written with the u pattern, and both bounds are inclusive.
                filter.Add(string.Format("m.date_mvt >= '{0}'", FiltreBon.DateDebut.Value.ToString("u")));
            }
            if (FiltreBon.DateFin != null)
            {
                filter.Add(string.Format("m.date_mvt <= '{0}'", FiltreBon.DateFin.Value.ToString("u")));
            }
            if (FiltreBon.TypeMVT != null)
            {
                // Enum values are cast to int, so the view column is compared with the numeric
                // value.
                filter.Add(string.Format("m.TypeMVT = {0}", (int)FiltreBon.TypeMVT.Value));
            }
            if (FiltreBon.sousTypeMVT != null)
            {
                filter.Add(string.Format("m.sousTypeMVT = {0}", (int)FiltreBon.sousTypeMVT.Value));
            }

            if (!FiltreBon.TirerCI)
            {

                // Under SQL comparison rules, a NULL m.sousTypeMVT also fails these != tests, so
                // such rows are left out as well.
                filter.Add(string.Format("m.sousTypeMVT != {0} and m.sousTypeMVT != {1}", ((int)TypeUniversalMvt.AchatCI), ((int)TypeUniversalMvt.VenteCI)));
            }

            // NoMagasins wins over CodeMagasins; CodeMagasins is used only when NoMagasins is null
            // or empty.
            if (FiltreBon.NoMagasins != null && FiltreBon.NoMagasins.Length != 0)
            {
                filter.Add(string.Format("m.no_magasin IN ({0})", string.Join(", ", FiltreBon.NoMagasins)));
            }
            else
             if (FiltreBon.CodeMagasins != null && FiltreBon.CodeMagasins.Length != 0)
            {
                filter.Add(string.Format("m.code_magasin IN ({0})", string.Join(", ", FiltreBon.CodeMagasins)));
            }

            // Same priority for linked shops: NoMagasinLiens first, CodeMagasinLiens otherwise.
            if (FiltreBon.NoMagasinLiens != null && FiltreBon.NoMagasinLiens.Length != 0)
            {
                filter.Add(string.Format("m.no_magasinlien IN ({0})", string.Join(", ", FiltreBon.NoMagasinLiens)));
            }
            else
            if (FiltreBon.CodeMagasinLiens != null && FiltreBon.CodeMagasinLiens.Length != 0)
            {
                filter.Add(string.Format("m.code_magasinlien IN ({0})", string.Join(", ", FiltreBon.CodeMagasinLiens)));
            }

            // A creation-date filter switches the sort to DateCreation. A modification date,
            // checked below, switches it back.
            if (FiltreBon.DateCreation != null)
            {
                sortOn = "DateCreation";
                filter.Add(string.Format("m.datecreate >= '{0}'", FiltreBon.DateCreation.Value.ToString("u")));
            }

            if (FiltreBon.IsNotMoveStock != null)
            {
                // bool concatenation gives True or False, which PostgreSQL reads as a boolean
                // literal.
                filter.Add("m.isnotmaj = " + FiltreBon.IsNotMoveStock);
            }
            if (!String.IsNullOrEmpty(FiltreBon.Tag))
            {
                // ILIKE makes the tag match case-insensitive, and the caller's wildcards are kept.
                filter.Add(string.Format("m.tag ilike '{0}'", FiltreBon.Tag.Replace("'", "''")));
            }
            if (FiltreBon.Reste != null)
            {
                filter.Add(string.Format("m.reste = {0}", FiltreBon.Reste.Value));
            }
            if (FiltreBon.EtatDeMaj != null)
            {
                filter.Add(string.Format("m.maj = {0}", FiltreBon.EtatDeMaj.Value));
            }

            // Restricts both the movement's shop and, when one is set, its linked shop to the
            // configured shops; without a configured list, to shops whose quarantaine is 0. A
            // movement whose linked shop lies outside the scope is excluded even when its own shop
            // is inside.
            strMagasins.Append("m.no_magasin IN(");
            strMagasins.Append(cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? string.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");
            strMagasins.Append(") and (m.no_magasinlien is null or m.no_magasinlien IN(");
            strMagasins.Append(cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? string.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");
            strMagasins.Append("))");

            filter.Add(strMagasins.ToString());


            // derniereModification takes precedence over FiltreBon.DateModification, and either
            // one sets the sort to DerniereModification. For example, DateCreation alone sorts on
            // DateCreation, while DateCreation plus a modification date sorts on
            // DerniereModification.
            if (derniereModification != null)
            {
                sortOn = "DerniereModification";
                filter.Add(string.Format("m.t_lastmodif >= '{0}'", derniereModification.Value.ToString("u")));
            }
            else if (FiltreBon.DateModification != null)
            {
                sortOn = "DerniereModification";
                filter.Add(string.Format("m.t_lastmodif >= '{0}'", FiltreBon.DateModification.Value.ToString("u")));
            }




            // The view alias m matches every condition built above; the page order comes from
            // sortOn through AssureDefaultPager.
            AutoSqlQuery<ApiRFIDMvtEnt> autoSql = new AutoSqlQuery<ApiRFIDMvtEnt>(string.Format(@"_view_mouvement m"), String.Join(" AND ", filter), null);

            PagedResult<ApiRFIDMvtEnt> results = await PagedQuery<ApiRFIDMvtEnt>.RunAsync(ctx, autoSql, AssureDefaultPager(pager, sortOn)).ConfigureAwait(false);
            return results;

        }
        /// <summary>
        /// Returns the detail lines of one bon, or of every bon sharing its lien when FullDetail is
        /// true, with product code arrays attached by a row callback. The same shop scope as in
        /// GetMouvements applies to both the line's shop and its linked shop.
        /// </summary>
        [RestApi, RestApiDoc("Obtient le mouvement de stock")]
        [return: RestApiDoc("Mouvement de stock")]
        public async Task<PagedResult<ApiRFIDMvtDet>> GetMouvement(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Numéro du bon")] long NoBon,
            [RestApiDoc("Reste sur le mouvement, le mouvement n'est pas complétement réceptionner ou contrôler")] bool? Reste = null,
            [RestApiDoc("Retourne les détails de tous les bons liés")] bool FullDetail = false)
        {
            // The pager is built here rather than taken from the caller. Its Sort is left unset
            // for AssureDefaultPager to fill.
            PagerConfig pager = new PagerConfig { Nb = 2147483640, TI = false };
            ApiRFIDConfig cfg = GetCfg(session);

            List<string> filter = new List<string>();
            StringBuilder strMagasins = new StringBuilder();



            // pour liés et pour rupture
            if (FullDetail)
            {
                // The subquery takes the lien of the bon whose keytlr is NoBon, so the detail
                // lines of all linked bons come back. string.Join over a single long just renders
                // the number.
                filter.Add(string.Format("mm.lien IN (SELECT m.lien FROM _view_mouvement as m WHERE m.keytlr IN ({0}))", string.Join(", ", NoBon)));
            }
            else
            {
                filter.Add(string.Format("mm.keytlr IN ({0})", string.Join(", ", NoBon)));
            }
            // Only adds a condition when Reste is given; true or false is rendered as True or
            // False.
            if (Reste != null)
            {
                filter.Add(string.Format("mm.reste = {0}", Reste.Value));
            }


            // Same shop scope as in GetMouvements, applied to the mm alias.
            strMagasins.Append("mm.no_magasin IN(");
            strMagasins.Append(cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? string.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");
            strMagasins.Append(") and (mm.no_magasinlien is null or mm.no_magasinlien IN(");
            strMagasins.Append(cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? string.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)");
            strMagasins.Append("))");

            filter.Add(strMagasins.ToString());

            // The extra select list adds four code arrays per line from critcode, matched on the
            // line article's critmod and size. The callback copies them onto each object. Ordering
            // by @@NoCritmod then @@ordre groups lines by product and size order.
            AutoSqlQuery<ApiRFIDMvtDet> autoSql = new AutoSqlQuery<ApiRFIDMvtDet>(string.Format(@"_view_mouvementdet mm
                                        LEFT JOIN article AS a ON (a.no_article = mm.no_article) 
                                        LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)     
                                        LEFT JOIN dispotaille as dt ON(a.no_dispotaille = dt.no_dispotaille)   
                                        LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)                                     
                                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)")
                                        , String.Join(" AND ", filter),
                                        "@@NoCritmod ASC, @@ordre ASC",
                                        null,
                    "",
                    "",
                    "(SELECT ARRAY_AGG(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) LEFT JOIN libtaille as lt USING(no_libtaille) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 0) AS ean_rensaren,\r\n" +
                                            "                                            (SELECT ARRAY_AGG(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) LEFT JOIN libtaille as lt USING(no_libtaille) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 1) AS ean_fournisseur,\r\n" +
                                            "                                            (SELECT ARRAY_AGG(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) LEFT JOIN libtaille as lt USING(no_libtaille) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 14) AS gtin_rensaren,\r\n" +

                                           "                                            (SELECT ARRAY_AGG(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) LEFT JOIN libtaille as lt USING(no_libtaille) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 16) AS gtin_fournisseur",
                                           delegate (ApiRFIDMvtDet obj, IDataReader reader)
                                           {
                                               // The as string[] casts leave a property null when
                                               // the aggregate is NULL or the value has another
                                               // type.
                                               obj.Refs = reader.GetValue("ean_rensaren") as string[];
                                               obj.Eans = reader.GetValue("ean_fournisseur") as string[];
                                               obj.GTIN_P = reader.GetValue("gtin_rensaren") as string[];
                                               obj.GTIN_F = reader.GetValue("gtin_fournisseur") as string[];
                                           }
                                           );

            // The locally built pager gets DerniereModification as its sort here.
            PagedResult<ApiRFIDMvtDet> results = await PagedQuery<ApiRFIDMvtDet>.RunAsync(ctx, autoSql, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);



            return results;

        }
        /// <summary>
        /// Pages serialrfid rows joined to their size, product, model and shop, within the caller's
        /// shop filter and the configured scope. A callback then derives each row's serial number
        /// and EPC bytes from the stored gtin, nur and serialrfid.
        /// </summary>
        [RestApi, RestApiDoc("Obtient les informations des numéros de série")]
        [return: RestApiDoc("ApiRFIDSerial")]
        public async Task<PagedResult<ApiRFIDSerial>> GetSerialRFID(ContexteReplicateur ctx, WebServiceSession session,
         [RestApiDoc("Si, précisé, ne renvoie que les codes RFID correspondants au filtrage")] FiltreRFID FiltreRFID = null,
         [RestApiDoc("Si précisé, ne renvoi que les informations ayant changées depuis cette date")] DateTime? derniereModification = null,
         PagerConfig pager = null)
        {
            ApiRFIDConfig cfg = GetCfg(session);

            if (FiltreRFID == null)
            {
                FiltreRFID = new FiltreRFID();
            }

            List<string> filter = new List<string>();
            // NoMagasins wins over CodeMagasins. Either one is AND-ed with the configured scope
            // added next, so it can only narrow the result.
            if (FiltreRFID.NoMagasins != null && FiltreRFID.NoMagasins.Length != 0)
            {
                filter.Add(string.Format("m.no_magasin IN ({0})", string.Join(", ", FiltreRFID.NoMagasins)));
            }
            else
            if (FiltreRFID.CodeMagasins != null && FiltreRFID.CodeMagasins.Length != 0)
            {
                filter.Add(string.Format("m.code_magasin IN ({0})", string.Join(", ", FiltreRFID.CodeMagasins)));
            }
            // Only serials of the configured shops, or of every shop not in quarantine without a list.
            filter.Add(string.Format("m.no_magasin IN ({0})", cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 ? string.Join(", ", cfg.NoMagasins) : "(SELECT no_magasin FROM magasin WHERE quarantaine = 0)"));
            // Changes are detected on the serial row's own t_lastmodif.
            if (derniereModification != null)
            {
                filter.Add(string.Format("s.t_lastmodif >= '{0}'", derniereModification.Value.ToString("u")));
            }


            // m.code_magasin is an extra selected column, read back in the callback as
            // CodeMagasin.
            AutoSqlQuery<ApiRFIDSerial> autoSql = new AutoSqlQuery<ApiRFIDSerial>(string.Format(@"serialrfid s LEFT JOIN dispotaille as d USING(no_dispotaille) LEFT JOIN critmod as c USING(no_critmod) LEFT JOIN modele as mo USING(no_modele)  LEFT JOIN magasin as m USING(no_magasin)"), String.Join(" AND ", filter),
                        null, null, "", "", "m.code_magasin",
                        delegate(ApiRFIDSerial obj, IDataReader reader)
                        {

                            // The untrimmed gtin is kept for EPC generation before the returned
                            // value loses its leading zeros: 0001234567890 becomes 1234567890.
                            string gtin = obj.gtin;
                            obj.gtin = obj.gtin.TrimStart(new char[] { '0' });
                            int nur = obj.nur;
                            // Shifting right by 14 bits drops the low bits of the stored value, so
                            // 49152 and 49153 both give 3.
                            long serial = reader.GetInt64("serialrfid") >> 14;
                            obj.CodeMagasin = reader.GetInt32("code_magasin");
                            // nur is shifted left by 24 bits and the shifted value added to it:
                            // nur 2 and serial 3 give 2 × 16777216 + 3 = 33554435. The same sum,
                            // as a decimal string, is passed to Ean13.GenerateEPCRFIDCode.
                            obj.serialrfid = (((long)nur << 24) + serial);
                            obj.EPC = new List<byte>();
                            obj.EPC.AddRange(Ean13.GenerateEPCRFIDCode(gtin, ((long)nur << 24) + serial + ""));
                            // BitConverter.ToString writes bytes as 0A-1B; removing the dashes
                            // gives the hex string 0A1B.
                            obj.EPCHex = BitConverter.ToString(obj.EPC.ToArray()).Replace("-", "");

                        });
            PagedResult<ApiRFIDSerial> results = await PagedQuery<ApiRFIDSerial>.RunAsync(ctx, autoSql, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            return results;

        }
        /// <summary>
        /// Pages non-quarantined tableprepare rows joined to their supplier. For each result it
        /// runs one query listing every article's first code of c.type 14, with its cde quantity,
        /// for the table's products in the replicator's shop, ctx.RepNoMagasin. Articles are
        /// grouped by no_critmod in query order. In a group whose cde values sum to 0, every
        /// article's QteCde becomes 1; otherwise the quantities stay as read.
        /// </summary>
        [RestApi, RestApiDoc("Obtient les GTIN des colis sur la table pour le magasin du réplicateur")]
        [return: RestApiDoc("SurLaTable")]
        public async Task<PagedResult<SurLaTable>> GetSurLaTable(ContexteReplicateur ctx, WebServiceSession session,
        [RestApiDoc("Si précisé, ne renvoi que les informations ayant changées depuis cette date")] DateTime? derniereModification = null,
        PagerConfig pager = null)
        {
            ApiRFIDConfig cfg = GetCfg(session);

            // The quarantaine = 0 condition is always present, so the AND-joined list is never
            // empty.
            List<string> filter = new List<string>() { "s.quarantaine = 0" };

            if (derniereModification != null)
            {
                filter.Add(string.Format("s.t_lastmodif >= '{0}'", derniereModification.Value.ToString("u")));
            }


            AutoSqlQuery<SurLaTable> autoSql = new AutoSqlQuery<SurLaTable>(string.Format(@"tableprepare s LEFT JOIN fournisseur as f USING(no_fournisseur)"), String.Join(" AND ", filter),
                        null, null, "", "");

            PagedResult<SurLaTable> results = await PagedQuery<SurLaTable>.RunAsync(ctx, autoSql, AssureDefaultPager(pager)).ConfigureAwait(false);


            // Runs one extra query per table on the page, so the page size bounds how many run.
            foreach (SurLaTable result in results.Items)
            {
                // list collects every article of the table. listcrit holds only the current
                // product group's articles, as the same objects, so setting QteCde through
                // listcrit changes what list returns.
                List<ArticleSurLaTable> list = new List<ArticleSurLaTable>();
                List<ArticleSurLaTable> listcrit = new List<ArticleSurLaTable>();
                // cptcde sums the current group's cde values and is tested when the group closes.
                int cptcde = 0;

                long? oldcritmod = null;


                // Rows are grouped per article and ordered by no_critmod then size order, so each
                // product's articles arrive together, which the group logic relies on. The shop is
                // fixed to ctx.RepNoMagasin, not to the configured list.
                await ctx.SqlForEachAsync(string.Format(@"SELECT ARRAY_AGG(TRIM(code)) as GTIN_P, cde, no_tableprepare, cc.no_critmod FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) 
                                                        LEFT JOIN libtaille as lt USING(no_libtaille)
                                                        LEFT JOIN tablepreparecritmod as ts USING(no_critmod) 
                                                        LEFT JOIN article as a USING(no_dispotaille) 
                                                        WHERE ts.no_tableprepare = {0} AND c.type = 14 and no_magasin = {1} 
                                                        group by cde, no_article, no_tableprepare, cc.no_critmod, lt.ordre order by cc.no_critmod, lt.ordre",
                   result.No, ctx.RepNoMagasin),
                   delegate (DataVega reader)
                   {
                       long noTablePrepare = reader.GetInt64("no_tableprepare");
                       long noCritMod = reader.GetInt64("no_critmod");

                       // Any exception while reading a row is swallowed and only that row is left
                       // out. A group switch done before the failure still stands.
                       try
                       {
                           // A product change closes the finished group: if its summed cde is 0,
                           // each of its articles gets QteCde 1. For example, group A with cde 0
                           // and 0 ends as 1 and 1, while group B with cde 2 and 0 stays 2 and 0.
                           // On the first row listcrit is empty, so closing does nothing.
                           if (oldcritmod != noCritMod)
                           {
                               if (cptcde == 0)
                               {
                                   foreach (ArticleSurLaTable listCode in listcrit)
                                   {
                                       listCode.QteCde = 1;
                                   }
                               }
                               oldcritmod = noCritMod;
                               cptcde = 0;
                               listcrit.Clear();


                           }



                           // Only the first code of the array is kept, and a NULL cde counts as 0.
                           ArticleSurLaTable article = new ArticleSurLaTable()
                           {
                               GTIN_P = (reader.GetValue("GTIN_P") as string[])[0],
                               QteCde = reader.IsDBNull(reader.GetOrdinal("cde")) ? 0 : reader.GetInt32("cde"),
                           };


                           // Adds to the group total checked when the group closes.
                           cptcde += article.QteCde;

                           // The same object goes into both lists, so a later group-close update
                           // shows up in the table's list.
                           list.Add(article);
                           listcrit.Add(article);

                       }
                       catch (Exception)
                       {

                       }


                   }
               ).ConfigureAwait(false);

                // The last group never sees a product change, so it is closed here with the same
                // rule.
                if (cptcde == 0)
                {
                    foreach (ArticleSurLaTable listCode in listcrit)
                    {
                        listCode.QteCde = 1;
                    }
                }


                cptcde = 0;
                listcrit.Clear();
                // Each table gets its own list, built fresh in this iteration.
                result.ArticleSurLaTables = list;

            }




            return results;

        }

    }
}

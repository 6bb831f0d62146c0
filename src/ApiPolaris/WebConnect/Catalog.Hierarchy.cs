/*
 * Serves the product reference hierarchies of the catalogue as read-only REST endpoints: seasons,
 * sizes, classifications, four category types and three level types. Season, size, classification
 * and level endpoints hand their arguments to helper methods of the class, with session and
 * context swapped to the helpers' order. The category endpoints do the work inline: they read the
 * session configuration with GetCfg and turn the product filter into a SQL query on the matching
 * modele column with GetCritmodQueryFromFilter. They then make sure a pager ordered on
 * DerniereModification exists with AssureDefaultPager and call a static LoadAsync with the
 * category type number and the configured site. A private helper maps a product filter to a
 * comma-separated list of classification numbers by matching code prefixes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WebServiceCore;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;
using RepGestionBase.Crit;
using System;
using RepGestionBase;
using RepDaemon.WebService2;
using ApiPolaris.Model;
using piu_GestionStock.Metier.BaseSetup.MetierSaison;
using piu_GestionStock.Metier.BaseSetup.MetierTaille;
using ApiCatalog.Model;
using RepCommon;
using piu_GestionStock.Metier.BaseSetup.MetierClassification;
using piu_GestionStock.Metier.BaseSetup.MetierCategorie;
using piu_GestionStock.Metier.BaseSetup.MetierNiveau;

namespace ApiPolaris.WebConnect
{
    public partial class Catalog : WebConnect, IRestAPI
    {

        #region Saison

        /// <summary>
        /// Each REST entry point below follows the same shape: it passes every filter through
        /// unchanged to the method holding the body. Optional parameters left null apply no restriction.
        /// </summary>
        [RestApiDoc("Obtient les informations de saisons des produits")]
        [RestApi]
        [return: RestApiDoc("Saisons")]
        public async Task<PagedResult<WebConnectSaison>> GetSaisons(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les saisons des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les saisons ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // The helper takes the session first and the context second, the reverse of the
            // endpoint signature, and receives the pager as given, possibly null.
            return await GetListeSaison(session, ctx, filtreProduit, derniereModification, pager);
        }
        #endregion Saison

        #region Taille

        /// <summary>
        /// Same shape as the season endpoint, returning size records.
        /// </summary>
        [RestApiDoc("Obtient les informations de tailles des produits")]
        [RestApi]
        [return: RestApiDoc("Tailles")]
        public async Task<PagedResult<WebConnectTaille>> GetTailles(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les tailles des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les tailles ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // As for seasons, the filter, date and pager reach the size helper unchanged and in
            // this order.
            return await GetListeTaille(session, ctx, filtreProduit, derniereModification, pager);
        }
        #endregion Taille

        #region Classification

        /// <summary>
        /// Turns a product filter into the numbers of every classification whose reference code is
        /// a prefix of a code used by the matching products, joined with commas, or null when
        /// nothing matched.
        /// </summary>
        private string GetNoClassificationsFromFilter(ContexteReplicateur ctx, WebConnectConfig cfg, FiltreProduit filtreProduit)
        {
            // Runs the query built from the filter on classification.t_coderef, so each returned
            // string is the classification code of a product that passes the filter.
            var codes = ctx.SqlList<string>(GetCritmodQueryFromFilter(ctx, cfg, "classification.t_coderef", filtreProduit));
            // A set, because several product codes can match the same classification and each
            // number must appear once in the joined result.
            HashSet<long> no_classifications = new HashSet<long>();
            // Empty codes are excluded in SQL because every string starts with the empty string,
            // so an empty code would match every filter code and add its classification every
            // time.
            ctx.SQLReader("SELECT no_classification, t_coderef FROM classification WHERE t_coderef != ''", (r) =>
            {
                // Column 1 is t_coderef and column 0 is no_classification, following the order of
                // the SELECT list; changing that list means changing these indexes.
                string classifCode = r.DataReader.GetString(1);
                // Prefix matching selects ancestors as well as the exact node: with filter code
                // "0102", the classifications coded "01" and "0102" are both added, while "0103"
                // is not.
                foreach (var fcode in codes)
                    if (fcode.StartsWith(classifCode))
                    {
                        // Adding an already present number leaves the set unchanged, so an overlap
                        // between filter codes costs nothing.
                        no_classifications.Add(r.DataReader.GetInt64(0));
                    }
            });
            // If the filter query returned no codes, or none shared a prefix, the set stays empty
            // and the method returns null instead of an empty string.
            if (no_classifications.Count > 0)
                return string.Join(",", no_classifications);

            return null;
        }

        /// <summary>
        /// Lists the short classification records; beyond the product filter and date, it can
        /// restrict to the children of one parent number or to a single hierarchy level.
        /// </summary>
        [RestApiDoc("Obtient la liste des classifications utilisées des produits")]
        [RestApi]
        [return: RestApiDoc("Classification")]
        public async Task<PagedResult<WebConnectClassification>> GetClassifications(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les classifications des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les classifications filles de la classification indiquée")]
            long? noParent = null,
            [RestApiDoc("Si précisé, ne renvoi que les classifications du niveau souhaité")]
            int? niveau = null,
            [RestApiDoc("Si précisé, ne renvoi que les classifications ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // The parent number and level pass through as nullable values; null applies no
            // restriction on that axis.
            return await GetClassificationsAsync(session, ctx, filtreProduit, noParent, niveau, derniereModification, pager);
        }
        #endregion Classification

        #region Classification Ext

        /// <summary>
        /// Same filters as GetClassifications, but each item is the complete classification record.
        /// </summary>
        [RestApiDoc("Obtient les informations de classification des produits")]
        [RestApi]
        [return: RestApiDoc("Classification")]
        public async Task<PagedResult<WebConnectClassificationComplete>> GetClassificationsExt(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les classifications des produits correspondant au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les classifications filles de la classification indiquée")]
            long? noParent = null,
            [RestApiDoc("Si précisé, ne renvoi que les classifications du niveau souhaité")]
            int? niveau = null,
            [RestApiDoc("Si précisé, ne renvoi que les classifications ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Uses the complete-record helper, so its result type differs from the short list even
            // though the arguments are identical.
            return await GetClassificationsCompleteAsync(session, ctx, filtreProduit, noParent, niveau, derniereModification, pager);

        }
        #endregion Classification Ext

        #region Classification ID

        /// <summary>
        /// Fetches one complete classification by its internal number, scoped to the site from the
        /// session configuration.
        /// </summary>
        [RestApiDoc("Obtient les informations d'une classification de produits")]
        [RestApi]
        [return: RestApiDoc("Classification")]
        public async Task<WebConnectClassificationComplete> GetClassification(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Numéro interne de la classification à récupérer")]
            long no)
        {
            // The number is passed as a string to the same loader used for lists, and the first
            // item of the paged result is returned; FirstOrDefault gives null when no
            // classification has that number on the site.
            var cfg = GetCfg(session); return (await WebConnectClassificationComplete.LoadAsync(ctx, cfg.NoSite, no.ToString()).ConfigureAwait(false)).Items.FirstOrDefault();
        }
        #endregion Classification ID

        #region Categorie Type 1

        /// <summary>
        /// Category endpoints come in pairs, short and extended, for type numbers 1 to 4; each type
        /// is filtered through its own modele column.
        /// </summary>
        [RestApiDoc("Obtient les informations de catégories de type 1 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorie>> GetCategories1(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les catégories ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // The type number and the column must stay paired: type 1 reads modele.no_categorie1.
            // AssureDefaultPager supplies a pager sorted on DerniereModification when the caller's
            // is null, so paging stays stable across calls.
            var cfg = GetCfg(session); return await WebConnectCategorie.LoadAsync(ctx, 1, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie1", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Extended variant of type 1, returning complete category records with the same filtering
        /// and paging.
        /// </summary>
        [RestApiDoc("Obtient les informations étendues de catégories de type 1 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetCategories1Ext(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondant au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les catégories ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Same arguments as GetCategories1; only the loaded record type changes.
            var cfg = GetCfg(session); return await WebConnectCategorieComplete.LoadAsync(ctx, 1, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie1", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }
        #endregion Categorie Type 1

        #region Categorie Type 2

        /// <summary>
        /// Type 2 categories, filtered on their own modele column.
        /// </summary>
        [RestApiDoc("Obtient les informations de catégories de type 2 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorie>> GetCategories2(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les catégories ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Type 2 pairs with modele.no_categorie2; the rest of the call matches the type 1
            // version.
            var cfg = GetCfg(session); return await WebConnectCategorie.LoadAsync(ctx, 2, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie2", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Extended variant of type 2.
        /// </summary>
        [RestApiDoc("Obtient les informations étendues de catégories de type 2 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetCategories2Ext(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondant au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les catégories ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Same pairing of type 2 with modele.no_categorie2, loading complete records.
            var cfg = GetCfg(session); return await WebConnectCategorieComplete.LoadAsync(ctx, 2, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie2", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }
        #endregion Categorie Type 2

        #region Categorie Type 3

        /// <summary>
        /// Type 3 categories.
        /// </summary>
        [RestApiDoc("Obtient les informations de catégories de type 3 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorie>> GetCategories3(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les catégories ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Type 3 pairs with modele.no_categorie3.
            var cfg = GetCfg(session); return await WebConnectCategorie.LoadAsync(ctx, 3, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie3", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Extended variant of type 3.
        /// </summary>
        [RestApiDoc("Obtient les informations étendues de catégories de type 3 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetCategories3Ext(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondant au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les catégories ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Same pairing of type 3 with modele.no_categorie3, loading complete records.
            var cfg = GetCfg(session); return await WebConnectCategorieComplete.LoadAsync(ctx, 3, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie3", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }
        #endregion Categorie Type 3

        #region Categorie Type 4
        /// <summary>
        /// Type 4 categories, the last category type exposed here.
        /// </summary>
        [RestApiDoc("Obtient les informations de catégories de type 4 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorie>> GetCategories4(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les marqcatégoriesues ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Type 4 pairs with modele.no_categorie4.
            var cfg = GetCfg(session); return await WebConnectCategorie.LoadAsync(ctx, 4, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie4", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Extended variant of type 4.
        /// </summary>
        [RestApiDoc("Obtient les informations étendues de catégories de type 4 des produits")]
        [RestApi]
        [return: RestApiDoc("Catégories")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetCategories4Ext(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les catégories des produits correspondant au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les catégories ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Same pairing of type 4 with modele.no_categorie4, loading complete records.
            var cfg = GetCfg(session); return await WebConnectCategorieComplete.LoadAsync(ctx, 4, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie4", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }
        #endregion Categorie Type 4

        #region Niveau Type 1

        /// <summary>
        /// Level endpoints follow the season pattern, but their helpers take the date and pager
        /// before the product filter.
        /// </summary>
        [RestApiDoc("Obtient les informations de niveaux de type 1 des produits")]
        [RestApi]
        [return: RestApiDoc("Niveaux")]
        public async Task<PagedResult<WebConnectNiveau>> GetNiveaux1(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Type 1 levels go through the helper named GetNiveaux, with no number in its name,
            // unlike the other two types.
            return await GetNiveaux(session, ctx, derniereModification, pager, filtreProduit);
        }

        /// <summary>
        /// Extended variant of type 1 levels, returning complete records.
        /// </summary>
        [RestApiDoc("Obtient les informations étendues de niveaux de type 1 des produits")]
        [RestApi]
        [return: RestApiDoc("Niveaux")]
        public async Task<PagedResult<WebConnectNiveauComplete>> GetNiveaux1Ext(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondant au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Argument order here is session, context, date, pager, filter, as for every level
            // helper.
            return await GetNiveaux1Complete(session, ctx, derniereModification, pager, filtreProduit);
        }
        #endregion Niveau Type 1

        #region Niveau Type 2

        /// <summary>
        /// Type 2 levels; this endpoint shares its name with the helper it calls.
        /// </summary>
        [RestApiDoc("Obtient les informations de niveaux de type 2 des produits")]
        [RestApi]
        [return: RestApiDoc("Niveaux")]
        public async Task<PagedResult<WebConnectNiveau>> GetNiveaux2(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // The call binds to the helper overload, not to this method, because its first
            // argument is a session and its last a filter; reordering the arguments to match this
            // signature would make the method call itself endlessly.
            return await GetNiveaux2(session, ctx, derniereModification, pager, filtreProduit);
        }

        /// <summary>
        /// Extended variant of type 2 levels.
        /// </summary>
        [RestApiDoc("Obtient les informations étendues de niveaux de type 2 des produits")]
        [RestApi]
        [return: RestApiDoc("Niveaux")]
        public async Task<PagedResult<WebConnectNiveauComplete>> GetNiveaux2Ext(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondant au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // Delegates to the complete-record helper for type 2, with the level helpers' argument
            // order.
            return await GetNiveaux2Complete(session, ctx, derniereModification, pager, filtreProduit);
        }
        #endregion Niveau Type 2

        #region Niveau Type 3

        /// <summary>
        /// Type 3 levels, the last level type exposed here, with no extended variant in this
        /// region.
        /// </summary>
        [RestApiDoc("Obtient les informations de niveaux de type 3 des produits")]
        [RestApi]
        [return: RestApiDoc("Niveaux")]
        public async Task<PagedResult<WebConnectNiveau>> GetNiveaux3(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux des produits correspondants au filtrage")]
            FiltreProduit filtreProduit = null,
            [RestApiDoc("Si précisé, ne renvoi que les niveaux ayant changées depuis cette date")]
            DateTime? derniereModification = null,
            PagerConfig pager = null)
        {
            // As for type 2, the argument types and order select the helper overload rather than
            // this endpoint.
            return await GetNiveaux3(session, ctx, derniereModification, pager, filtreProduit);
        }

        #endregion Niveau Type 3
    }
}

using ApiCatalog.Model;
using Port.Loader;
using Port.Definition;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using System;
using System.Linq;
using System.Threading.Tasks;
using WebServiceCore;
using WebServiceCore.Client;
using WebServiceCore.Handler;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;
using WebServiceCore.Web;
using ApiPolaris.Utils.ExtensionMethods;
using IOLicence;
using RepGestionSQL;
using StaticValues = RepGestionBase.StaticValues;
using piu_GestionStock.Metier.BaseSetup.MetierCategorie;
using piu_GestionStock.Metier.BaseSetup.MetierClassification;

namespace ApiPolaris.WebConnect
{
    public partial class Catalog : WebConnect, IRestAPI
    {
        #region Catégories

        /// <summary>
        /// Categories at level 1 in the basic form. The four levels share one pattern: each basic
        /// method has a B twin that returns the detailed form with the same level, filter column,
        /// date filter and default sort.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 1 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorie>> GetListCategories1(WebServiceSession session, [RestApiParam("Retourne les catégories 1 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            // The context is disposed when the using block ends, so the load has to be awaited
            // inside it; returning the task without awaiting would let the context close before
            // the query runs.
            using (var ctx = DefaultContext())
            {
                // The site number comes from the session's configuration, so every result is
                // scoped to the caller's store site and a client cannot ask for another site
                // through parameters.
                var cfg = GetCfg(session);
                // The column name passed to the filter builder must match the level argument (here
                // level 1 with modele.no_categorie1), or the product filter would restrict
                // categories on the wrong level of the tree.
                return await WebConnectCategorie.LoadAsync(ctx, 1, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie1", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Detailed form of level 1 categories. Keep its arguments in step with GetListCategories1
        /// so both forms return the same set of categories for the same request.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 1 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetListCategories1B(WebServiceSession session, [RestApiParam("Retourne les catégories 1 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                return await WebConnectCategorieComplete.LoadAsync(ctx, 1, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie1", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Categories at level 2 in the basic form, filtered on the modele.no_categorie2 column.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 2 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorie>> GetListCategories2(WebServiceSession session, [RestApiParam("Retourne les catégories 2 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                // Level 2 must pair with modele.no_categorie2; changing one without the other
                // mixes two levels of the classification.
                return await WebConnectCategorie.LoadAsync(ctx, 2, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie2", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Detailed form of level 2 categories, with the same arguments as GetListCategories2.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 2 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetListCategories2B(WebServiceSession session, [RestApiParam("Retourne les catégories 2 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                return await WebConnectCategorieComplete.LoadAsync(ctx, 2, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie2", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Categories at level 3 in the basic form, filtered on the modele.no_categorie3 column.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 3 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorie>> GetListCategories3(WebServiceSession session, [RestApiParam("Retourne les catégories 3 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                return await WebConnectCategorie.LoadAsync(ctx, 3, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie3", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Detailed form of level 3 categories, with the same arguments as GetListCategories3.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 3 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetListCategories3B(WebServiceSession session, [RestApiParam("Retourne les catégories 3 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                return await WebConnectCategorieComplete.LoadAsync(ctx, 3, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie3", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Categories at level 4 in the basic form, filtered on the modele.no_categorie4 column.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 4 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorie>> GetListCategories4(WebServiceSession session, [RestApiParam("Retourne les catégories 4 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                // When no pager is sent, the default sort on DerniereModification is applied so
                // that pages come back in a stable order of change date.
                return await WebConnectCategorie.LoadAsync(ctx, 4, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie4", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Detailed form of level 4 categories, with the same arguments as GetListCategories4.
        /// </summary>
        [RestApiMethod("Retourne la liste des categories 4 du catalogue.")]
        public async Task<PagedResult<WebConnectCategorieComplete>> GetListCategories4B(WebServiceSession session, [RestApiParam("Retourne les catégories 4 modifiée après cette date", ParamLocation.Query, FromBody: false)] DateTime? derniereModification = null, [RestApiParam("Filtre", ParamLocation.Query, FromBody: false)] FiltreProduit filtreProduit = null, [RestApiParam("Pagination(par défaut tri sur la colonne DerniereModification)", ParamLocation.Query, FromBody: false)] PagerConfig pager = null)
        {
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                return await WebConnectCategorieComplete.LoadAsync(ctx, 4, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_categorie4", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Gives the place of one product in the category tree, using the site from the caller's
        /// configuration.
        /// </summary>
        [RestApiMethod("Retourne la position d'un produit dans les catégories.")]
        public async Task<WebConnectClassificationComplete> GetPositionProduit(WebServiceSession session, [RestApiParam("Numéro unique du produit", ParamLocation.Path)] long no)
        {
            // As in the list methods, the context must outlive the awaited load, so the await
            // stays inside the using block.
            using (var ctx = DefaultContext())
            {
                var cfg = GetCfg(session);
                // Only the first item of the loaded page is returned, so an unknown product number
                // yields null rather than an error; the number is passed to the loader as a
                // string.
                return (await WebConnectClassificationComplete.LoadAsync(ctx, cfg.NoSite, no.ToString()).ConfigureAwait(false)).Items.FirstOrDefault();
            }
        }
        #endregion Catégories
    }
}

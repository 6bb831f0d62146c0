using System;
using System.Threading.Tasks;
using WebServiceCore.SQL;
using WebServiceCore.RestApi;
using RepDaemon.WebService2;
using RepGestionBase;
using RepCommon;
using ApiCatalog.Model;
using piu_GestionStock.Metier.BaseSetup.MetierClassification;
using ApiPolaris.Identify;
using piu_GestionStock.Metier.BaseSetup.MetierMarque;
using piu_GestionStock.Metier.BaseSetup.MetierMagasin;
using piu_GestionStock.Metier.BaseSetup.MetierGroupeThemes;
using piu_GestionStock.Metier.BaseSetup.MetierCollection;

namespace ApiPolaris.WebConnect
{
    /// <summary>
    /// Accès aux données du catalogue.
    /// </summary>
    public partial class Catalog : WebConnect, IRestAPI
    {
        /// <summary>
        /// Retourne les classifications contenu dans le catalogue.
        /// </summary>
        /// <param name="session">Session locale</param>
        /// <param name="ctx">contexte replicateur</param>
        /// <param name="filtreProduit">Filtres sur les produits utilisé dans le catalogue</param>
        /// <param name="noParent">parent des classifications</param>
        /// <param name="niveau">niveau des classifications</param>
        /// <param name="derniereModification">date de dernière modification</param>
        /// <param name="pager">Config de pagination</param>
        /// <returns>Une réponse à une requête d'obtention de classifications</returns>
        public async Task<PagedResult<WebConnectClassification>> GetClassificationsAsync(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit, long? noParent, int? niveau, DateTime? derniereModification, PagerConfig pager)
        {
            // The configuration is read from the session on every call. Its site number limits
            // every result to the configured site.
            WebConnectConfig cfg = GetCfg(session);
            // Unlike the other lists, classifications are filtered by a set of classification
            // numbers built from the product filter rather than by a critmod column. A pager is
            // always passed on, with "DerniereModification" given as the default.
            return await WebConnectClassification.LoadAsync(ctx, cfg.NoSite, GetNoClassificationsFromFilter(ctx, cfg, filtreProduit), noParent, niveau, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Retourne les classifications contenu dans le catalogue.
        /// </summary>
        /// <param name="session">Session locale</param>
        /// <param name="ctx">contexte replicateur</param>
        /// <param name="filtreProduit">Filtres sur les produits utilisé dans le catalogue</param>
        /// <param name="noParent">parent des classifications</param>
        /// <param name="niveau">niveau des classifications</param>
        /// <param name="derniereModification">date de dernière modification</param>
        /// <param name="pager">Config de pagination</param>
        /// <returns>Une réponse à une requête d'obtention de classifications</returns>
        public async Task<PagedResult<WebConnectClassificationComplete>> GetClassificationsCompleteAsync(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit, long? noParent, int? niveau, DateTime? derniereModification, PagerConfig pager)
        {
            WebConnectConfig cfg = GetCfg(session);
            return await WebConnectClassificationComplete.LoadAsync(ctx, cfg.NoSite, GetNoClassificationsFromFilter(ctx, cfg, filtreProduit), noParent, niveau, derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the collections used by the products of the catalogue that match the filter,
        /// optionally limited by last modification date and paged.
        /// </summary>
        public async Task<PagedResult<WebConnectCollection>> GetCollectionsAsync(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit, DateTime? derniereModification, PagerConfig pager)
        {
            WebConnectConfig cfg = GetCfg(session);
            // The column name decides what the filter query returns, here collection numbers. The
            // filter must therefore be built for this column, not reused from another endpoint.
            return await WebConnectCollection.LoadAsync(ctx, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_collection", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the theme groups whose themes are linked to at least one model that matches the
        /// product filter, optionally limited by last modification date and paged.
        /// </summary>
        public async Task<PagedResult<WebConnectGroupeThemes>> GetGroupesThemesAsync(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit, DateTime? derniereModification, PagerConfig pager)
        {
            WebConnectConfig cfg = GetCfg(session);
            // The filter query must return the single column modele.no_modele, because it is
            // nested inside an IN clause. The outer query then goes from models to themes through
            // thememodele, and from themes to their theme groups, so only theme groups used by the
            // filtered products are kept.
            return await WebConnectGroupeThemes.LoadAsync(ctx, cfg.NoSite, string.Format("SELECT no_groupetheme FROM theme WHERE no_theme IN (SELECT no_theme FROM thememodele WHERE no_modele IN ({0}))", GetCritmodQueryFromFilter(ctx, cfg, "modele.no_modele", filtreProduit)), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Retourne les marques contenu dans le catalogue.
        /// </summary>
        /// <param name="session">Session locale</param>
        /// <param name="ctx">contexte replicateur</param>
        /// <param name="filtreProduit">Filtres sur les produits utilisé dans le catalogue</param>
        /// <param name="derniereModification">date de dernière modification</param>
        /// <param name="pager">Config de pagination</param>
        /// <returns>Une réponse à une requête d'obtention de marques</returns>
        public async Task<PagedResult<WebConnectMarque>> GetMarquesAsync(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit, DateTime? derniereModification, PagerConfig pager)
        {
            WebConnectConfig cfg = GetCfg(session);
            // The filter query returns the brand numbers of the models kept by the product filter.
            return await WebConnectMarque.LoadAsync(ctx, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "modele.no_marque", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Retourne une particulière marque contenu dans le catalogue.
        /// </summary>
        /// <param name="session">Session locale</param>
        /// <param name="ctx">contexte replicateur</param>
        /// <param name="no">numéro de la marque</param>
        /// <returns>Une réponse à une requête d'obtention de marque</returns>
        public async Task<WebConnectMarqueComplete> GetMarqueAsync(WebServiceSession session, ContexteReplicateur ctx, long no)
        {
            WebConnectConfig cfg = GetCfg(session);
            // The brand number, turned into text, goes where the other methods pass a
            // product-filter subquery, so it serves as the list of accepted brand numbers. The
            // date and pager are both null, so no date filter is applied and no default pager is
            // set here.
            WebServiceCore.SQL.PagedResult<piu_GestionStock.Metier.BaseSetup.MetierMarque.WebConnectMarqueComplete> marques = await WebConnectMarqueComplete.LoadAsync(ctx, cfg.NoSite, no.ToString(), null, null).ConfigureAwait(false);
            // The result is null when the number matches no brand for the site; only the first
            // item is returned.
            return marques.Items.Count > 0 ? marques.Items[0] : null;
        }

        /// <summary>
        /// Retourne les magasins contenu dans le catalogue.
        /// </summary>
        /// <param name="session">Session locale</param>
        /// <param name="ctx">contexte replicateur</param>
        /// <param name="filtreProduit">Filtres sur les produits utilisé dans le catalogue</param>
        /// <param name="derniereModification">date de dernière modification</param>
        /// <param name="pager">Config de pagination</param>
        /// <returns>Une réponse à une requête d'obtention de magasins</returns>
        public async Task<PagedResult<WebConnectMagasin>> GetMagasinsAsync(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit, DateTime? derniereModification, PagerConfig pager)
        {
            WebConnectConfig cfg = GetCfg(session);
            // Stores are found through articles, so the filter query returns article.no_magasin
            // for the filtered products. The complete store list below uses the same column and
            // must stay in step with this one.
            return await WebConnectMagasin.LoadAsync(ctx, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "article.no_magasin", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Retourne les magasins contenu dans le catalogue (version complète).
        /// </summary>
        /// <param name="session">Session locale</param>
        /// <param name="ctx">contexte replicateur</param>
        /// <param name="filtreProduit">Filtres sur les produits utilisé dans le catalogue</param>
        /// <param name="derniereModification">date de dernière modification</param>
        /// <param name="pager">Config de pagination</param>
        /// <returns>Une réponse à une requête d'obtention de magasins</returns>
        public async Task<PagedResult<WebConnectMagasinComplet>> GetMagasinsCompletAsync(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit, DateTime? derniereModification, PagerConfig pager)
        {
            WebConnectConfig cfg = GetCfg(session);
            return await WebConnectMagasinComplet.LoadAsync(ctx, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "article.no_magasin", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
        }

        /// <summary>
        /// Retourne un particulier magasin contenu dans le catalogue.
        /// </summary>
        /// <param name="session">Session locale</param>
        /// <param name="ctx">contexte replicateur</param>
        /// <param name="no">le numéro du magasin</param>
        /// <returns>Une réponse à une requête d'obtention de magasin</returns>
        public async Task<WebConnectMagasinComplet> GetMagasinAsync(WebServiceSession session, ContexteReplicateur ctx, long no)
        {
            WebConnectConfig cfg = GetCfg(session);
            // The store number, turned into text, goes where the other methods pass a filter
            // subquery. The date and pager are null, so neither a date filter nor a default pager
            // is set.
            WebServiceCore.SQL.PagedResult<piu_GestionStock.Metier.BaseSetup.MetierMagasin.WebConnectMagasinComplet> magasins = await WebConnectMagasinComplet.LoadAsync(ctx, cfg.NoSite, no.ToString(), null, null).ConfigureAwait(false);
            // The result is null when no store matches the number for the site.
            return magasins.Items.Count > 0 ? magasins.Items[0] : null;
        }
    }
}

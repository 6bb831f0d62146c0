/*
 * Serves the catalogue list endpoints for seasons, sizes and themes. Each method reads the
 * session's config and builds an SQL sub-query from the optional product filter, projected on a
 * column chosen per list. It passes that sub-query, the site number, the optional
 * last-modification cutoff and a pager run through AssureDefaultPager with "DerniereModification"
 * into the matching type's LoadAsync. The theme lists nest the sub-query inside a select on
 * thememodele.
 */
using ApiCatalog.Model;
using piu_GestionStock.Metier.BaseSetup.MetierSaison;
using piu_GestionStock.Metier.BaseSetup.MetierTaille;
using piu_GestionStock.Metier.BaseSetup.MetierTheme;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;
using System;
using System.Threading.Tasks;

namespace ApiPolaris.WebConnect
{
	/// <summary>
	/// Catalogue
	/// </summary>
	public partial class Catalog : WebConnect, IRestAPI
	{
		#region APIs

		/// <summary>
		/// API - Liste les saisons gérées
		/// </summary>
		public async Task<PagedResult<WebConnectSaison>> GetListeSaison(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit = null, DateTime? derniereModification = null, PagerConfig pager = null)
		{
			WebConnectConfig cfg = GetCfg(session);
			// The filter helper is given critmod.no_saison as its projected column, so the
			// sub-query yields season numbers of the matching products.
			return await WebConnectSaison.LoadAsync(ctx, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "critmod.no_saison", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
		}

		/// <summary>
		/// API - Liste les tailles gérées
		/// </summary>
		public async Task<PagedResult<WebConnectTaille>> GetListeTaille(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit = null, DateTime? derniereModification = null, PagerConfig pager = null)
		{
			WebConnectConfig cfg = GetCfg(session);
			// Sizes are projected on libtaille.libelle, a label column, rather than on a numeric
			// key as the season list is.
			return await WebConnectTaille.LoadAsync(ctx, cfg.NoSite, GetCritmodQueryFromFilter(ctx, cfg, "libtaille.libelle", filtreProduit), derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
		}

		/// <summary>
		/// API - Liste les thèmes gérés
		/// </summary>
		public async Task<PagedResult<WebConnectTheme>> GetListeTheme(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit = null, DateTime? derniereModification = null, PagerConfig pager = null)
		{
			WebConnectConfig cfg = GetCfg(session);
			// The filter sub-query is projected on modele.no_modele and sits inside IN (...), so
			// it must return a single column. thememodele then maps those models to theme numbers.
			return await WebConnectTheme.LoadAsync(ctx, cfg.NoSite, $"SELECT no_theme FROM thememodele WHERE no_modele IN ({GetCritmodQueryFromFilter(ctx, cfg, "modele.no_modele", filtreProduit)})", derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
		}

		/// <summary>
		/// API - Liste les thèmes gérés
		/// </summary>
		public async Task<PagedResult<WebConnectThemeComplete>> GetListeThemeComplete(WebServiceSession session, ContexteReplicateur ctx, FiltreProduit filtreProduit = null, DateTime? derniereModification = null, PagerConfig pager = null)
		{
			WebConnectConfig cfg = GetCfg(session);
			// This builds the same theme sub-query as GetListeTheme; only the type whose LoadAsync
			// is called differs.
			return await WebConnectThemeComplete.LoadAsync(ctx, cfg.NoSite, $"SELECT no_theme FROM thememodele WHERE no_modele IN ({GetCritmodQueryFromFilter(ctx, cfg, "modele.no_modele", filtreProduit)})", derniereModification, AssureDefaultPager(pager, "DerniereModification")).ConfigureAwait(false);
		}

		#endregion
	}
}

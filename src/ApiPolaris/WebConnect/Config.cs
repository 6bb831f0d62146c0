/*
 * Describes the connector's setup to clients. GetStruture reads user parameters to build an
 * InfoConnect. It holds the category and level labels with whether each is used, the configured
 * store, and the enabled custom properties. GetWebCatalogApp reads the optional "WebCatalog.Cfg"
 * session entry. When that entry is present, it wraps GetStruture's result with the catalog's
 * name, display and theme settings.
 */
using ApiPolaris.WebConnect.Models;
using LoadResources;
using piu_GestionStock.Metier.BaseSetup.MetierMagasin;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using System;
using System.Threading.Tasks;
using WebServiceCore.RestApi;
using WebServiceCore.Utils;

namespace ApiPolaris.WebConnect
{
	[RestApiDoc("Configuration de l'API WebConnect.")]
	public class Config: WebConnect, IRestAPI
	{
		[RestApi]
		[RestApiDoc("Obtient les informations sur le connecteur mis à disposition par ces API")]
		[return: RestApiDoc("Informations")]
		public async Task<InfoConnect> GetStruture(ContexteReplicateur ctx, WebServiceSession session)
		{
			WebConnectConfig cfg = GetCfg(session);
			InfoConnect info = new InfoConnect();

			// A level or category is reported as used when its U-value is zero or more; any
			// negative value marks it unused.
			info.Categorie1.Utilisation = ctx.UserParams.LocalComportement.UCategorie1 >= 0;
			info.Categorie1.Nom = ctx.UserParams.LocalComportement.Categorie1;
			info.Categorie2.Utilisation = ctx.UserParams.LocalComportement.UCategorie2 >= 0;
			info.Categorie2.Nom = ctx.UserParams.LocalComportement.Categorie2;
			info.Categorie3.Utilisation = ctx.UserParams.LocalComportement.UCategorie3 >= 0;
			info.Categorie3.Nom = ctx.UserParams.LocalComportement.Categorie3;
			info.Categorie4.Utilisation = ctx.UserParams.LocalComportement.UCategorie4 >= 0;
			info.Categorie4.Nom = ctx.UserParams.LocalComportement.Categorie4;
			info.Niveau1.Utilisation = ctx.UserParams.LocalComportement.UNiveau1 >= 0;
			info.Niveau1.Nom = ctx.UserParams.LocalComportement.Niveau1;
			info.Niveau2.Utilisation = ctx.UserParams.LocalComportement.UNiveau2 >= 0;
			info.Niveau2.Nom = ctx.UserParams.LocalComportement.Niveau2;
			info.Niveau3.Utilisation = ctx.UserParams.LocalComportement.UNiveau3 >= 0;
			info.Niveau3.Nom = ctx.UserParams.LocalComportement.Niveau3;
			info.Niveau4.Utilisation = ctx.UserParams.LocalComportement.UNiveau4 >= 0;
			info.Niveau4.Nom = ctx.UserParams.LocalComportement.Niveau4;

			// The store is looked up by the config's site and store number. An empty result is an
			// error, and only the first item is returned.
			WebServiceCore.SQL.PagedResult<WebConnectMagasin> magasins = await WebConnectMagasin.LoadAsync(ctx, cfg.NoSite, cfg.NoMagasin.ToString()).ConfigureAwait(false);
			if (magasins.Items.Count == 0)
				throw new Exception("magasin non trouvé !");

			info.Magasin = magasins.Items[0];

			// Scans slots 1 to 60 and adds those whose use parameter is not -1, coded "m" plus the
			// slot, e.g. slot 7 gives "m7". A null type becomes an empty string.
			for (int i = 1; i <= 60; i++)
			{
				if (ctx.UserParams.GetInt32("ParamsModUsePropriete" + i) != -1)
				{
					info.Proprietes.Add(new InfoUtilisationPropriete()
					{
						Code = "m" + i,
						Type = ctx.UserParams.GetValue("ParamsModTypePropriete" + i)?.ToString() ?? "",
						Nom = ctx.UserParams.GetString("ParamsModNamePropriete" + i)
					});
				}
			}

			// Same scan over slots 1 to 40 of the criterion parameters, coded "c" plus the slot,
			// e.g. "c12".
			for (int i = 1; i <= 40; i++)
			{
				if (ctx.UserParams.GetInt32("ParamsCritUsePropriete" + i) != -1)
				{
					info.Proprietes.Add(new InfoUtilisationPropriete()
					{
						Code = "c" + i,
						Type = ctx.UserParams.GetValue("ParamsCritTypePropriete" + i)?.ToString() ?? "",
						Nom = ctx.UserParams.GetString("ParamsCritNamePropriete" + i)
					});
				}
			}

			return info;
		}



		[RestApi]
		[RestApiDoc("Obtient la configuration sur le WebCatalog si cet accès est paramétré pour l'utilisation d'un catalogue Web")]
		[return: RestApiDoc("Informations")]
		public async Task<InfoCatalogue?> GetWebCatalogApp(ContexteReplicateur ctx, WebServiceSession session)
		{
			// GetData, unlike GetCfg's mandatory read, lets a missing catalog config yield a null
			// result instead of building anything.
			WebCatalogConfig? cfg = session.GetData<WebCatalogConfig>("WebCatalog.Cfg");

			if (cfg == null)
				return null;

			InfoCatalogue info = new InfoCatalogue()
			{
				Infos = await GetStruture(ctx, session).ConfigureAwait(false),
				Nom = cfg.NomCatalogue
			};

			// A null or empty catalog name falls back to the licence name.
			if (info.Nom == null || info.Nom == "")
				info.Nom = ctx.IOLicence.Name;

			info.ImgRatio = cfg.ImgRatio;
			info.BigShow = cfg.BigShow;
			info.ThemeAccentColor = cfg.ThemeAccentColor;
			info.ThemePrimaryColor = cfg.ThemePrimaryColor;
			info.ThemeSecondaryColor = cfg.ThemeSecondaryColor;
			info.ModeGestion = cfg.ModeGestion;

			return info;
		}
	}
}

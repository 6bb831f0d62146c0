/*
 * Serves the client-facing REST endpoints for client accounts, loyalty cards, bons, diffusion
 * lists and prepaid cards. Each method first reads the WebConnectConfig stored in the session and
 * checks the permission flag it needs, answering 403 when that flag is off. Endpoints that take
 * client identifiers resolve them to an internal member number through GetNoMembre. For existing
 * clients, they then check that the client's store is in the allowed store list. The business
 * object is then loaded, changed or created. The result is returned by reloading it into its
 * WebConnect view.
 */
using EmbeddedHttpServer.Exceptions;
using LoadResources;
using static piu_Clients.MetierClient;
using RepDaemon.WebService2;
using RepGestionBase;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Net;
using TemplateObjet;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;
using System.Linq;
using WebServiceCore.Utils;
using RepCommon;
using piu_Clients;
using piu_GestionStock.Metier.Vente;
using static piu_GestionStock.Metier.Vente.MetierBon;
using Newtonsoft.Json;

namespace ApiPolaris.WebConnect
{
	[RestApiDoc("L'API Client permet d'interroger et de fournir le système d'information sur les données clients")]
	public class Clients: WebConnect, IRestAPI
	{
		[RestApi, RestApiDoc("Obtient les clients")]
		[return: RestApiDoc("Clients")]
		public PagedResult<WebConnectClient> GetClients(ContexteReplicateur ctx, WebServiceSession session, WebConnectFiltreClient filtreClient = null, PagerConfig pager = null)
		{
			// Every endpoint in this class starts from the config held in the session under
			// "WebConnect.Cfg"; its Export/Import/Modify flags decide what the caller may do.
			WebConnectConfig cfg = GetCfg(session);

			if (!cfg.ExportClients)
				throw new HttpErrorException(HttpStatusCode.Forbidden, "Votre autorisation ne vous permet pas d'exporter les données clients");

			// E-mails are exported when either the config grants it or the filter asks for it,
			// e.g. ExportClientsMail false with ExEmail true still gives true.
			bool exEmail = false;
			if (filtreClient != null && filtreClient.ExEmail.HasValue)
				exEmail = filtreClient.ExEmail.Value;

			return WebConnectClient.Load(ctx, cfg, filtreClient, Catalog.AssureDefaultPager(pager, nameof(MetierClient.DerniereModification)), cfg.ExportBons, cfg.ExportClientsMail || exEmail);
		}

		[RestApi, RestApiDoc("Obtient un client précis")]
		[return: RestApiDoc("Client")]
		public WebConnectClient GetClient(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Identifiants du client")]WebConnectClientId id)
		{
			WebConnectConfig cfg = GetCfg(session);

			if (!cfg.ExportClients)
				throw new HttpErrorException(HttpStatusCode.Forbidden, "Votre autorisation ne vous permet pas d'exporter les données clients", false);

			// Unresolved identifiers and a number that loads no client both end in the same 404.
			long? noMembre = id.GetNoMembre(ctx, cfg);
			if (noMembre != null)
			{
				WebConnectClient client = WebConnectClient.Load(ctx, cfg, noMembre.Value, cfg.ExportBons);
				if (client != null)
					return client;
			}
			throw new HttpErrorException(HttpStatusCode.NotFound);
		}

		[RestApi, RestApiDoc(@"Créer un nouveau client ou modifie un client existant s'il est déjà trouvé dans la base de données.

Les champs non précisés ou nuls ne provoquent aucune modification.")]
		[return: RestApiDoc("Client")]
		public WebConnectClient PostClient(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Client"), RestApiParam(Location = ParamLocation.Body)] WebConnectClientUpdateable client)
		{
			WebConnectConfig cfg = GetCfg(session);
			if (!cfg.ImportClients)
				throw new HttpErrorException(HttpStatusCode.Forbidden, "Votre autorisation ne vous permet pas d'importer les clients");

			// Rejects a body with no internal number, external references or e-mail before any
			// lookup.
			if (client.IsEmpty())
				throw new LException("Vous devez au moins renseigner le numéro interne, les références extérieures ou une adresse mail pour pousser un client");
			
			long? noMembre = client.GetNoMembre(ctx, cfg);
			// An explicit internal number that matches nothing is a 404. Unmatched external
			// references or e-mail instead leave noMembre null, which leads to creating a new
			// client.
			if (noMembre == null && client.No != null)
				throw new HttpErrorException(HttpStatusCode.NotFound); 

			MetierClient metierClient = null;

			if (noMembre != null)
			{
				// Creating needs only ImportClients, but updating an existing client also needs
				// ModifyClients.
				if (!cfg.ModifyClients)
					throw new HttpErrorException(HttpStatusCode.Forbidden, "Vous n'avez pas les autorisations pour modifier les clients existants !");

				metierClient = MetierClient.LoadFromClient(ctx, noMembre.Value);
				// A number that loads a record still in creation state is treated as not found.
				if (metierClient.IsCreation())
					throw new HttpErrorException(HttpStatusCode.NotFound);

				// A null or empty store list means no store restriction; otherwise the client's
				// family store must be in it.
				if (cfg.NoMagasinsClients != null && cfg.NoMagasinsClients.Count > 0 && !cfg.NoMagasinsClients.Contains(metierClient.GetFamilleClientNoMagasin()))
					throw new HttpErrorException(HttpStatusCode.Forbidden, "Le client n'est associé à aucun magasin autorisé");
			}

			// When e-mails are exported, every pushed client must carry a non-blank e-mail. This
			// applies to updates too, so whitespace-only is rejected.
			if (cfg.ExportClientsMail && (client.Mail == null || client.Mail.Trim() == ""))
				throw new HttpErrorException(HttpStatusCode.BadRequest, "Le client n'a pas e-mail");

			// metierClient is null here when no existing client was found, so this call covers
			// both creation and update.
			client.UpdateMetierClient(ctx, metierClient, cfg);
			// The number is resolved again after the update so a newly created client can be
			// found. If it still resolves to null, the value falls back to 0. Bons are not
			// included in this response.
			return WebConnectClient.Load(ctx, cfg, client.GetNoMembre(ctx, cfg) ?? default, false);
		}

		[RestApi]
		[RestApiDoc("Modifie le nombre de points")]
		[return: RestApiDoc("Client")]
		public WebConnectClient PutClientCarte(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Identifiants du client")]WebConnectClientId id, [RestApiDoc("Client"), RestApiParam(Location = ParamLocation.Body)] WebConnectCarteFideliteModification carteModification, [RestApiDoc("Code de la carte client à modifier. Si non précisée, la première carte valide dans le magasin de référence sera utilisée, à défaut, la première carte trouvée.")] string? codeCarte = null)
		{
			WebConnectConfig cfg = GetCfg(session);
			
			// Only ModifyClients is checked here; ExportClients is not required to read back the
			// account.
			if (!cfg.ModifyClients)
				throw new HttpErrorException(HttpStatusCode.Forbidden, "Vous n'avez pas les autorisations pour modifier les clients existants !");

			if (id.IsEmpty())
				throw new LException("Vous devez au moins renseigner le numéro interne, les références extérieures ou une adresse mail pour modifier la carte de fidélité d'un client");

			long? noMembre = id.GetNoMembre(ctx, cfg);
			// Same resolution rule as PostClient: an unmatched explicit number is a 404.
			if (noMembre == null && id.No != null)
				throw new HttpErrorException(HttpStatusCode.NotFound);

			MetierClient metierClient = null;

			if (noMembre != null)
			{
				metierClient = MetierClient.LoadFromClient(ctx, noMembre.Value);
				if (metierClient.IsCreation())
					throw new HttpErrorException(HttpStatusCode.NotFound);

				// Same store restriction as PostClient, empty or null list meaning unrestricted.
				if (cfg.NoMagasinsClients != null && cfg.NoMagasinsClients.Count > 0 && !cfg.NoMagasinsClients.Contains(metierClient.GetFamilleClientNoMagasin()))
					throw new HttpErrorException(HttpStatusCode.Forbidden, "Le client n'est associé à aucun magasin autorisé");
			}
			MetierCarteClient? carte = null;

			// A blank or whitespace-only code counts as no code and falls to the automatic card
			// choice.
			if (codeCarte != null && codeCarte.Trim() != "")
			{
				if (noMembre == null)
					throw new HttpErrorException(HttpStatusCode.NotFound);

				// Only the first card returned for this member and code is kept; if none is
				// returned, carte stays null and the 404 below follows.
				foreach (MetierCarteClient c in MetierCarteClient.LoadFromCarteClient(ctx, null, noMembre.Value, null, strCode:codeCarte))
				{
					carte = c;
					break;
				}
			}
			else
			{
				// Unmatched external references or e-mail leave no account to take a card from.
				if (noMembre == null)
					throw new HttpErrorException(HttpStatusCode.NotFound);

				// One timestamp is taken so every card is checked for validity at the same
				// instant.
				DateTime now = DateTime.Now;
				List<MetierCarteClient> cartes = MetierCarteClient.LoadFromCarteClient(ctx, null, noMembre.Value, null);
				
				if (cartes.Count > 0)
				{
					// Picks the first card valid in the config's store at now, else the first
					// card. For example, [A invalid, B valid] gives B, and [A invalid, B invalid]
					// gives A.
					foreach (MetierCarteClient c in cartes)
					{
						if (c.IsCarteValide(cfg.NoMagasin, now))
						{
							carte = c;
							break;
						}
					}

					if (carte == null)
						carte = cartes[0];
				}
			}

			// Reached when the member has no card at all, or no card matches the given code.
			if (carte == null)
				throw new HttpErrorException(HttpStatusCode.NotFound, "Aucune carte n'a été trouvée pour la modification", false);

			// The change is applied to the chosen card itself; the client record loaded above is
			// used only for the checks.
			carteModification.Update(ctx, carte);
			
			// Re-reads the account the card belongs to, as DeleteClient does, so a caller with only
			// the modify right gets the changed account rather than a 403 after the change.
			return WebConnectClient.Load(ctx, cfg, noMembre.Value, cfg.ExportBons);
		}

		[RestApi("", Summary = "Marque un compte client pour sa suppression.", Description = "La suppression réelle ne sera effectuée qu'une fois le compte ne sera plus du tout utilisé par le système, en attendant, il possédera l'état 'quarantaine' et sera vidé de toutes informations personnelles (nom, prénom, adresse mail, téléphone, ...)")]
		[return: RestApiDoc("Client")]
		public WebConnectClient DeleteClient(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Identifiants du compte client à marque pour suppression")] WebConnectClientId id)
		{
			WebConnectConfig cfg = GetCfg(session);

			if (!cfg.ModifyClients)
				throw new HttpErrorException(HttpStatusCode.Forbidden, "Vous n'avez pas les autorisations pour modifier les clients existants !");
			
			// DeleteClient does not check IsEmpty, so an identifier that resolves to nothing
			// simply ends in 404.
			long? clientNo = id.GetNoMembre(ctx, cfg);
			if (clientNo != null)
			{
				MetierClient client = MetierClient.LoadFromClient(ctx, clientNo.Value);
				
				// A null or zero member number on the loaded record means no real account exists,
				// giving 404.
				if (client.GetMembreNoMembre() != null && client.GetMembreNoMembre() != 0)
				{
					if (cfg.NoMagasinsClients != null && cfg.NoMagasinsClients.Count > 0 && !cfg.NoMagasinsClients.Contains(client.GetFamilleClientNoMagasin()))
						throw new HttpErrorException(HttpStatusCode.Forbidden, "Le client n'est associé à aucun magasin autorisé");

					// Deletion happens only after the store check passes. The account is then
					// reloaded so the response shows its state after deletion.
					client.Delete(ctx);
					return WebConnectClient.Load(ctx, cfg, clientNo.Value, cfg.ExportBons);
				}
			}
			throw new HttpErrorException(HttpStatusCode.NotFound);
		}

		#region Bons
		[RestApi]
		[RestApiDoc("Obtient une liste de bons")]
		[return: RestApiDoc("Bon")]
		public PagedResult<WebConnectBonClient> GetBons(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Date de la dernière modification des bons à rétribuer")] DateTime? derniereModifDate = default, PagerConfig pager = null)
		{
			WebConnectConfig cfg = GetCfg(session);

			// ExportBons gates reading bons; the 403 here carries no message.
			if (!cfg.ExportBons)
				throw new HttpErrorException(HttpStatusCode.Forbidden, null, false);

			return WebConnectBonClient.Load(ctx, cfg, null, null, derniereModifDate, false, false, pager);
		}

		[RestApi]
        [RestApiDoc("Obtient un bon en fonction de son code")]
        [return: RestApiDoc("Bon")]
		public WebConnectBonClient GetBon(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Code du bon à obtenir")] string codeBon)
		{
			WebConnectConfig cfg = GetCfg(session);

			if (!cfg.ExportBons)
				throw new HttpErrorException(HttpStatusCode.Forbidden, null, false);

			// A blank code is rejected with ArgumentException rather than an HttpErrorException.
			if (codeBon == null || codeBon.Trim() == "")
				throw new ArgumentException("vous devez préciser le code du bon à rétribuer");

			// Load returns null for an unknown code, which becomes a 404.
			WebConnectBonClient? bon = WebConnectBonClient.Load(ctx, cfg, codeBon);
			if (bon == null)
				throw new HttpErrorException(HttpStatusCode.NotFound);
			return bon;
		}

		[RestApi]
		[RestApiDoc("Crée un nouveau bon")]
		[return: RestApiDoc("Bon")]
		public WebConnectBonClient PostBon(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Bon à créer"), RestApiParam(Location = ParamLocation.Body)] WebConnectBonClientUpdateable bon)
		{
			WebConnectConfig cfg = GetCfg(session);

			// Creating bons needs ImportBons, independent of the client import and modify flags.
			if (!cfg.ImportBons)
				throw new HttpErrorException(HttpStatusCode.Forbidden, null, false);

			MetierBon metierBon = bon.CreateMetierBon(ctx, cfg);
			// The created bon is reloaded by its number, so the response reflects the stored
			// record.
			return WebConnectBonClient.Load(ctx, cfg, metierBon.GetBonNoBon().Value);
		}
		#endregion

		#region Sets
		[RestApi]
		[RestApiDoc("Obtient les listes de diffusion des clients")]
		[return: RestApiDoc("Client")]
		public List<piu_GestionStock.Metier.MetierCliDiffusion.WebConnecListDiffusionId> GetDiffusion(ContexteReplicateur ctx, WebServiceSession session)
		{
			WebConnectConfig cfg = GetCfg(session);

			// Diffusion lists are gated by ExportClients; the config is used only for that check.
			if (!cfg.ExportClients)
				throw new HttpErrorException(HttpStatusCode.Forbidden, null, false);

			return piu_GestionStock.Metier.MetierCliDiffusion.GetNoDiffusion(ctx);
		}
		#endregion

		#region CartePrepaye
		[RestApi]
		[RestApiDoc("Obtient une liste des cartes prépayées")]
		[return: RestApiDoc("Carte prépayée")]
		public PagedResult<piu_Ventes.MetierCPCarte.WebConnectCartePrePayeeClient> GetCartePrePayes(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Date de la dernière modification des cartes prépayées")] DateTime? derniereModifDate = default, PagerConfig pager = null)
		{
			WebConnectConfig cfg = GetCfg(session);

			// Prepaid cards share the ExportBons permission rather than having their own flag.
			if (!cfg.ExportBons)
				throw new HttpErrorException(HttpStatusCode.Forbidden, null, false);

			return piu_Ventes.MetierCPCarte.WebConnectCartePrePayeeClient.Load(ctx, cfg, null, null, derniereModifDate, false, false, pager);
		}

		[RestApi]
		[RestApiDoc("Obtient une carte prépayée en fonction de son code")]
		[return: RestApiDoc("Carte prépayée")]
		public piu_Ventes.MetierCPCarte.WebConnectCartePrePayeeClient GetCartePrePaye(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Code de la carte prépayée à obtenir")] string codeCarte)
		{
			WebConnectConfig cfg = GetCfg(session);

			if (!cfg.ExportBons)
				throw new HttpErrorException(HttpStatusCode.Forbidden, null, false);

			// As in GetBon, a blank code raises ArgumentException before any lookup.
			if (codeCarte == null || codeCarte.Trim() == "")
				throw new ArgumentException("vous devez préciser le code de la carte prépayée à rétribuer");

			piu_Ventes.MetierCPCarte.WebConnectCartePrePayeeClient? carte = piu_Ventes.MetierCPCarte.WebConnectCartePrePayeeClient.Load(ctx, cfg, codeCarte);
			if (carte == null)
				throw new HttpErrorException(HttpStatusCode.NotFound);

			return carte;
		}
		#endregion
	}
}

/*
 * Exposes the sales and reservation endpoints of the web connector. Each method first loads the
 * session configuration and answers 403 when the matching switch is off: ImportVentes for creating
 * or cancelling sales, ExportClients or ExportVentes for listing sales, ExportReservations for
 * listing reservations, and ImportReservations for creating, prepaying or cancelling them. The
 * real work is done by the sale and customer-order business objects. These methods check the
 * input, call those objects in order and map the outcome back to API models, reloading a
 * reservation after each change.
 */
using System;
using System.ComponentModel;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using ApiPolaris.Files;
using ApiPolaris.WebConnect.Models;
using WebServiceCore.RestApi;
using RepGestionBase;
using RepDaemon.WebService2;
using RepCommon;
using EmbeddedHttpServer.Core;
using WebServiceCore.SQL;
using WebServiceCore;
using RepGestionBase.Replication;
using piu_Ventes;
using ApiCatalog.Model;
using NetworkLayer;
using TemplateObjet;
using static piu_Clients.MetierClient;
using RepGestionSQL;
using TemplateObjet.SectionDirectory;
using Port;
using RepGestionSQL.GenerateurRequetes;
using EmbeddedHttpServer;
using RepGestionSQL.Operators;
using RepCommon.Attributs;
using RepClient.Files;
using RepCommon.GeneratorRequete;
using TemplateObjet.Lang;
using GestionStockVariations;
using piu_Ventes.CdeClient.WebConnect;
using piu_Ventes.CdeClient;
using WebServiceCore.SQL.ReportingSQL;
using static piu_Clients.MetierClient.OrderFilters;
using PlugInInterfaces.Commun.WebRequests;
using piu_GestionStock;
using RepGestionSQL.Updatable;
using TemplateObjet.UI.DragDrop;
using System.Data.Common;
using RepGestionSQL.Core;
using CustomReports;
using VReport.PDF;
using RepGestionBase.Addons;

namespace ApiPolaris.WebConnect
{
    [RestApiDoc("L'API Ventes permet d'enregistrer des ventes et la sortie de stock associée sur le système")]
    public class Ventes : WebConnect, IRestAPI
    {
        [RestApi]
        [RestApiDoc("Crée une nouvelle vente sur le système")]
        [return: RestApiDoc("Vente")]
        public MetierDebit.WebConnectVente PostVente(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Vente à créer")]
            [RestApiParam(Location = ParamLocation.Body)]
            MetierDebit.WebConnectVenteUpdateable vente,
            [RestApiDoc("Demander à Polaris de calcul les prix, remise, la fidélité...")]
            bool brouillon = false
            )
        {
            WebConnectConfig cfg = GetCfg(session);

            if (cfg.ImportVentes == false)
                throw new HttpErrorException(HttpStatusCode.Forbidden);

            // The flag passed is true for a normal call and false when brouillon is set.
            MetierDebit mdeb = vente.CreateMetierDebit(ctx, cfg, !brouillon);

            // Serialising the request model to JSON and reading it back as WebConnectVente copies
            // its matching fields into the response type, leaving the ticket fields to be filled
            // below.
            var withnodebit = SerializableJSON<MetierDebit.WebConnectVente>.LoadFromJSON(SerializableJSON<MetierDebit.WebConnectVenteUpdateable>.ToJSON(vente));
            var no_debit = mdeb.GetLigVteNoLigVte();

            // A sale that received no line number gets null ticket fields instead of an error.
            // When it has one, the debit number is read with .Value and must exist too. Both
            // numbers are formatted with PCode.
            if (no_debit != null)
            {
                withnodebit.NoTicket = no_debit;
                withnodebit.CodeTicket = ProcedureFormatage.PCode(withnodebit.NoTicket.Value);
                withnodebit.CodeDebit = ProcedureFormatage.PCode(mdeb.GetLigVteNDebit().Value);
            } else
            {
                withnodebit.NoTicket = null;
                withnodebit.CodeTicket = null;
                withnodebit.CodeDebit = null;
            }

            return withnodebit;
        }

        [RestApi]
        [RestApiDoc("Annule une vente précédemment créée sur le système. Vous ne pouvez effacer qu'une vente que vous avez créé avec vos références extérieures.")]
        [return: RestApiDoc("Vente annulée")]
        public RestApiResult<MetierDebit.WebConnectVenteId> DeleteVente(ContexteReplicateur ctx, WebServiceSession session,
                [RestApiDoc("Vente à annuler")]
                [RestApiParam(Location = ParamLocation.Body)]
                DemandeAnnulationDebit annulation
            )
        {
            WebConnectConfig cfg = GetCfg(session);

            if (cfg.ImportVentes == false)
                throw new HttpErrorException(HttpStatusCode.Forbidden);

            // Null, empty and whitespace-only references are all rejected with 400 before any
            // lookup.
            if (annulation == null || annulation.RefExt == null || annulation.RefExt.Trim() == "")
            {
                return new RestApiResult(HttpStatusCode.BadRequest, "Vous n'avez pas spécifié la référence externe de la vente à annuler");
            }

            var fetch_debit = new MetierDebit.WebConnectVenteId { RefExt = annulation.RefExt };
            // The session prefix is passed along with the reference, and a null result becomes
            // 404.
            var mdeb = fetch_debit.GetMetierDebit(ctx, cfg.Prefix);
            if (mdeb == null)
            {
                return new RestApiResult(HttpStatusCode.NotFound, "La vente à annuler n'a pas été trouvée");
            }

            // Annulation produces the cancelling sale, which is only persisted by Sauvegarde
            // below, so the tag must be set before that call. With prefix "WEB" and
            // RefExtAnnulation "R42" the tag becomes "WEB-R42". Without a cancellation reference,
            // the tag is left as Annulation set it.
            var annules = mdeb.Annulation(ctx, annulation.RefExt);
            if (annulation.RefExtAnnulation != null && annulation.RefExtAnnulation.Trim() != "")
                annules.SetLigVteTag(cfg.Prefix + "-" + annulation.RefExtAnnulation);

            annules.Sauvegarde(ctx);

            // Reports the cancelling sale's own ticket, not the cancelled one, and both .Value
            // reads expect the save to have given it numbers. The method returns either a
            // RestApiResult or a plain id, relying on conversions of both to RestApiResult<T>.
            return new MetierDebit.WebConnectVenteId { CodeTicket = ProcedureFormatage.PCode(annules.GetLigVteNDebit().Value), NoTicket = annules.GetLigVteNoLigVte().Value, RefExt = annules.GetLigVteTag() };
        }

        [RestApi]
        [RestApiDoc("Liste les ventes\nLes données ne doivent pas être stockées sur le serveur web pour des raisons de RGPD")]
        [return: RestApiDoc("Ventes")]
        public PagedResult<WebConnextTicket> GetVentes(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les ventes correspondantes au filtrage")]
            WebConnectFiltreClientVente filtreClient = null,
            [RestApiDoc("Si précisé, ne renvoi que le relevé de ventes qui ont changé depuis la date précisée")]
            DateTime? depuisDerniereModification = null,
            PagerConfig pager = null
            )
        {
            WebConnectConfig cfg = GetCfg(session);

            // Listing is allowed when either export switch is on; only both being off gives 403.
            if (cfg.ExportClients == false && cfg.ExportVentes == false)
                throw new HttpErrorException(HttpStatusCode.Forbidden);

            return WebConnextTicket.Load(ctx, cfg, filtreClient, depuisDerniereModification, pager);
        }

        [RestApi]
        [RestApiDoc("Obtenir les réservations du système")]
        [return: RestApiDoc("Réservation")]
        public PagedResult<WebConnectReservation> GetReservations(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Si précisé, ne renvoi que les réservations correspondantes au filtrage")]
            WebConnectFiltreReservation filtreReservations = null,
            PagerConfig pager = null
            )
        {
            WebConnectConfig cfg = GetCfg(session);

            if (cfg.ExportReservations == false)
                throw new HttpErrorException(HttpStatusCode.Forbidden);

            // Filtering and paging are left to the customer-order object, which receives the
            // configuration so it can apply the session's settings.
            return MetierCdeClient.WebConnectLoad(ctx, cfg, filtreReservations, pager);
        }

        [RestApi]
        [RestApiDoc("Crée une nouvelle réservation")]
        [return: RestApiDoc("Réservation")]
        public WebConnectReservation PostReservation(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Description de la réservation à créer")]
            [RestApiParam(Location = ParamLocation.Body)]
            WebConnectReservationCreation reservation
            )
        {
            WebConnectConfig cfg = GetCfg(session);

            if (cfg.ImportReservations == false)
                throw new HttpErrorException(HttpStatusCode.Forbidden);

            // A missing body is rejected before any business call is made.
            if (reservation == null)
                throw new ArgumentException("Vous n'avez pas spécifié de description de votre réservation", nameof(reservation));

            // Creation returns the order object, which is then reloaded so the response reflects
            // what was stored.
            return MetierCdeClient.WebConnectCreerReservation(ctx, cfg, reservation).WebConnectLoad(ctx, cfg);
        }

        [RestApi]
        [RestApiDoc("Prépaye une réservation")]
        [return: RestApiDoc("Réservation")]
        public WebConnectReservation PostReservationPrepaiement(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Code de la réservation à prépayer")]
            string codeReservation,
            [RestApiDoc("Paiements")]
            [RestApiParam(Location = ParamLocation.Body)]
            WebConnectReservationPaiements paiements
            )
        {
            WebConnectConfig cfg = GetCfg(session);

            if (cfg.ImportReservations == false)
                throw new HttpErrorException(HttpStatusCode.Forbidden);

            if (codeReservation == null || codeReservation.Trim() == "")
                throw new ArgumentException("Vous n'avez pas spécifié le code de la réservation à annuler", nameof(codeReservation));

            if (paiements == null)
                throw new ArgumentException("Vous n'avez pas spécifié le détail des paiements pour la réservation", nameof(paiements));

            // Fetch, prepay and reload run in this order on the same object, so the response shows
            // the payments just added.
            var cde = MetierCdeClient.WebConnectFetchMetierCdeCliParCode(ctx, cfg, codeReservation);
            cde.WebConnectPrepayerReservation(ctx, cfg, paiements);
            return cde.WebConnectLoad(ctx, cfg);
        }

        [RestApi]
        [RestApiDoc("Annule une réservation")]
        [return: RestApiDoc("Réservation annulée")]
        public WebConnectReservation DeleteReservation(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Code de la réservation à annuler")]
            string codeReservation
            )
        {
            WebConnectConfig cfg = GetCfg(session);

            if (cfg.ImportReservations == false)
                throw new HttpErrorException(HttpStatusCode.Forbidden);

            // Same fetch-change-reload sequence as the prepayment, with cancellation as the
            // change, so the response shows the order in its cancelled state.
            var cde = MetierCdeClient.WebConnectFetchMetierCdeCliParCode(ctx, cfg, codeReservation);
            cde.WebConnectAnnuler(ctx, cfg);
            return cde.WebConnectLoad(ctx, cfg);
        }
    }
}

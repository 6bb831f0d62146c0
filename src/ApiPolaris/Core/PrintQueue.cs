/*
 * Exposes the daemon's shared PrintQueueManager over REST so that stations aiming at one printer
 * print one at a time. A client takes a ticket with PostTicket and polls GetTicket while it waits.
 * It renews the lease with PostRenew while printing, then calls PostRelease on success or failure.
 * GetAll lists the live tickets. Every call resolves the same manager through GetFile and passes
 * the session ID along with the ticket number.
 */
using System;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using RepDaemon;
using RepDaemon.Impression;
using RepDaemon.WebService2;
using RepGestionBase;
using WebServiceCore.RestApi;

namespace ApiPolaris.Core
{
    /// <summary>
    /// API de gestion de la file d'impression partagée (RepDaemon.Impression.PrintQueueManager).
    /// Elle sérialise les impressions d'étiquettes entre postes visant une même imprimante.
    /// </summary>
    [RestApiDoc("Les API Core/PrintQueue sérialisent les impressions d'étiquettes entre les postes visant la même imprimante.")]
    public class PrintQueue : IRestAPI
    {
        /// <summary>
        /// Demande un ticket d'impression pour l'imprimante visée.
        /// </summary>
        [RestApi(AllowedConcurrentRequestsByToken = 4)]
        [RestApiDoc("Prend un ticket dans la file de l'imprimante visée. Le ticket est accordé tout de suite si l'imprimante est libre, sinon il attend son tour.")]
        [return: RestApiDoc("Ticket d'impression")]
        public RestApiResult<PrintTicketInfo> PostTicket(ContexteReplicateur ctx, WebServiceSessionProfil session,
            [RestApiDoc("Imprimante visée et informations d'affichage")] [RestApiParam(Location = ParamLocation.Body)] ApiPolaris.Core.Models.PrintTicketDemande demande)
        {
            // A missing body or an empty printer key is rejected with 400 before the queue is
            // touched.
            if (demande == null || string.IsNullOrEmpty(demande.Cle))
            {
                return new RestApiResult(HttpStatusCode.BadRequest, "La clé d'imprimante est obligatoire");
            }

            // The holder recorded for the ticket is the one requested, or the session name when
            // the request gives none.
            string porteur = !string.IsNullOrEmpty(demande.Porteur) ? demande.Porteur : session.SessionName;
            try
            {
                // Enqueue receives the printer key, its label, the session ID, the holder, a title
                // and the requested lease in milliseconds.
                return GetFile(ctx).Enqueue(demande.Cle, demande.CleLibelle, session.ID, porteur, demande.Titre, demande.TtlMs);
            }
            catch (InvalidOperationException ex)
            {
                // Ticket refusé par la file (409).
                return new RestApiResult(HttpStatusCode.Conflict, ex.Message);
            }
        }

        /// <summary>
        /// Sonde un ticket et signale que le poste est toujours vivant.
        /// </summary>
        [RestApi(AllowedConcurrentRequestsByToken = 4)]
        [RestApiDoc("Obtient l'état d'un ticket et signale que le poste est toujours vivant. C'est l'appel à répéter pendant l'attente. " +
            "Un ticket rendu à l'état Inconnu a été perdu : l'impression ne doit pas démarrer.")]
        [return: RestApiDoc("Ticket d'impression")]
        public PrintTicketInfo GetTicket(ContexteReplicateur ctx, WebServiceSessionProfil session,
            [RestApiDoc("Numéro du ticket")] long noTicket)
        {
            // The ticket state is returned without a RestApiResult wrapper, so this method itself
            // sets no error status. A lost ticket comes back as the Unknown state.
            return GetFile(ctx).Poll(noTicket, session.ID);
        }

        /// <summary>
        /// Renouvelle le bail d'un ticket pendant l'impression.
        /// </summary>
        [RestApi(AllowedConcurrentRequestsByToken = 4)]
        [RestApiDoc("Prolonge le bail pendant l'impression. À appeler régulièrement tant que le poste imprime. " +
            "Un retour à l'état Inconnu signifie que le bail est perdu : le poste doit interrompre son impression.")]
        [return: RestApiDoc("Ticket d'impression")]
        public PrintTicketInfo PostRenew(ContexteReplicateur ctx, WebServiceSessionProfil session,
            [RestApiDoc("Numéro du ticket")] long noTicket, [RestApiDoc("Nouvelle durée de bail en millisecondes, ou 0 pour conserver celle de la demande")] int ttlMs = 0)
        {
            // A ttlMs of 0 keeps the lease duration given at Enqueue, and a positive value is
            // passed on as the new duration.
            return GetFile(ctx).Renew(noTicket, session.ID, ttlMs);
        }

        /// <summary>
        /// Libère un ticket après impression réussie ou en échec.
        /// </summary>
        [RestApi]
        [RestApiDoc("Termine un ticket, en succès comme en échec, et libère l'imprimante pour le travail suivant.")]
        [return: RestApiDoc("Vrai si un ticket a effectivement été retiré")]
        public bool PostRelease(ContexteReplicateur ctx, WebServiceSessionProfil session,
            [RestApiDoc("Numéro du ticket")] long noTicket)
        {
            // Returns false when no ticket was removed for this number and session.
            return GetFile(ctx).Release(noTicket, session.ID);
        }

        /// <summary>
        /// Snapshot des tickets vivants.
        /// </summary>
        [RestApi]
        [RestApiDoc("Obtient les travaux en cours et en attente, dans leur ordre de passage.")]
        [return: RestApiDoc("Travaux d'impression vivants")]
        public System.Collections.Generic.List<PrintTicketInfo> GetAll(ContexteReplicateur ctx, WebServiceSessionProfil session,
            [RestApiDoc("Clé d'imprimante à filtrer, ou vide pour toutes les imprimantes")] string cle = null)
        {
            // An empty key becomes null, which the manager receives as "no printer filter". The
            // snapshot is copied into a new list for the response.
            return new System.Collections.Generic.List<PrintTicketInfo>(GetFile(ctx).Snapshot(string.IsNullOrEmpty(cle) ? null : cle));
        }

        /// <summary>
        /// All endpoints share the one manager held by the RepDaemon instance. When the context's
        /// daemon is of another type, the request fails with 503.
        /// </summary>
        private static PrintQueueManager GetFile(ContexteReplicateur ctx)
        {
            var daemon = ctx.Daemon as RepDaemon.RepDaemon;
            if (daemon == null)
            {
                throw new HttpErrorException(HttpStatusCode.ServiceUnavailable, null, false);
            }
            return daemon.PrintQueue;
        }
    }
}

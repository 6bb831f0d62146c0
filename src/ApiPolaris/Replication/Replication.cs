/*
 * Exposes replication endpoints to an embedded HTTP server through RestApi attributes, with each
 * handler receiving its session and replication context as parameters. GetOperation reads a row
 * from the operations table and turns it into a RepJob, answering 404 when nothing matches.
 * GetTest pushes a batch of identical update instructions to the replicator. Most handlers first
 * call GetCfg, which builds a new default ReplicationCfg on every call, so requests share no
 * configuration.
 */
using EmbeddedHttpServer;
using EmbeddedHttpServer.Exceptions;
using EmbeddedHttpServer.Core;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using RepDaemon.WebService2;
using WebServiceCore.RestApi;
using System;
using System.Collections.Generic;
using System.IO;
using ApiPolaris.Core.Models;
using System.Data.SqlClient;

namespace ApiPolaris.Replication
{
    [RestApiDoc("API de réplication de données")]
    public class Replication : IRestAPI
    {

        /// <summary>
        /// Returns a new instance with field defaults each time, so a caller can change it without
        /// affecting other requests.
        /// </summary>
        private ReplicationCfg GetCfg(WebServiceSession session)
        {
            return new ReplicationCfg();
        }

        [RestApi]
        [RestApiDoc("Test de rappatriement de réplication")]
        public void GetTest(ContexteReplicateur ctx, [RestApiDoc("Priorité souhaitée")] RepPriorities priority)
        {
            // Envoi d'instructions de test
            InstructionUpdate update = new InstructionUpdate("profil", new[] { new Field("utilisateur", "admin") }, "16384");
            // The same update object is sent 1000 times, each with the caller's priority and the
            // Variabilise job type, so one call queues 1000 instructions.
            for (int i = 0; i < 1000; i++)
            {
                ctx.SendToReplicateur(update, priority, JobTypes.Variabilise, null, false);
            }
        }

        [RestApi]
        [RestApiDoc("Obtient une opération spécifique")]
        public RepJob GetOperation(WebServiceSession session, ContexteReplicateur ctx, [RestApiDoc("Numéro d'opération")] long noOperation)
        {
            var cfg = GetCfg(session);

            // Stays null unless the reader callback runs; if the callback runs more than once,
            // each run overwrites result, so the last row read is returned.
            RepJob result = null;

            ctx.SQLReader($"SELECT * FROM operations WHERE op_id = {noOperation}", (row) =>
            {
                result = new RepJob(row.DataReader);
            });

            // A null result means no row was read, and this is reported as 404 Not Found rather
            // than as an empty response.
            if (result != null) return result;
            throw new HttpErrorException(System.Net.HttpStatusCode.NotFound, "Opération non trouvée", false);
        }

        [RestApi(ContentType = "application/octet-stream; type=rensaren-rep-stream")]
        [RestApiDoc("Obtient un flux d'opérations de ce service")]
        public void GetOperationsStream(WebServiceSession session, HttpResponse response, ContexteReplicateur ctx, [RestApiDoc("Dernier numéro d'opération obtenu")] long noOperation, [RestApiDoc("Priorité souhaitée")] RepPriorities priority)
        {
            var cfg = GetCfg(session);

            // Only a context where IsTLR is true may serve the stream; any other context is
            // refused with 403 Forbidden before any further work.
            if (!ctx.IsTLR)
                throw new HttpErrorException(System.Net.HttpStatusCode.Forbidden, "Cette opération n'est disponible que sur le service de réplication principal", false);

            throw new NotSupportedException();
        }

        [RestApi]
        [RestApiDoc("Envoi un flux d'opérations et de pièces jointes à ce service")]
        public void PostOperationsStream(WebServiceSession session, ContexteReplicateur ctx, [RestApiParam(Location = ParamLocation.Content)] Stream dataStream)
        {
            var cfg = GetCfg(session);

            throw new NotSupportedException();
        }

        [RestApi]
        [RestApiDoc("Envoi une opération à ce service")]
        public void PostOperation(WebServiceSession session, ContexteReplicateur ctx, [RestApiDoc("Opération")][RestApiParam(Location = ParamLocation.Content)] RepJob repJob)
        {
            var cfg = GetCfg(session);

            throw new NotSupportedException();
        }

        [RestApi]
        [RestApiDoc("Envoi une pièce jointe à ce service")]
        public void PostAttachment(WebServiceSession session, ContexteReplicateur ctx, [RestApiDoc("Identificateur de la PJ")] long attachmentId, [RestApiDoc("Données lues")][RestApiParam(Location = ParamLocation.Content)] Stream data)
        {
            var cfg = GetCfg(session);

            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Settings built by GetCfg: every instance starts with JobTypes 0, NUR 882 and an empty
    /// NoMagasins list.
    /// </summary>
    public class ReplicationCfg
    {
        public JobTypes JobTypes = 0;
        public int NUR = 882;
        public List<long> NoMagasins = new List<long>();
    }
}

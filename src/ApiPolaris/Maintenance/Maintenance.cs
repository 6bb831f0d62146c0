/*
 * Runs a maintenance job that queues one article duplication per critmod row, after a remote check
 * of a maintenance code. Progress lives in a static nullable decimal shared by all instances: null
 * when idle, otherwise the fraction done, which GetPoucentageTraitemement reads.
 * PutGenerateurArticle claims that field under a lock, asks ConnexionMaintenance to validate the
 * pin against the licence server, and queues the jobs while updating the fraction. It clears the
 * field in a finally block so a failed run does not block later ones.
 */
using EmbeddedHttpServer.Exceptions;
using piu_GestionStock;
using RepCommon;
using RepCommon.Constantes;
using RepDaemon;
using RepGestionBase;
using RepGestionBase.Replication;
using System;
using System.Net;
using System.Text;
using TemplateObjet;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;

namespace ApiPolaris.Maintenance
{
    [RestApiDocAttribute("Procédures de maintenance de Polaris")]
    public class Maintenance : IRestAPI {
    
        /// <summary>
        /// Null means no run is in progress. During a run it holds items done divided by the total;
        /// for example 50 of 200 gives 0.25.
        /// </summary>
        private static decimal? PoucentageTraitemement = null;
        private static readonly object oMutex = new object();

        /// <summary>
        /// Returns the number from the server's signed reply when access is granted, and -1 when
        /// remote maintenance is disabled, when the reply is too long or does not match, or when
        /// parsing throws. Exceptions from the HTTP call itself are not caught here.
        /// </summary>
        private int ConnexionMaintenance(EmbeddedHttpServer.Core.HttpRequest request, ContexteReplicateur ctx, string Code) {
            RepDaemon.RepDaemon daemon = (RepDaemon.RepDaemon)ctx.Daemon;

            if (!daemon.CurrentGlobalParams.GetBool("ParamsRemoteMaintenance")) return -1;

            System.Net.WebClient client = new System.Net.WebClient();
            client.Encoding = Encoding.UTF8;
            if (daemon.Config.Proxy != null)
                client.Proxy = daemon.Config.Proxy.CreateProxyFromURL();

            // Setting the cache policy may throw; the exception is ignored and the request
            // proceeds.
            try {
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            }
            catch { };
            string remoteuser = "admin";
            // A new value on each call. The reply must echo it on its fourth line, which ties the
            // answer to this request.
            string apicheck = Guid.NewGuid().ToString();

            StringBuilder sb = new StringBuilder();
            sb.Append(@"https://licence-server.example/licence-validation/");
            sb.Append(@"?action=maintenance-access-start");
            sb.Append(@"&licence_id=" + Uri.EscapeUriString(daemon.Licence.LicenceID));
            sb.Append(@"&passphrase=" + Uri.EscapeUriString(daemon.Licence.Passphrase));
            sb.Append(@"&check=" + apicheck);
            sb.Append(@"&nur=" + daemon.Environment.NUR);
            sb.Append(@"&ip_user=" + Uri.EscapeUriString(request.RemoteEndpoint.Address.ToString()));
            // EscapeDataString percent-encodes reserved characters such as & and =, so the code's
            // characters cannot add or end query parameters.
            sb.Append(@"&password=" + Uri.EscapeDataString(Code));
            sb.Append(@"&slot_id=" + "0");

            string reply = client.DownloadString(sb.ToString());

            // Replies longer than 10000 characters are rejected before any parsing.
            if (reply.Length > 10000) return -1;
            if (reply.StartsWith("OK")) {
                try {
                    // Carriage returns are removed before splitting on newlines, so CRLF and LF
                    // replies parse alike.
                    string[] data = reply.Replace("\r", "").Split('\n');
                    if (data.Length >= 6 && data[0] == "OK" && data[2].ToLower() == daemon.Licence.LicenceID.ToLower() && data[3] == apicheck) {
                        int nur = Convert.ToInt32(data[4]);
                        // The signature on line six is checked with SHA512 over the ASCII
                        // concatenation of lines one to five, with no separators. The licence ID
                        // on line three is compared case-insensitively.
                        if (IOLicence.IOLicence.ZALVARENPublicKey.VerifyData(Encoding.ASCII.GetBytes(data[0] + data[1] + data[2] + data[3] + data[4]),
                                  System.Security.Cryptography.SHA512.Create(), Convert.FromBase64String(data[5]))) {
                            
                            // The seventh line carries the token passed to AccesMaintenance as a
                            // local token for the fixed remote user.
                            string token = data[6];
                            daemon.AccesMaintenance(ctx.ProgressTraitment, ctx.SqlConnection, remoteuser, IOLicence.TokenKind.Local, token);
                            return nur;
                        }
                    }
                }
                catch { }
            }
            return -1;
        }

        [RestApiAttribute]
        [RestApiDocAttribute("Donne le pour centage du traitement en cours")]
        [return: RestApiDocAttribute("Pourcentage")]
        public decimal GetPoucentageTraitemement(EmbeddedHttpServer.Core.HttpRequest request, ContexteReplicateur ctx) {
            // An idle state reads as 0, the same value a run reports just after it starts.
            if (PoucentageTraitemement == null)
                return 0;
            return (decimal)PoucentageTraitemement;
        }

        [RestApiAttribute]
        [RestApiDocAttribute("Force la génération des articles et de leurs codes barres")]
        [return: RestApiDocAttribute("-1 pour traitement déjà en cours")]
        public int PutGenerateurArticle(EmbeddedHttpServer.Core.HttpRequest request, ContexteReplicateur ctx,
             [RestApiDocAttribute("Code de maintenance")] string pinCode) {

            // Returns -1 while another run is active. The check and the set are one locked step, so
            // of two calls arriving together only one passes.
            lock (oMutex) {
                if (PoucentageTraitemement != null)
                    return -1;
                PoucentageTraitemement = 0;
            }
            try {
                using (ProgressTraitment.DoLogToken token = ctx.Doing("Génération articles")) {
                    using (ctx.UseLog("Maintenance", true)) {
                        // Exceptions from the connection check or from queuing are logged as
                        // warnings and not rethrown.
                        try {
                            // Any non-negative result grants access. On failure only a warning is
                            // logged, and the method still returns 0.
                            if (ConnexionMaintenance(request, ctx, pinCode) >= 0) {
                                string sql = "SELECT no_critmod FROM critmod";
                                var listArticles = ctx.SqlList<string>(sql);
                                ctx.ProgressTraitment.Stats.ChangeToStep(0, listArticles.Count);

                                foreach (string r in listArticles) {
                                    ctx.SendToReplicateur(new DupliqueArticle(r), RepPriorities.Urgent, JobTypes.Batch);
                                    ctx.ProgressTraitment.Stats.CurrentNbMade++;
                                    // Count is at least one whenever the loop body runs, so the
                                    // divisor is never zero; for example, after 3 of 12 articles
                                    // the fraction is 0.25.
                                    PoucentageTraitemement = (decimal)ctx.ProgressTraitment.Stats.CurrentNbMade / listArticles.Count;
                                    token.SetProgress("Traitement {0:p}", PoucentageTraitemement);
                                }
                            }
                            else ctx.Logs.Warning("Erreur de connexion maintenance");
                        }
                        catch (Exception e) { ctx.Logs.Warning(e); }
                    }
                }
            } finally {
                // Runs on every exit from the try, so an exception or a failed check still frees
                // the slot for the next call.
                PoucentageTraitemement = null;
            }
            // 0 means the call ran, not that access was granted or that any article was queued.
            return 0;
        }
    }
}

/*
 * REST endpoints for the access terminal that act on the RepDaemon instance received as a
 * parameter. One records a licence-check request in the daemon log. The other feeds the metrics
 * pushed in the request body into the application's metrics collector.
 */
using EmbeddedHttpServer.Exceptions;
using EmbeddedHttpServer.Utils;
using IOLicence;
using ManagedReports;
using ManagedReports.Configuration;
using Newtonsoft.Json;
using piu_Systeme;
using piu_Systeme.Core;
using piu_Systeme.IMail;
using RepClient.Core.TableType.UserDefined;
using RepCommon.Constantes;
using RepDaemon;
using RepDaemon.Impression;
using RepDaemon.WebService;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.ServerPush;
using RepMetier;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using TemplateObjet.GestionFichier.API;
using WebServiceCore.RestApi;
using Service = RepDaemon.WebService2.Service;
using WebPush;
using IOLicence.API.Administration.Sites;

namespace ApiPolaris.Core
{
    /// <summary>
    /// Les API Terminal sont réservées au terminal d'accès.
    /// </summary>
    [RestApiDoc("Les API Terminal sont réservées au terminal d'accès.")]
    public class Terminal : IRestAPI
    {
        /// <summary>
        /// Ordonne au service de faire un contrôle de licence
        /// </summary>
        [RestApi]
        [RestApiDoc("Ordonne au service de faire un contrôle de licence")]
        public void PostControleLicence(RepDaemon.RepDaemon daemon)
        {
            // The request is recorded as an info entry in the daemon log.
            daemon.Logs.Info($"Le DCC a demandé un contrôle de licence...");
        }

        /// <summary>
        /// Pousse un relevé de métriques.
        /// </summary>
        /// <param name="metrics">Liste des métriques</param>
        [RestApi]
        [RestApiDoc("Pousse un relevé de métriques")]
        public void PostMetrics(RepDaemon.RepDaemon daemon, [RestApiParam(Location = ParamLocation.Body)] List<MetricData> metrics, string idempotentReference = null)
        {
            // Each metric from the body is collected under its code with its value, in list order.
            foreach (var metric in metrics)
            {
                MetricsManager.App.Collect(metric.Code, metric.Value, true);
            }
        }
    }
}

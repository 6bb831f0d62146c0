/*
 * Exposes REST endpoints that pair an application or API client with this server and then serve
 * the paired client. Pairing takes two steps. First, PutBinding issues a new PIN for an existing
 * access and can pass it through the replicator to InstructionMsgBinding, which mails it. Then
 * GetBinding trades that PIN for the access GUID, shared key and secret, plus the server URL to
 * use. GetSharedKeyProof lets a paired client check, with that shared key, that the certificate it
 * sees belongs to this server. The other endpoints read or update the calling session's access:
 * push subscription, applications, pending notifications and identity.
 */
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using EmbeddedHttpServer.Utils;
using IOLicence;
using ManagedReports;
using ManagedReports.Configuration;
using Newtonsoft.Json;
using piu_GestionStock.Fabrication.Ordonnancement;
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
using RepGestionBase.Replication;
using RepGestionBase.ServerPush;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet.GestionFichier.API;
using WebServiceCore.RestApi;
using Service = RepDaemon.WebService2.Service;
using Job = ManagedReports.Configuration.Job;
using WebPush;

namespace ApiPolaris.Core
{
    /// <summary>
    /// Les API App permettent de manipuler les associations d'applications et ce système.
    /// </summary>
    [RestApiDoc("Les API App permettent de manipuler les associations d'applications et ce système.")]
    public class App : IRestAPI
    {
        /// <summary>
        /// Demande de réassociation d'une application
        /// </summary>
        /// <param name="request"></param>
        /// <param name="ctx"></param>
        /// <param name="guid">Identifiant de l'application</param>
        /// <param name="sendto">Profil ou email auquel envoyer le code</param>
        /// <returns>Paramètres nécessaires à l'association en échange d'un code pin.</returns>
        [RestApi(Intent = RestApiIntent.PUT)]
        [RestApiDoc("Demande de réassociation d'une application")]
        [RestApiRight(CSTRights.APPLI_ASSOCIATION)]
        [return: RestApiDoc("Données de réassociation")]
        public piu_Systeme.Core.MetierAppAccess.AppBindResponse PutBinding(
            HttpRequest request,
            ContexteReplicateur ctx,
            [RestApiDoc("Identifiant de l'application")] [RestApiParam(Location = ParamLocation.Body)] string guid,
            [RestApiDoc("Envoi du code au profil ou à l'email suivant")] string sendto = null)
        {
            // Récupère l'application
            var app = piu_Systeme.Core.MetierAppAccess.LoadFromGuid(ctx, guid);
            // A GUID that matches no access stops here with a generic exception, before any PIN is
            // generated.
            if (app == null)
            {
                throw new Exception("Application non trouvée");
            }

            // Obtient l'url de l'application
            string url = app.GetAppUrl(ctx);

            // Nouveau code
            string pinCode = app.NewAssociation(ctx);

            // Envoi ?
            if (sendto != "" && sendto != null)
            {   
                // The sender passed on to the mail step is the caller's user name, or "admin" when
                // the context has a null or empty one.
                string username = ctx.UserParams.Username;
                if (username == null || username == "")
                {
                    username = "admin";
                }

                // The arguments are positional and must stay in this order, because
                // InstructionMsgBinding.Run reads Arg[0] to Arg[5] as sender, recipient, URL, PIN,
                // target ("api" or "app") and device name. The PIN is returned below whether or
                // not a mail is requested.
                ctx.SendToReplicateur(new InstructionTache(typeof(InstructionMsgBinding).FullName, 
                    username, 
                    sendto, 
                    url, 
                    pinCode, 
                    app.IsApi ? "api" : "app", 
                    app.GetAppAccessTitle()));                
            }

            // CFP carries the thumbprint of the server's SSL certificate, which is the same string
            // GetSharedKeyProof later signs with the access's shared key.
            return new piu_Systeme.Core.MetierAppAccess.AppBindResponse()
            {
                CFP = request.HttpServer.SSLCertificate.Thumbprint,
                URL = url,
                PinCode = pinCode
            };

        }

        /// <summary>
        /// Echange un code pin contre les paramètres de l'application, incluant une clé d'accès et son GUID.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="ctx"></param>
        /// <param name="pinCode"></param>
        [RestApi()]
        [RestApiDoc("Confirme une association d'application en fournissant le code pin")]
        [return: RestApiDoc("Données de réassociation")]
        public piu_Systeme.Core.MetierAppAccess.AppIdResponse GetBinding(
            HttpRequest request,
            ContexteReplicateur ctx,
            [RestApiDoc("Code PIN correspondant à l'application à associer")] string pinCode)
        {
            // Charge l'accès visé
            var access = int.TryParse(pinCode, out int pin) ? MetierAppAccess.LoadFromPinCode(ctx, pin) : null;

            if (access == null)
            {
                // An empty or non-numeric PIN finds no access and is counted here too.
                request.HttpServer.Guard.AddFail(request.RemoteEndpoint.Address);
                // The failure is reported to the server guard against the caller's IP address
                // before the 401 is thrown, so every bad or unparsable PIN is counted for that
                // address.
                throw new HttpErrorException(HttpStatusCode.Unauthorized, "Code PIN invalide !");
            }
            else
            {
                // A matching PIN reports a success for the same address, so the guard sees both
                // outcomes per address.
                request.HttpServer.Guard.AddSuccess(request.RemoteEndpoint.Address);
            }

            // Valide le PinCode
            var result = access.ValidateAssociation(ctx);

            // Génère la réponse
            string serverUrl = ctx.Daemon.Env.Domain + ":" + ctx.Daemon.Env.SecuredPort;

            // Spit pour la prod
            if (serverUrl.Contains(".service-hosting.example"))
            {
                // Le user n'est pas sur la bonne nur
                if (access.GetAppAccessNoRepReplicateur().ToString() != ctx.NoReplicateur)
                {
                    // On the hosted production domain, an access that belongs to another
                    // replicator gets the URL of the service for that replicator's bddnur
                    // database, looked up through the manager link. Any failure in the query or
                    // the lookup leaves serverUrl at the local domain and port.
                    try
                    {
                        // Récupérer le bdd nur
                        var bddNur = ctx.SqlGet<long>("SELECT bddnur FROM rep_replicateur WHERE no_rep_replicateur = {0}", access.GetAppAccessNoRepReplicateur());

                        // Récupérer l'url vers la bonne nur
                        var daemon = ctx.Daemon as RepDaemon.RepDaemon;
                        // The service name is "nur" followed by the number, so bddnur 3 gives
                        // "nur3", and the licence ID is lower-cased. .Result makes the request
                        // wait for the manager's answer.
                        serverUrl = daemon.ManagerLink.Manager.PublicGetServiceUrlAsync(daemon.ManagerLink.ProductCode, ctx.IOLicence.LicenceID.ToLower(), "nur" + bddNur).Result.Url;
                    }
                    catch
                    {

                    }
                }
            }

            if (!serverUrl.StartsWith("http"))
            {
                serverUrl = "https://" + serverUrl;
            }


            // Guid, SharedKey and Secret are the three items of the tuple ValidateAssociation
            // returned, in that order. For an API access, AccessURL is the URL of its first app
            // entry while URL still points to this server. Other accesses get the server URL in
            // both.
            return new piu_Systeme.Core.MetierAppAccess.AppIdResponse()
            {
                URL = serverUrl,
                AccessURL = access.IsApi ? access.AppsInfo[0].Url : serverUrl,
                Guid = result.Item1,
                SharedKey = result.Item2,
                Secret = result.Item3
            };
        }

        /// <summary>
        /// Sauvegarde un abonnement Push
        /// </summary>
        [RestApi(Intent = RestApiIntent.PUT)]
        [RestApiDoc("Remplace les informations d'abonnement aux notifications par PUSH pour cette application")]
        public void PostPushSubscription(
            ContexteReplicateur ctx,
            WebServiceSessionApi session,
            [RestApiDoc("Souscription d'abonnement")] [RestApiParam(Location = ParamLocation.Body)] PushSubscription subscription)
        {
            // Obtient l'accès
            var access = session.Access;

            // Il y a un changement à sauvegarder ?
            if (JsonConvert.SerializeObject(access.GetAppAccessPushSubscription()) != JsonConvert.SerializeObject(subscription))
            {
                // On change la valeur
                access.SetAppAccessPushSubscription(subscription);
                // The save happens only when the JSON of the stored subscription differs from the
                // JSON of the new one. Posting the same subscription again therefore neither
                // writes anything nor triggers the welcome notification.
                access.Sauvegarde(ctx, false);

                // On envoi un "hello world" ?
                if (subscription != null && subscription.Endpoint != null && subscription.Endpoint != "")
                {
                    // The daemon is captured so the background task can create its own context.
                    // The task runs after a delay and does not use the request's ctx.
                    var daemon = ctx.Daemon;
                    // The access number is passed as the task's state argument, so the lambda only
                    // needs that number to address the notification.
                    ctx.Daemon.BackgroundTaskRun<long>(async (tt, no_app_access) =>
                    {
                        // Any exception from the wait or the send ends the task quietly. The
                        // subscription has already been saved by then, so a failed welcome does
                        // not undo it.
                        try
                        {
                            using (tt.Doing("Envoi d'une notification WebPush de bienvenue à #{0}", no_app_access))
                            {
                                using (var taskCtx = await daemon.CreateContextAsync(tt))
                                {
                                    using (taskCtx.Doing($"Attente 5s"))
                                    {
                                        await Task.Delay(5000);
                                    }
                                    // The message is addressed through the last argument, an array
                                    // that holds only this access number.
                                    await new WebPushNotification($"Votre appareil est correctement configuré pour recevoir les notifications PUSH !")
                                        .SendAsync(taskCtx, null, null, null, null, new long[] { no_app_access });
                                }
                            }
                        }
                        catch
                        {
                        }
                    }, access.GetAppAccessNo());
                }
            }
        }

        /// <summary>
        /// Obtient la signature en HMAC-SHA256 de l'empreinte hexadécimal majuscule du certificat SSL
        /// </summary>
        [RestApi()]
        [RestApiDoc("Vérifie que le client est connecté à un serveur agréé en lui demandant de signer son certificat avec une clé partagée. \r\n" +
                    "La preuve est effectuée en calculant la même signature côté client et en les comparant.")]
        [return: RestApiDoc("HMAC-SHA256 correspondant à la signature encodée au format base64 de la représentation héxadécimale majuscule (ex. 0F1DAA102...) de l'empreinte SHA1 du certificat.")]
        public void GetSharedKeyProof(
            HttpResponse httpResponse,
            ContexteReplicateur ctx,
            [RestApiDoc("Identifiant associé à la clé partagée qui doit être utilisée pour signer l'empreinte")] string guid)
        {
            // The response stays an empty string with status 200 in three cases: there is no
            // server certificate, no access matches the GUID, or the access has no shared key. The
            // client then sees a signature that does not match rather than an HTTP error.
            string signatureStr = null;
            var cert = httpResponse.Request.HttpServer.SSLCertificate;
            if (cert != null)
            {
                // Récupère l'accès source
                var access = piu_Systeme.Core.MetierAppAccess.LoadFromGuid(ctx, guid);

                if (access != null)
                {
                    // Signe l'empreinte
                    byte[] key = access.GetAppAccessSharedKey();

                    if (key != null)
                    {
                        // Calcule la valeur
                        using (var hmac = new System.Security.Cryptography.HMACSHA256(key))
                        {
                            // The signed input is the UTF-8 bytes of the thumbprint string, the
                            // same value PutBinding returns as CFP. The client recomputes
                            // HMAC-SHA256 with its copy of the key and compares the base64 text.
                            signatureStr = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(cert.Thumbprint)));
                        }
                    }
                }
            }

            // Envoi la réponse
            httpResponse.ConfigureResponseString(signatureStr ?? "", "text/plain", HttpStatusCode.OK);
        }

        /// <summary>
        /// Liste les applications accessibles
        /// </summary>
        [RestApi()]
        [RestApiDoc("Obtient les applications accessibles avec la session en cours")]
        [return: RestApiDoc("Applications disponibles")]
        public List<Models.AppInfo> GetApplications(WebServiceSession session)
        {
            var liste = new List<Models.AppInfo>();

            // Only API sessions with a loaded access have apps. Any other session type, or a
            // missing access, yields an empty list rather than an error.
            var apps = (session as WebServiceSessionApi)?.Access?.AppsInfo;
            if (apps != null)
            {
                foreach (var a in apps)
                {
                    // An app whose Version is null is reported as "1.0.0".
                    liste.Add(new Models.AppInfo() { Id = a.Id, Title = a.Title, Description = a.Description, Url = a.Url, Version = a.Version?.ToString() ?? "1.0.0" });
                }
            }

            return liste;
        }

        /// <summary>
        /// Récupère les notifications en souffrance.
        /// </summary>
        [RestApi()]
        [RestApiDoc("Obtient les notifications en souffrance")]
        [return: RestApiDoc("Dernières notifications pour la session en cours")]
        public RestApiResult<RepDaemon.WebService2.WebServiceSession.Notification[]> GetNotifications(WebServiceSession session)
        {
            return session.ConsumePendingNotifications();
        }

        /// <summary>
        /// Obtient les informations de l'application connectée
        /// </summary>
        [RestApi()]
        [RestApiDoc("Obtient les informations de l'application connectée")]
        [return: RestApiDoc("Informations sur l'application")]
        public RestApiResult<Models.CurrentEndpointInfo> GetCurrentEndpointInfo(ContexteReplicateur ctx, WebServiceSessionApi session)
        {
            Models.CurrentEndpointInfo result = new Models.CurrentEndpointInfo();
            // The identity fields of the result are filled from the context by
            // Service.FillIdentity.
            Service.FillIdentity(ctx, result);
            return result;
        }
    }
}

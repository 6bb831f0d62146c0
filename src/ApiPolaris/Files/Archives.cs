using System;
using System.IO;
using System.Linq;
using System.Net;
using EmbeddedHttpServer.Core;
using RepDaemon.WebService2;
using RepGestionBase;
using WebServiceCore.RestApi;
using Utilitaire = RepGestionBase.Utilitaire;

namespace ApiPolaris.Files
{
    /// <summary>
    /// API sur les fichiers d'archives
    /// </summary>
    [RestApiDoc("Les API Archives permettent d'échanger des fichiers avec le service")]
    public class Archives : IRestAPI
    {
        /// <summary>
        /// List of directory containing downloadable files in ZonePath
        /// </summary>
        private static readonly string[] DownloadZones = { "archives", "backups", "logs" };

        /// <summary>
        /// Clean a path name so it becomes a sub path under zonepath
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string CleanPath(string path)
        {
            // Backslashes are turned into '/' first so the rules below only deal with one
            // separator.
            path = path.Replace('\\', '/');
            if (path.StartsWith("./")) { path = path.Substring(2); }
            // A leading "/" is removed so Path.Combine does not treat the path as rooted and drop
            // ZonePath.
            if (path.StartsWith("/")) { path = path.Substring(1); }
            // jusqu'à stabilité : une seule passe laisserait les restes se recombiner en "/../"
            for (var last = ""; last != path; last = path, path = path.Replace("/../", "").Replace("/~/", "").Replace("//", "/"))
            {
            }

            // Example: "\logs\svc.log" becomes "logs/svc.log", then uses the platform separator.
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Vérifie les ACL d'un fichier
        /// </summary>
        /// <param name="service">Le service</param>
        /// <param name="request">La requête</param>
        /// <param name="realFilename">Le fichier réel</param>
        /// <param name="passwd">Le mot de passe fournit</param>
        /// <returns>Les droits d'accès à ce fichier pour l'utilisateur</returns>
        public static Utilitaire.ACLHandler.AccessRight CheckACL(ReplicationDaemon service, HttpRequest request, string realFilename, string passwd = null)
        {
            // acl stays null when there is no .acl file and the path is outside the known zones,
            // and then no right is granted.
            Utilitaire.ACLHandler acl = null;
            var aclFilename = realFilename + ".acl";
            if (File.Exists(aclFilename))
            {
                acl = Utilitaire.ACLHandler.Create();
                acl.LoadFrom(aclFilename);
            }
            else // acl par défaut 
            {
                // By default, backups are open to admins only. Archives, audit-nf525 and logs are
                // readable by users holding RIGHT_COMPTA_LIVRE_RECETTES.
                if (realFilename.StartsWith(Path.Combine(service.Config.ZonePath, "backups")))
                {
                    acl = Utilitaire.ACLHandler.Create().AllowAllForAdmin();
                }
                else if (realFilename.StartsWith(Path.Combine(service.Config.ZonePath, "archives"))
                         || realFilename.StartsWith(Path.Combine(service.Config.ZonePath, "audit-nf525"))
                         || realFilename.StartsWith(Path.Combine(service.Config.ZonePath, "logs")))
                {
                    acl = Utilitaire.ACLHandler.Create().AllowFor(Utilitaire.ACLHandler.AccessRight.Read, "user:" + ((int)IOLicence.CSTRights.RIGHT_COMPTA_LIVRE_RECETTES));
                }
            }

            if (acl != null)
            {
                // Rights depend on the remote address, the session's UnifiedID (null without a
                // session) and the password given.
                return acl.WhatCanIDo(request.RemoteEndpoint.Address, (request.Session as WebServiceSession)?.UnifiedID, passwd);
            }

            return 0;
        }

        /// <summary>
        /// Obtient un fichier d'export périodique
        /// </summary>
        /// <param name="ctx">Le contexte</param>
        /// <param name="response">Réponse</param>
        /// <param name="path">Chemin relatif dans lequel aller chercher le fichier</param>
        /// <param name="passwd">Mot de passe fournit si besoin</param>
        /// <returns>Rien</returns>
        [RestApi(ContentType = "binary")]
        [RestApiDoc("Obtient la ressource souhaitée")]
        [RestApiNeedSession(NeedSessionOptions.Optional)]
        [return: RestApiDoc("Fichier")]
        public void GetResource(ContexteReplicateur ctx, HttpResponse response, [RestApiDoc("Chemin")] string path, [RestApiDoc("Si la ressource a besoin d'un mot de passe")] string passwd = null)
        {
            // The path is cleaned before the zone check so that "./" or a leading "/" cannot
            // change the first segment.
            path = CleanPath(path);

            // The first segment must be one of DownloadZones. Any other path gets 404, the same
            // answer as a missing file.
            if (!DownloadZones.Contains(path.Split('/', '\\')[0]))
            {
                response.ConfigureResponse(HttpStatusCode.NotFound);
                return;
            }

            var realPath = Path.Combine(ctx.Daemon.Config.ZonePath, path);
            // .acl files hold the access rules and are never served.
            if (realPath.EndsWith(".acl") || !File.Exists(realPath))
            {
                response.ConfigureResponse(HttpStatusCode.NotFound);
                return;
            }

            var session = response.Request.Session as WebServiceSession;
            // Only the Read bit matters here.
            if ((CheckACL(ctx.Daemon, response.Request, realPath, passwd) & Utilitaire.ACLHandler.AccessRight.Read) !=
                Utilitaire.ACLHandler.AccessRight.Read)
            {
                // Without a session the answer is 401 so the client can log in. With a session it
                // is 403.
                response.ConfigureResponse(session == null ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden);
                return;
            }

            response.SetContentDisposition(Path.GetFileName(realPath));
            // The last argument is the one Media sets to a month for photos; 0 here.
            response.ConfigureResponseFile(realPath, null, HttpStatusCode.OK, 0);
            ctx.Logs.Info(
                @"Téléchargement{0} du fichier {1}",
                response.Request.IsProxy ? " [via proxy]" : "",
                CleanPath(path));
        }

        /// <summary>
        /// Supprime un fichier d'archive
        /// </summary>
        /// <param name="ctx">Le contexte</param>
        /// <param name="request">La requête</param>
        /// <param name="session">La session</param>
        /// <param name="filename">Nom du fichier à supprimer</param>
        /// <param name="passwd">Mot de passe de la ressource si besoin</param>
        /// <returns>Le résultat</returns>
        [RestApi]
        [RestApiDoc("Supprime une ressource du serveur")]
        [return: RestApiDoc("Ressource supprimée")]
        public RestApiResult<bool> DeleteResource(ContexteReplicateur ctx, HttpRequest request, WebServiceSession session, [RestApiDoc("Ressource")] string filename, [RestApiDoc("Si la ressource a besoin d'un mot de passe")] string passwd = null)
        {
            filename = CleanPath(filename);

            // Deletion uses the same zone rule as GetResource.
            if (!DownloadZones.Contains(filename.Split('/', '\\')[0]))
            {
                return new RestApiResult(HttpStatusCode.NotFound, "La ressource demandée n'a pas été trouvée");
            }

            var realPath = Path.Combine(ctx.Daemon.Config.ZonePath, filename);
            if (File.Exists(realPath))
            {
                // The Delete bit is required.
                if ((CheckACL(ctx.Daemon, request, realPath) &
                     Utilitaire.ACLHandler.AccessRight.Delete) != Utilitaire.ACLHandler.AccessRight.Delete)
                {
                    return new RestApiResult(session == null ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden, "Vous n'avez pas le droit de supprimer ce fichier");
                }

                File.Delete(realPath);
                // The .acl file is removed with the file so a later file with the same name does
                // not inherit its rules. File.Delete does not throw when that file is absent.
                File.Delete(realPath + ".acl");
                return true;
            }

            // Also answered when the zone is valid but the file does not exist.
            return new RestApiResult(HttpStatusCode.NotFound, "La ressource demandée n'a pas été trouvée");
        }
    }
}

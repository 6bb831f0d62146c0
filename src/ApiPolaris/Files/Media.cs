using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using EmbeddedHttpServer.Core;
using IOLicence;
using piu_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase;
using WebServiceCore.RestApi;

namespace ApiPolaris.Files
{
    /// <summary>
    /// Les API Media 
    /// </summary>
    [RestApiDoc("Les API Media permettent d'échanger des médias avec l'application.")]
    public class Media : IRestAPI
    {
        /// <summary>
        /// Obtient la liste des photos
        /// </summary>
        /// <param name="ctx">Contexte</param>
        /// <param name="lastMaj">Date de dernière mise à jour</param>
        /// <returns>Identifiants des photos présentes sur le serveur.</returns>
        [RestApi]
        [RestApiRight(CSTRights.RIGHT_SRV_DIFFUSE_INFOS)]
        [RestApiDoc("Obtient la liste des photos présentes sur le système")]
        [return: RestApiDoc("No de photos")]
        public async Task<List<long>> GetPhotosList(ContexteReplicateur ctx, [RestApiDoc("Retourner les identifiants des photos uniquement créée après cette date")] DateTime? lastMaj = null)
        {
            // Photos in quarantine or with zero size are never listed. lastMaj keeps only photos
            // updated strictly after that date.
            if (lastMaj.HasValue)
            {
                return await ctx.SqlListAsync<long>("SELECT no_photo FROM photo WHERE quarantaine = 0 AND size > 0 AND t_lastmaj > {0}", lastMaj).ConfigureAwait(false);
            }
            return await ctx.SqlListAsync<long>("SELECT no_photo FROM photo WHERE quarantaine = 0 AND size > 0").ConfigureAwait(false);
        }

        /// <summary>
        /// Obtient une photo
        /// </summary>
        /// <param name="ctx">Contexte</param>
        /// <param name="response">Réponse</param>
        /// <param name="noPhoto">No de la photo</param>
        /// <param name="photoSize">Taille de la photo en px</param>
        /// <returns>La réponse</returns>
        [RestApi(ContentType = "image")]
        [RestApiDoc("Obtient la photo correspondant à l'identifiant fourni")]
        [return: RestApiDoc("Photo")]
        public static async Task GetPhoto(ContexteReplicateur ctx, HttpResponse response, [RestApiDoc("Numéro de la photo que vous souhaitez obtenir")] long noPhoto, [RestApiDoc("Taille de l'image souhaitée, si non spécifiée, renvoi la taille paramétrée sur le système")]  PhotoSize? photoSize = null)
        {
            var file = await MetierSequencePhoto.GetPhotoFileAsync(ctx, noPhoto, photoSize).ConfigureAwait(false);
            // null means no such photo and gives 404. An empty name or a missing file means the
            // photo is known but its file is not available, which gives 503.
            if (file == null)
            {
                response.ConfigureResponse(HttpStatusCode.NotFound);
            }
            else if (file == "" || !File.Exists(file))
            {
                response.ConfigureResponse(HttpStatusCode.ServiceUnavailable);
            }
            else
            {
                // images valident pendant un mois coté client
                response.ConfigureResponseFile(file, null, HttpStatusCode.OK, 30 * 24 * 3600);
            }
        }
    }
}

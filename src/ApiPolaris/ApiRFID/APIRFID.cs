/*
 * Serves photos over REST. Media.GetPhoto clamps the requested size and hands the HTTP response to
 * Files.Media.GetPhoto. The ApiRFID base class reads its settings from the session under the key
 * "ApiRFID.Cfg".
 */
using EmbeddedHttpServer.Utils;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using System.Security.Cryptography;
using System.Threading.Tasks;
using WebServiceCore;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;

namespace ApiPolaris.ApiRFID
{
    public abstract class ApiRFID
    {
        protected ApiRFIDConfig GetCfg(WebServiceSession session)
        {
            return session.GetMandatoryData<ApiRFIDConfig>("ApiRFID.Cfg");
        }
    }

    [RestApiDoc("L'API Média permet d'obtenir les photos du système")]
    public class Media : ApiRFID, IRestAPI
    {
        [RestApi(ContentType = "image")]
        [RestApiDoc("Obtient la photo correspondant à l'identifiant fourni")]
        [return: RestApiDoc("Photo")]
        public Task GetPhoto(ContexteReplicateur ctx,
            EmbeddedHttpServer.Core.HttpResponse response,
            [RestApiDoc("Numéro de la photo que vous souhaitez obtenir")] long noPhoto,
            [RestApiDoc("Taille de l'image souhaitée, si non spécifiée, renvoi la taille paramétrée sur le système")] PhotoSize? photoSize = null)
        {
            // A missing size, or one that sorts above LARGE, becomes LARGE. LARGE is therefore
            // both the default and the cap, and smaller sizes pass through unchanged.
            if (!photoSize.HasValue || photoSize.Value > PhotoSize.LARGE)
                photoSize = PhotoSize.LARGE;

            return Files.Media.GetPhoto(ctx, response, noPhoto, photoSize);
        }
    }
}

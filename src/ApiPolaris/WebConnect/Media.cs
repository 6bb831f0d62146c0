/*
 * Exposes two media endpoints: one streams a stored photo by its number, and one records the web
 * address of a product or photo for a given code. GetPhoto only hands the request to the file-side
 * Media helper. PutUrl resolves the code to its no_critmod in the database, ending the request
 * with 404 when nothing matches. It then queues the row to the replicator instead of writing it
 * directly.
 */
using System;
using System.Net;
using System.Threading.Tasks;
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

namespace ApiPolaris.WebConnect
{
    [RestApiDoc("L'API Média permet d'obtenir les photos du système")]
    public class Media : WebConnect, IRestAPI
    {
        [RestApi(ContentType = "image")]
        [RestApiDoc("Obtient la photo correspondant à l'identifiant fourni")]
        [return: RestApiDoc("Photo")]
        public Task GetPhoto(ContexteReplicateur ctx, HttpResponse response, WebServiceSession session,
            [RestApiDoc("Numéro de la photo que vous souhaitez obtenir")]
            long noPhoto,
            [RestApiDoc("Taille de l'image souhaitée, si non spécifiée, renvoi la taille paramétrée sur le système")]
            PhotoSize? photoSize = null)
        {
            // The session configuration is fetched first, as PutUrl does, though its result is not
            // used in this method.
            GetCfg(session);
            return ApiPolaris.Files.Media.GetPhoto(ctx, response, noPhoto, photoSize);
        }

        /// <summary>
        /// Stored as its integer value in the typeurl column, so Produit is 0 and Photo is 1.
        /// Reordering the members would change what existing rows mean.
        /// </summary>
        public enum TypeUrl
        {
            Produit,
            Photo
        }

        [RestApi]
        [RestApiDoc("Poste les URL du site")]
        [return: RestApiDoc("Media")]
        public void PutUrl(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Code Polaris, Gencod Fournisseur ou GTIN")]
            string sku,
            [RestApiDoc("Type de URL")]
            TypeUrl TypeUrl,
            [RestApiDoc("Url complète de la photo ou du produit sur le site")]
            [RestApiParam(Location = ParamLocation.Body)]
            string url,
            [RestApiDoc("Index de la photo")]
            int Index = 0
            )
        {
            WebConnectConfig cfg = GetCfg(session);
            // Leading zeros are stripped from the escaped code before comparison, so "000123" is
            // looked up as "123". Only code rows of type below 3 or at least 14 match. When the
            // PrologBase barcode setting is on, a type 2 row equal to calcodage of the code also
            // matches. No matching row gives null.
            long? critMod = (long?)ctx.SQLReader($"SELECT no_critmod FROM critcode LEFT JOIN code as co USING(no_code) WHERE co.code = '{sku.AddSlash().TrimStart('0')}' and (co.type < 3 or co.type >= 14){(ctx.UserParams.LocalComportement.ParamCodeBarres.PrologBase ? $" or (co.type = 2 and co.code = calcodage('{sku.AddSlash().TrimStart('0')}'))" : "")}");
            if (critMod == null)
                throw new HttpErrorException(HttpStatusCode.NotFound, "Code " + sku + " non trouvé");
            // Sends one urlproduit row to the replicator rather than writing it here.
            // cfg.NoMagasin ties the URL to the store configured for the session, and Index tells
            // apart several photo URLs of the same product.
            ctx.SendToReplicateur(new InstInsertToUpdateMagic("urlproduit", 
                new Field("no_critmod", critMod.Value), 
                new Field("no_magasin", cfg.NoMagasin), 
                new Field("url", url), 
                new Field("index", Index),
                new Field("typeurl", (int)TypeUrl)));
        }
    }
}

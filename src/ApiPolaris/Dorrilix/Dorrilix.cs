/*
 * Exposes REST endpoints for a partner integration covering clients, vouchers, references, sales
 * and classifications. Each method validates its input, delegates to a domain loader or business
 * object, and turns missing records into HTTP 404. The client endpoints build a fresh
 * DorrilixConfig from the request context's store number. The voucher calls pass the prefix string
 * directly, and the reference, sales and classification calls take an optional store code from the
 * caller. PostClient ends by calling GetClient, so a write is answered with the record as re-read
 * through the same identifier lookup.
 */
using ApiPolaris.WebConnect;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using LoadResources;
using static piu_Clients.MetierClient;
using piu_GestionStock.Metier.Autre;
using static piu_GestionStock.Metier.Vente.MetierBon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Net;
using TemplateObjet;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;

namespace ApiPolaris.Dorrilix
{
    /// <summary>
    /// Dorrilix partner endpoints. Every call uses the prefix "Dorrilix" and the current store
    /// number to find records.
    /// </summary>
    [RestApiDocAttribute("L'API Dorrilix permet de lire, de rechercher ou écrire des informations de Dorrilix")]
    public class Dorrilix : IRestAPI { 

        [RestApiAttribute]
        [RestApiDocAttribute("Obtient les clients")]
        [return: RestApiDocAttribute("Clients")]
        public PagedResult<DorrilixClient> GetClients(ContexteReplicateur ctx, WebServiceSession session,
            DorrilixFiltreClient filtreClient = null, PagerConfig pager = null)
        {
            // Built on each call. RepNoMagasin goes through Convert.ToInt64, so a value it cannot
            // convert throws here, before any load.
            var ParamsDorrilix = new Models.DorrilixConfig()
            {
                Prefix = "Dorrilix",
                NoMagasin = Convert.ToInt64(ctx.RepNoMagasin)
            };

            // filtreClient may stay null. The pager, which may also be null, goes through
            // Catalog.AssureDefaultPager with the DerniereModification property name before Load
            // receives it.
            return DorrilixClient.Load(ctx, ParamsDorrilix,
                filtreClient, Catalog.AssureDefaultPager(pager, nameof(DorrilixClient.DerniereModification)),
                false);
        }

        [RestApiAttribute]
        [RestApiDocAttribute("Obtient un client précis")]
        [return: RestApiDocAttribute("Client")]
        public DorrilixClient GetClient(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDocAttribute("Identifiants du client")] DorrilixClientId id)
        {
            // Resolves the caller's identifiers to an internal member number under the given
            // prefix; null means no match.
            long? rep = id.GetNoMembre(ctx, "Dorrilix");

            if (rep != null)
            {
                var ParamsDorrilix = new Models.DorrilixConfig()
                {
                    Prefix = "Dorrilix",
                    NoMagasin = Convert.ToInt64(ctx.RepNoMagasin)
                };

                DorrilixClient client = DorrilixClient.Load(ctx, ParamsDorrilix, rep.Value);

                if (client != null)
                    return client;
            }

            // Reached both when the identifiers resolve to nothing and when Load returns null for
            // the resolved number, so the caller sees the same 404 in both cases.
            throw new HttpErrorException(HttpStatusCode.NotFound);
        }

        [RestApiAttribute]
        [RestApiDocAttribute(@"Créer un nouveau client ou modifie un client existant s'il est déjà trouvé dans la base de données.

Les champs non précisés ou nuls ne provoquent aucune modification.")]
        [return: RestApiDocAttribute("Client")]
        public DorrilixClient PostClient(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiParam(Location=ParamLocation.Content)]
            [RestApiDocAttribute("Client")] DorrilixClientUpdateable client)
        {
            // An input with none of the internal number, external references or e-mail gives no
            // way to find or key the client, so it is refused before any lookup.
            if (client.IsEmpty()) throw new LException("Vous devez au moins renseigner le numéro interne, les références exterieures ou une adresse mail pour pousser un client");

            long? rep = client.GetNoMembre(ctx, "Dorrilix");

            // A caller who supplies an internal number that does not resolve gets 404 instead of a
            // new client. Only input without No can reach the creation path, where metierClient
            // stays null.
            if (rep == null && client.No != null) throw new HttpErrorException(HttpStatusCode.NotFound);

            piu_Clients.MetierClient metierClient = null;

            if (rep != null) {
                // charge le client de référence
                metierClient = piu_Clients.MetierClient.LoadFromClient(ctx, rep.Value);
                // The number resolved, but the loaded object is still in creation state, so no
                // stored record stands behind it and it is treated as not found.
                if (metierClient.IsCreation())
                    throw new HttpErrorException(HttpStatusCode.NotFound);
            }

            var ParamsDorrilix = new Models.DorrilixConfig()
            {
                Prefix = "Dorrilix",
                NoMagasin = Convert.ToInt64(ctx.RepNoMagasin)
            };
            // metierClient is null for a new client and the loaded record otherwise;
            // UpdateMetierClient receives either one.
            client.UpdateMetierClient(ctx, metierClient, ParamsDorrilix);

            // The updateable object is passed as the DorrilixClientId, so the response is fetched
            // by resolving its identifiers again. If they do not resolve after the write, the
            // caller gets 404 even though the update ran.
            return GetClient(ctx, session, client);
        }

        [RestApiAttribute]
        [RestApiDocAttribute("Obtient une liste de bons des Dorrilix")]
        [return: RestApiDocAttribute("Bon")]
        public PagedResult<DorrilixBonClient> GetBons(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDocAttribute("Date de la dernière modification des bons à rétribuer")] DateTime? derniereModifDate = null,
            PagerConfig pager = null)
        {
            // Only AvoirClient vouchers are listed. Unlike GetClients, the pager is passed as
            // given with no default applied, and the other positional arguments are fixed for this
            // endpoint.
            return DorrilixBonClient.Load(ctx, "Dorrilix", null, null, derniereModifDate, false, false, pager, TType_Bon.AvoirClient);
        }
        
        [RestApiAttribute]
        [RestApiDocAttribute("Obtient un bon en fonction de son code, si ce bon est un chèque cadeaux")]
        [return: RestApiDocAttribute("Bon")]
        public DorrilixBonClient GetBon(ContexteReplicateur ctx, WebServiceSession session, 
            [RestApiDocAttribute("Code du bon (chèque cadeaux) à obtenir")] string codeBon)
        {
            // Null, empty and whitespace-only codes are rejected; for example "  " trims to "" and
            // throws.
            if (codeBon == null || codeBon.Trim() == "")
                throw new ArgumentException("vous devez préciser le code du bon à rétribuer");

            var f = DorrilixBonClient.Load(ctx, "Dorrilix", codeBon);

            // A voucher found under the code but of another type is reported as 404, so this
            // endpoint only ever returns AvoirClient vouchers.
            if (f == null || f.Type != TType_Bon.AvoirClient)
                throw new HttpErrorException(HttpStatusCode.NotFound);

            return f;
        }

        [RestApiAttribute]
        [RestApiDocAttribute(@"Crée ou modifie une référence Dorrilix")]
        [return: RestApiDocAttribute(@"Retour la liste des erreurs d'intergration de Reference" +
@"<br/>0 : Ok" +
@"<br/>1 : aucun client vendeur pour ce produit." +
@"<br/>2 : Le prix de vente est de zéro." +
@"<br/>3 : Le montant de chèque cadeaux est de zéro." +
@"<br/>4 : Le code - barres du produit n'est pas défini." +
@"<br/>5 : L'adresse e-mail du client vendeur est incorrecte." +
@"<br/>6 : Classification introuvable." +
@"<br/>7 : Classification par défaut non défini." +
@"<br/>8 : Code magasin inconnu")]
        public int[] PostReference(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDocAttribute("Référence  Dorrilix")]
            [RestApiParam(Location = ParamLocation.Content)]
            MetierDorrilix.ReferenceDorrilix referenceDorrilix)
        {
            // When nothing is stored under the code, the loaded object is in creation state, so
            // the same path both creates and updates.
            var item = MetierDorrilix.LoadFromDorrilix(ctx, referenceDorrilix.Code);

            // Each of these fields is overwritten from the request as sent, whatever its value.
            item.Libelle = referenceDorrilix.Description;
            item.PvTTC = referenceDorrilix.PVTTC;
            item.MontantCh = referenceDorrilix.MontantCH;
            item.Code = referenceDorrilix.Code;
            item.ExClient = referenceDorrilix.RefsExt;
            item.Email = referenceDorrilix.Email;
            item.CodeClassification = referenceDorrilix.Classification;

            // The store code is looked up in the cached store list. An unknown code leaves
            // NoMagasin as loaded, and judging it is left to CheckData.
            var magasin = ctx.UserParams.SystemCache.Magasins.GetByCode(referenceDorrilix.CodeMagasin);

            if (magasin != null)
                item.NoMagasin = magasin.NoMagasin;


            List<int> erreurs = item.CheckData(ctx);

            // Nothing is saved when CheckData reports any code; the list goes back to the caller
            // as it is.
            if (erreurs.Count == 0)
                item.Sauvegarde(ctx);
            else
                return erreurs.ToArray();

            // A one-element array holds the default int 0, which is the documented Ok code.
            return new int[1];
        }

        [RestApiAttribute]
        [RestApiDocAttribute(@"Supprimer une référence")]
        [return: RestApiDocAttribute("Retourne vrai en cas de succès.")]
        public bool DeleteReference(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDocAttribute("Référence  Dorrilix")]
            [RestApiParam(Location = ParamLocation.Content)]
            string code)
        {
            var item = MetierDorrilix.LoadFromDorrilix(ctx, code);
            // A code with no stored reference loads in creation state and ends at the 404 below.
            if (!item.IsCreation())
            {
                // Deletion is a quarantine mark saved on the record, not a removal of the record.
                item.Quarantaine = RepCommon.TypeQuarantaine.Marquée_Pour_Suppression;
                item.Sauvegarde(ctx);
                return true;
            }
            throw new HttpErrorException(HttpStatusCode.NotFound);
        }

        [RestApiAttribute]
        [RestApiDocAttribute("Retourne les références Dorrilix non vendues dans le système.")]
        [return: RestApiDocAttribute("Références")]
        public PagedResult<MetierDorrilix.ReferenceDorrilix> GetReferences(ContexteReplicateur ctx, WebServiceSession session,
           [RestApiDocAttribute("Numéro du site de ventes")]
            int? CodeMagasin = null, PagerConfig pager = null)
        {
            // A null CodeMagasin is passed through unchanged; no store number from the context is
            // applied here.
            return MetierDorrilix.ReferenceDorrilix.Load(ctx, CodeMagasin,pager);
        }

        [RestApiAttribute]
        [RestApiDocAttribute("Retourne les ventes des références Dorrilix depuis une date d'insertion dans le système.")]
        [return: RestApiDocAttribute("Ventes")]
        public PagedResult<MetierDorrilix.VenteDorrilix> GetVentes(ContexteReplicateur ctx, WebServiceSession session, 
            [RestApiDocAttribute("depluis la date de : ")]
            DateTime? date = null, 
            [RestApiDocAttribute("Numéro du site de ventes")]
            int? CodeMagasin = null,
            PagerConfig pager = null)
        {
            // Date, store and pager may each be null and are forwarded unchanged to
            // VenteDorrilix.Load.
            return MetierDorrilix.VenteDorrilix.Load(ctx, date, CodeMagasin,pager);
        }

        [RestApiAttribute]
        [RestApiDocAttribute("Retourne la classification la plus fine du systèmes")]
        [return: RestApiDocAttribute("Classifications")]
        public PagedResult<MetierDorrilix.ClassificationDorrilix> GetClassifications(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDocAttribute("Début du code de classification")]
            string codeClassification = null,
            [RestApiDocAttribute("Début du libellé de la classification")]
            string libelleClassification = null,
            PagerConfig pager = null)
        {
            // Both text filters are forwarded as given; their parameter docs describe them as
            // prefixes of the code and the label.
            return MetierDorrilix.ClassificationDorrilix.Load(ctx, codeClassification, libelleClassification, pager);
        }
    }
}

/*
 * Exposes client read and write operations over the REST API by delegating to the static business
 * methods of piu_Clients.MetierClient.Client. Each endpoint first reads the MetaComportement
 * configuration that the web service session must already hold under "cfg.MetaComportement". It
 * then passes that configuration, together with the replication context, to the business layer.
 * The class keeps no state of its own, so the endpoints can be called in any order.
 */
namespace ApiPolaris.Meta
{
    using EmbeddedHttpServer.Utils;
    using static piu_Systeme.MetaCentral;
    using static piu_Clients.MetierClient;
    using RepDaemon.WebService2;
    using RepGestionBase;
    using System.Collections.Generic;
    using WebServiceCore.RestApi;
    using System;

    /// <summary>
    /// Gestion Rest API des clients
    /// </summary>
    [RestApiDoc("Les API de Mouvement permettent d'interroger mouvement de la base.")]
    public class Client : IRestAPI
    {


        #region Entrées API

        /// <summary>
        /// GetClients
        /// </summary>
        [RestApi]
        [RestApiDoc("Retourne une liste de client")]
        public List<piu_Clients.MetierClient.Client> GetClients(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Date de modification")]DateTime? DateRef = null, [RestApiDoc("No Membre de reference")]long? NoMembre = null)
        {
            // Every endpoint in this class fetches the same mandatory session entry before calling
            // the business layer, so the configuration has to be loaded into the session
            // beforehand.
            MetaComportement metaCom = session.GetMandatoryData<MetaComportement>("cfg.MetaComportement");
            // DateRef and NoMembre are optional and forwarded unchanged, including when null; the
            // constant 100 is always passed as the last argument of this business call.
            return piu_Clients.MetierClient.Client.GetClients(ctx, metaCom,DateRef, NoMembre, 100 );
        }


        /// <summary>
        /// GetClient
        /// </summary>
        [RestApi]
        [RestApiDoc("Retourne un client")]
        public piu_Clients.MetierClient.Client GetClient(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Date de modification")]DateTime? DateRef = null, [RestApiDoc("No Membre de reference")]long? NoMembre = null)
        {
            MetaComportement metaCom = session.GetMandatoryData<MetaComportement>("cfg.MetaComportement");
            // The lookup uses the same optional DateRef and NoMembre filters as GetClients, but
            // calls the single-result business method.
            piu_Clients.MetierClient.Client client = piu_Clients.MetierClient.Client.GetClient(ctx, metaCom, DateRef, NoMembre);
            return client;

        }


        /// <summary>
        /// PutClient
        /// </summary>
        [RestApi]
        [RestApiDoc("Enregistre un nouveau client")]
        public void PutClient(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Client"), RestApiParam(Location = ParamLocation.Body)]piu_Clients.MetierClient.Client Client)
        {
            MetaComportement metaCom = session.GetMandatoryData<MetaComportement>("cfg.MetaComportement");
            // A single client from the request body is imported, with null and true passed as the
            // remaining arguments.
            piu_Clients.MetierClient.Client.Importation(ctx, metaCom, Client, null, true);
        }

        /// <summary>
        /// PutClients
        /// </summary>
        [RestApi]
        [RestApiDoc("Enregistre un nouveau client")]
        public void PutClients(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Client"), RestApiParam(Location = ParamLocation.Body)]List<piu_Clients.MetierClient.Client> Clients)
        {
            MetaComportement metaCom = session.GetMandatoryData<MetaComportement>("cfg.MetaComportement");
            // The list overload of Importation receives the whole body at once, with the same null
            // and true arguments as PutClient.
            piu_Clients.MetierClient.Client.Importation(ctx, metaCom, Clients, null, true);
        }
        #endregion


    }
}

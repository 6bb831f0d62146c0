/*
 * Exposes a REST endpoint that, for an API session, first dismisses the notifications whose UIDs
 * arrive as a comma-separated body string, then returns the session's pending notifications; any
 * other session type gets 401.
 */
using System;
using System.Collections.Generic;
using WebServiceCore.RestApi;
using RepDaemon.WebService2;
using RepMetier.Client;
using RepMetier.Stock;
using RepMetier.Production;
using RepMetier.Datas;
using RepMetier.Sales;
using System.Net;
using System.Data.SqlClient;
using RepDaemon.CLFile;
using RepGestionTools;
using ApiPolaris.Tools;
using RepGestionBase.Template.Standard;

namespace ApiPolaris.CommonApi
{
    /// <summary>
    /// Holds no fields, so each call works only from the session it is passed.
    /// </summary>
    [RestApiDoc("L'API Misc rassemble des fonctions de base hétéroclites")]
    public class Misc : IRestAPI
    {
        /// <summary>
        /// Obtient les notifications en souffrance, marque certaines notifications comme traitées
        /// </summary>
        /// <returns>Dernières notifications pour la session en cours</returns>
        [RestApi]
        [RestApiDoc("Obtient les notifications en souffrance, marque certaines notifications comme traitées")]
        [return: RestApiDoc("Dernières notifications pour la session en cours")]
        public RestApiResult<List<WebServiceSessionApi.Notification>> PostNofifications(
            WebServiceSession session, 
            [RestApiDoc("Liste des UID séparés par des virgules")][RestApiBodyParam] string uidList)
        {
            // A null session also fails this pattern match, returning Unauthorized.
            if (!(session is WebServiceSessionApi isession))
                return new RestApiResult(HttpStatusCode.Unauthorized);

            // Split keeps empty entries: "a,,b" yields three items, one empty.
            if (uidList != null && uidList != "")
                isession.DismissNotifications(uidList.Split(','));

            // Read after dismissal, so the list reflects it.
            return isession.GetPendingNotifications();
        }

    }
}

/*
 * Exposes stock-movement operations over the REST layer. It reads the next movement after a tag,
 * and it imports sales tickets, movements, footfall passages and forced stock levels. Every method
 * only forwards its body argument to a static method of the business types, so validation and
 * persistence happen there. Most methods first read the MetaComportement configuration stored in
 * the web-service session under "cfg.MetaComportement". PutMouvement is the exception and takes no
 * session.
 */
#pragma warning disable 1591
using System.Collections.Generic;
using EmbeddedHttpServer.Utils;
using RepDaemon.WebService2;
using RepGestionBase;
using WebServiceCore.RestApi;

namespace ApiPolaris.Meta
{
	[RestApiDoc("Les API de Mouvement permettent d'interroger mouvement de la base.")]
    public class Mouvement : IRestAPI
    {
		/// <summary>
		/// The TagMax body string is passed to GetMouvement unchanged, together with the session
		/// configuration, and null is given as the fourth argument.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne le prochain mouvement de la liste")]
		public piu_GestionStock.Metier.Mouvement.MetierEntrer.Mouvement PostMouvement(ContexteReplicateur ctx, WebServiceSession session, [RestApiParam( Location = ParamLocation.Body ), RestApiDoc("Tag Max")] string TagMax)
		{
            return piu_GestionStock.Metier.Mouvement.MetierEntrer.Mouvement.GetMouvement(ctx, session.GetMandatoryData<piu_Systeme.MetaCentral.MetaComportement>("cfg.MetaComportement"), TagMax, null);
        }

		[RestApi]
		[RestApiDoc("Enregistre une nouvelle vente")]
		public void PutVente(ContexteReplicateur ctx, WebServiceSession session, [RestApiParam( Location = ParamLocation.Body ), RestApiDoc("Ticket")] piu_Ventes.MetierDebit.Ticket Ticket)
		{
            piu_Ventes.MetierDebit.Ticket.Importation(ctx, session.GetMandatoryData<piu_Systeme.MetaCentral.MetaComportement>("cfg.MetaComportement"),Ticket);
        }

		/// <summary>
		/// Unlike its neighbours, this import needs no session configuration, and the flag true is
		/// passed as given to ImportationMouvement.
		/// </summary>
		[RestApi]
		[RestApiDoc("Enregistre un nouveau mouvement")]
		public void PutMouvement(ContexteReplicateur ctx, [RestApiParam( Location = ParamLocation.Body ), RestApiDoc("Mouvement")] piu_GestionStock.Metier.Mouvement.MetierEntrer.Mouvement Mouvement)
		{
            piu_GestionStock.Metier.Mouvement.MetierEntrer.Mouvement.ImportationMouvement(ctx, Mouvement , true);
		}

		/// <summary>
		/// The whole list is handed to Passage.Importation in a single call rather than item by
		/// item.
		/// </summary>
		[RestApi]
		[RestApiDoc("Enregistre des passages")]
		public void PutPassage(ContexteReplicateur ctx, WebServiceSession session, [RestApiParam( Location = ParamLocation.Body ), RestApiDoc("Passages")] List<piu_GestionStock.Metier.MetierCompteurPassage.Passage> Passages)
		{
			piu_GestionStock.Metier.MetierCompteurPassage.Passage.Importation(ctx, session.GetMandatoryData<piu_Systeme.MetaCentral.MetaComportement>("cfg.MetaComportement"), Passages);
		}

		[RestApi]
		[RestApiDoc("Force les valeurs de stock")]
		public void PutStock(ContexteReplicateur ctx, WebServiceSession session, [RestApiParam(Location = ParamLocation.Body), RestApiDoc("Stock")] piu_GestionStock.Metier.Mouvement.MetierEntrer.RefStocks Stocks)
		{
			piu_GestionStock.Metier.Mouvement.MetierEntrer.RefStocks.SetStock(ctx, session.GetMandatoryData<piu_Systeme.MetaCentral.MetaComportement>("cfg.MetaComportement"), Stocks);
		}
	}
}

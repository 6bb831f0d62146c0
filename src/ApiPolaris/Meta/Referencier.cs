/*
 * Serves model reference data to clients by delegating to Modele.Load. Two endpoints query by
 * modification date, a previous-call number and a maximum count. A third looks up models by a
 * Gencod string. Each requires an EtatServeur, which is the same type that GetEtatServeur in the
 * Structure API returns.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using EmbeddedHttpServer.Utils;
using RepDaemon.WebService2;
using RepGestionBase;
using WebServiceCore.RestApi;

namespace ApiPolaris.Meta
{
	[RestApiDoc("Les API de Referencier permettent d'interroger référence/modèle de la base.")]
    public class Referencier : IRestAPI
    {
		/// <summary>
		/// Optional arguments reach Load unchanged. A call that supplies none of them asks Load for
		/// DateModif null, NoCritmod null and Limit 10.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne les modèles du Méta")]
		[ return : RestApiDoc("Retourne les modèles du Méta")]
		public List<piu_GestionStock.Metier.Mouvement.MetierModele.Modele> GetModeles(ContexteReplicateur ctx, WebServiceSession session, 
			[RestApiDoc("Etat du serveur")] piu_Systeme.MetaCentral.EtatServeur EtatServeur, 
			[RestApiDoc("La date en UTC de dernière modification doit être supérieur ou égal à DateModif ou tout si c'est null")] DateTime? DateModif = null,
			[RestApiDoc("Numéro de référence du dernier appel")] Int64? NoCritmod = null,
			[RestApiDoc("Nombre de critère manimum par appele")] Int32 Limit = 10)
		{
			return piu_GestionStock.Metier.Mouvement.MetierModele.Modele.Load(ctx, EtatServeur, DateModif, NoCritmod, Limit);
		}

		/// <summary>
		/// Uses the Load overload that takes a Gencod, and the result is still a list rather than a
		/// single model.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne un modèle du Méta")]
		[ return : RestApiDoc("Retourne un modèle du Méta")]
		public List<piu_GestionStock.Metier.Mouvement.MetierModele.Modele> GetModele(ContexteReplicateur ctx, WebServiceSession session,
			[RestApiDoc("Etat du serveur")] piu_Systeme.MetaCentral.EtatServeur EtatServeur,
			[RestApiDoc("Gencod d'une taille")] String Gencod)
		{
			return piu_GestionStock.Metier.Mouvement.MetierModele.Modele.Load(ctx, EtatServeur, Gencod);
		}

		/// <summary>
		/// Makes the same Load call with the same arguments as GetModeles. The only difference is
		/// that EtatServeur is read from the request body instead of being passed as an ordinary
		/// parameter.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne les modèles du Méta")]
		[ return : RestApiDoc("Retourne les modèles du Méta")]
		public List<piu_GestionStock.Metier.Mouvement.MetierModele.Modele> PutModeles(ContexteReplicateur ctx, WebServiceSession session, 
			[RestApiDoc("Etat du serveur"), RestApiParam(Location=ParamLocation.Body)] piu_Systeme.MetaCentral.EtatServeur EtatServeur, 
			[RestApiDoc("La date en UTC de dernière modification doit être supérieur ou égal à DateModif ou tout si c'est null")] DateTime? DateModif = null,
			[RestApiDoc("Numéro de référence du dernier appel")] Int64? NoCritmod = null,
			[RestApiDoc("Nombre de critère manimum par appele")] Int32 Limit = 10)
		{
			return piu_GestionStock.Metier.Mouvement.MetierModele.Modele.Load(ctx, EtatServeur, DateModif, NoCritmod, Limit);
		}	
	}
}

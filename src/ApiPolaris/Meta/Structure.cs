/*
 * Provides the reference structures that clients read: the server state for a licence, and the
 * size grids, classifications, suppliers, collections and diffusion lists. The state comes from
 * MetaCentral.RechercheEtatServeur, using the session's "cfg.MetaComportement" configuration and
 * the licence ID. The EtatServeur it returns is the type that the Referencier model endpoints
 * require as input. The five list endpoints share one shape: an optional DateModif is passed
 * straight to each type's static Load.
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
	[RestApiDoc("Les API de Strutures permettent d'interroger struture de la base.")]
    public class Structure : IRestAPI
    {
		/// <summary>
		/// Only this method in the class reads session data, and the LicenceID string goes to
		/// RechercheEtatServeur as given.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne l'état des mouvements pour une série de magasins")]
		[ return : RestApiDoc("Retourne l'Etat du mouvement pour du Méta pour un Licence")]
		public piu_Systeme.MetaCentral.EtatServeur GetEtatServeur(ContexteReplicateur ctx, WebServiceSession session, 
            [RestApiDoc("Numéro de Licence du client")] String LicenceID)
		{
			return piu_Systeme.MetaCentral.RechercheEtatServeur(ctx, session.GetMandatoryData<piu_Systeme.MetaCentral.MetaComportement>("cfg.MetaComportement"), LicenceID);
		}

		/// <summary>
		/// DateModif defaults to null when the caller omits it, and that null is what Load
		/// receives. The same holds for the other list endpoints below.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne les grilles tailles du Méta")]
		[ return : RestApiDoc("Retourne les grilles tailles du Méta")]
		public List<piu_GestionStock.Metier.BaseSetup.MetierGrilleTaille.GrilleTaille> GetGrilles(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("La date en UTC de dernière modification doit être supérieur ou égal à DateModif ou tout si c'est null")] DateTime? DateModif= null)
		{
			return piu_GestionStock.Metier.BaseSetup.MetierGrilleTaille.GrilleTaille.Load(ctx, DateModif);
		}

		[RestApi]
		[RestApiDoc("Retourne les classifications du Méta")]
		[ return : RestApiDoc("Retourne les classifications du Méta")]
		public List<piu_GestionStock.Metier.BaseSetup.MetierClassification.Classification> GetClassifications(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("La date en UTC de dernière modification doit être supérieur ou égal à DateModif ou tout si c'est null")] DateTime? DateModif= null)
		{
			return piu_GestionStock.Metier.BaseSetup.MetierClassification.Classification.Load(ctx, DateModif);
		}

		[RestApi]
		[RestApiDoc("Retourne les fournisseurs du Méta")]
		[ return : RestApiDoc("Retourne les fournisseurs du Méta")]
		public List<piu_GestionStock.Metier.BaseSetup.MetierFournisseur.Fournisseur> GetFournisseurs(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("La date en UTC de dernière modification doit être supérieur ou égal à DateModif ou tout si c'est null")] DateTime? DateModif= null)
		{
			return piu_GestionStock.Metier.BaseSetup.MetierFournisseur.Fournisseur.Load(ctx, DateModif);
		}

		/// <summary>
		/// Follows the same pattern as the previous three: DateModif goes to Collection.Load
		/// unchanged.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne les collection du Méta")]
		[ return : RestApiDoc("Retourne les collection du Méta")]
		public List<piu_GestionStock.Metier.BaseSetup.MetierCollection.Collection> GetCollections(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("La date en UTC de dernière modification doit être supérieur ou égal à DateModif ou tout si c'est null")] DateTime? DateModif= null)
		{
			return piu_GestionStock.Metier.BaseSetup.MetierCollection.Collection.Load(ctx, DateModif);
		}

		/// <summary>
		/// Diffusion sits under MetierCliDiffusion rather than BaseSetup like the types above, but
		/// it is loaded the same way, with ctx and DateModif.
		/// </summary>
		[RestApi]
		[RestApiDoc("Retourne les listes de diffusion du Méta")]
		[ return : RestApiDoc("Retourne les listes de diffusion du Méta")]
		public List<piu_GestionStock.Metier.MetierCliDiffusion.Diffusion> GetDiffusions(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("La date en UTC de dernière modification doit être supérieur ou égal à DateModif ou tout si c'est null")] DateTime? DateModif= null)
		{
			return piu_GestionStock.Metier.MetierCliDiffusion.Diffusion.Load(ctx, DateModif);
		}		
	}
}

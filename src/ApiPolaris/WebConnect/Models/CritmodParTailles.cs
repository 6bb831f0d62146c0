using RepMetier.Metier.Catalog.Redesign;
using System.Collections.Generic;
using System.ComponentModel;
using Critmod = RepMetier.Metier.Catalog.Redesign.Critmod;
using static RepMetier.Metier.Catalog.Redesign.Searching;
using RepMetier.Redesign;
using WebServiceCore.SQL;
using RepGestionBase;
using Newtonsoft.Json;
using piu_GestionStock.Metier.BaseSetup.MetierSaison;
using piu_GestionStock.Metier.BaseSetup.MetierTaille;
using piu_GestionStock.Metier.BaseSetup.MetierTauxTVA;
using piu_GestionStock.Metier.BaseSetup.MetierTheme;
using piu_GestionStock.Metier.BaseSetup.MetierTypeArticle;
using piu_GestionStock.Metier.BaseSetup.MetierArticleCriteresModele;
using piu_GestionStock.Metier.BaseSetup.MetierCatalogue;
using piu_GestionStock.Metier.BaseSetup.MetierCriteresModele;
using piu_GestionStock.Metier.BaseSetup.MetierCodeRayon;
using piu_GestionStock.Metier.BaseSetup.MetierMagasin;
using piu_GestionStock.Metier.BaseSetup.MetierPromotion;
using piu_GestionStock.Metier.BaseSetup.MetierRelevePrixMagasin;
using piu_GestionStock.Metier.BaseSetup.MetierSoldeMagasin;
using piu_GestionStock.Metier.BaseSetup.MetierStockMagasin;
using piu_GestionStock.Metier.BaseSetup.MetierCritmodModSalarie;

namespace ApiPolaris.WebConnect.Models
{
	/// <summary>
	/// Relevé de stock
	/// </summary>
	[Description("Relevé de stock")]
	public class CritmodParTailles
	{
		#region Propriétés

		/// <summary>
		/// Tailles
		/// </summary>
		[Description("Tailles")]
		public List<ProduitDetailTaille> Tailles = new List<ProduitDetailTaille>();

		#endregion
	}
}

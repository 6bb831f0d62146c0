/*
 * Base class for Produit and ReleveStock that gives each a per-size list; the list starts empty
 * rather than null, so callers can add sizes without a null check.
 */
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.BaseSetup;
using System.Collections.Generic;
using System.ComponentModel;
using TemplateObjet.API;

namespace ApiPolaris.ApiRFID.Models
{
	//***********************Critère/Modèle*******************************
	[Description("Relevé de stock")]
	public class CritmodParTailles
	{
		[Description("Tailles")]
		public List<ProduitDetailTaille> Tailles = new List<ProduitDetailTaille>();
	}
}

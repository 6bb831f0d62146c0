/*
 * Six small product descriptor classes: attribute level, category, classification, brand,
 * collection and season. Each has only a Nom field, with a Description label for its role.
 */
using System.ComponentModel;

namespace ApiPolaris.ApiRFID.Models
{
	[Description("Attribut (niveau) du produit")]
	public class ApiRFIDProductNiveau
	{
		[Description("Nom")]
		public string Nom;
	}

	[Description("Catégorie du produit")]
	public class ApiRFIDProductCategorie
	{
		[Description("Nom")]
		public string Nom;
	}

	[Description("Classification du produit")]
	public class ApiRFIDClassification
	{
		[Description("Nom")]
		public string Nom;
	}

	[Description("Marque du produit")]
	public class ApiRFIDMarque
	{
		[Description("Nom")]
		public string Nom;
	}

	[Description("Collection du produit")]
	public class ApiRFIDProductCollection
	{
		[Description("Nom")]
		public string Nom;
	}

	[Description("Saison du produit")]
	public class ApiRFIDSaison
	{
		[Description("Nom")]
		public string Nom;
	}
}

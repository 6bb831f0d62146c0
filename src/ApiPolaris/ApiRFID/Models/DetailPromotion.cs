/*
 * Describes one detail line of a promotion plan. Price-line columns are read through the promo
 * alias, and product codes through subqueries keyed on the alias a, so the enclosing query must
 * expose both aliases. Code is the primary key, and CodePromotion links the line to its promotion.
 */
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.Stock;
using RepGestionSQL;
using RepGestionSQL.AutoSql;
using System;
using System.ComponentModel;
using APIPolaris.StockServices.Services.API;

namespace ApiPolaris.ApiRFID.Models
{
	[Description("Détail de plan de promotion")]
	public class DetailPromotion : IAutoSql
	{
		/// <summary>
		/// Joins the price-line number and the period with a dash: 120 and 3 give "120-3".
		/// CodePromotion joins the store plan number with the same period, so a line and its
		/// promotion share the period suffix.
		/// </summary>
		[AutoSqlAttribute("CONCAT(promo.no_soldeprix, '-', promo.periode)", "Numéro d'identification du détail de promotion", PK = true)]
		public string Code;

		[AutoSqlAttribute("CONCAT(promo.no_soldemagasin, '-', promo.periode)", "Promotion liée")]
		public string CodePromotion;

		[AutoSqlAttribute("promo.datedebut", "Date de début de l'offre")]
		public DateTime Debut;

		[AutoSqlAttribute("promo.datefin", "Date de fin de l'offre")]
		public DateTime Fin;
		
		/// <summary>
		/// The four code subqueries differ only in c.type (0, 1, 14 or 16). Each trims the codes
		/// linked to the row's variant and size and keeps the smallest, or yields NULL when none
		/// exists.
		/// </summary>
		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 0)",
			"Code barres Polaris du produit concerné (eq à RefEanPolaris)")]
		public string RefProduit;

		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 1)",
			"Code EAN du produit concerné, si existant")]
		public string Ean;

		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 14)",
			"Code GTIN Polaris du produit concerné, si existant")]
		public string GTIN_P;

		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 16)",
			"Code GTIN du produit concerné, si existant")]
		public string GTIN_F;

		[AutoSqlAttribute("promo.pourcentage", "Pourcentage de réduction")]
		public decimal P;

		[AutoSqlAttribute("promo.pvs", "Prix de vente promotionnel, TTC")]
		public decimal PVS;
		[AutoSqlAttribute("promo.t_lastmodif", "Date de dernière modification du détail de promotion")]
		public DateTime DerniereModification;
	}
}

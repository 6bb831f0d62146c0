/*
 * Carries a zone assignment: a zone type (zonemodele or zonecritmod) and an array of barcode and
 * zone pairs. No member has an AutoSqlAttribute.
 */
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.Stock;
using RepCommon;
using RepGestionSQL;
using RepGestionSQL.AutoSql;
using System;
using System.ComponentModel;

namespace ApiPolaris.ApiRFID.Models
{
    public class ZoneX : IAutoSql
    {
		[Description("Type de zone : zonemodele ou zonecritmod (zonetaille n'est pas supportée)")]
		public string TypeZone { get; set; }
		[Description("Liste de code barres")]
		public ZoneBarre[] Barres { get; set; }
	}

	public class ZoneBarre
	{
		[Description("Code barrres")]
		public string GTIN_P;

		[Description("Zone")]
		public string Zone;
	}
}

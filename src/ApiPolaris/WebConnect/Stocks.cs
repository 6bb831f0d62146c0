using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApiPolaris.WebConnect.Models;
using RepCommon;
using RepGestionBase;

namespace ApiPolaris.WebConnect
{
	/// <summary>
	/// Sizes, stock and prices of the web-shop products: the WebConnect form of ApiRFID's Stocks.FillStocksAsync
	/// (same rows and rules, on the WebConnect models, without the RFID link codes).
	/// </summary>
	internal static class Stocks
	{
		/// <summary>
		/// Adds to each product its sizes (labels, codes) and, per size, one entry per store of the channel
		/// (or every store in use): stock available, on order, price with the sale/promotion plans of dateSolde.
		/// </summary>
		internal static async Task FillStocksAsync<T>(ContexteReplicateur ctx, WebConnectConfig cfg, Dictionary<long, T> critmods,
			DateTime? dateSolde = null, bool isSolde = true, bool isPromo = true, bool isInternet = true, bool isMagasin = true, string codePromo = "")
			where T : CritmodParTailles
		{
			if (critmods.Count == 0)
				return;
			string codes(int type) => $"(SELECT ARRAY_ACCUM(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON (c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = {type})";
			var rows = await ctx.SqlListAsync<object[]>($@"SELECT ARRAY[a.no_critmod::text, TRIM(lt.libelle), TRIM(COALESCE(NULLIF(d.libellefour, ''), lt.libelle)), TRIM(d.zonage), mag.code_magasin::text,
					GREATEST(a.stock - a.qrev, 0)::text, a.qtrarep::text, a.cde::text, a.pva::text, returnsolde(a.no_article, {{1}}, {{2}}, {{3}}, {{4}}, {{5}}, {{6}})::text,
					EXISTS (SELECT 1 FROM soldeprix AS sp LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin) LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
						WHERE sp.no_article = a.no_article AND sp.quarantaine = 0 AND sm.quarantaine = 0 AND se.quarantaine = 0 AND CAST({{1}} AS date) BETWEEN sm.date1 AND sm.date_fin AND se.promotion = FALSE)::text,
					mon.code_int_a, a.pa_hc::text, a.pa::text, a.pamp::text, {codes(0)}::text, {codes(1)}::text, {codes(14)}::text, {codes(16)}::text]
				FROM article AS a LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) LEFT JOIN dispotaille AS d ON (d.no_dispotaille = a.no_dispotaille)
					LEFT JOIN magasin AS mag ON (mag.no_magasin = a.no_magasin) LEFT JOIN monnaies AS mon ON (mon.no_monnaies = mag.no_monnaies)
				WHERE a.quarantaine = 0 AND a.no_critmod = ANY({{0}}) AND (CAST({{7}} AS bigint[]) IS NULL AND mag.quarantaine = 0 OR a.no_magasin = ANY({{7}}))
				ORDER BY a.no_critmod, lt.ordre, a.no_magasin",
				critmods.Keys.ToArray(), StringSQL.FormatSQLDate(dateSolde ?? DateTime.Now), isSolde, isPromo, isInternet, isMagasin, codePromo ?? "", cfg.NoMagasins?.ToArray()).ConfigureAwait(false);

			foreach (var r in rows.Select(x => Array.ConvertAll((object[])x, v => v as string)))
			{
				var critmod = critmods[long.Parse(r[0])];
				// Sizes are matched by label: two sizes with the same label make one entry.
				var taille = critmod.Tailles.FirstOrDefault(t => t.Taille == r[1]);
				if (taille == null)
					critmod.Tailles.Add(taille = new ProduitDetailTaille { Taille = r[1], TailleFour = r[2], Zonage = r[3], Refs = Codes(r[15]), Eans = Codes(r[16]), GTIN_P = Codes(r[17]), GTIN_F = Codes(r[18]) });
				decimal pva = decimal.Parse(r[8], System.Globalization.CultureInfo.InvariantCulture), pvs = decimal.Parse(r[9], System.Globalization.CultureInfo.InvariantCulture);
				taille.Magasins.Add(new ProduitDetailMagasin
				{
					CodeMagasin = int.Parse(r[4] ?? "0"),
					Dispo = int.Parse(r[5]),
					ARecevoir = int.Parse(r[6]),
					Cde = int.Parse(r[7]),
					PrixNormalTTC = pva,
					PrixTTC = pvs > 0 ? pvs : pva,
					EnSolde = r[10] == "true" && pvs > 0 && pvs < pva,
					Devise = r[11],
					PCF = decimal.Parse(r[12], System.Globalization.CultureInfo.InvariantCulture),
					DerPA = decimal.Parse(r[13], System.Globalization.CultureInfo.InvariantCulture),
					PAMP = decimal.Parse(r[14], System.Globalization.CultureInfo.InvariantCulture),
				});
			}
		}

		private static string[] Codes(string array) => string.IsNullOrEmpty(array) || array == "{}" ? null : array.Trim('{', '}').Split(',').Select(c => c.Trim('"')).ToArray();
	}
}

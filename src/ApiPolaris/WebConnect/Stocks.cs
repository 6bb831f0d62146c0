using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApiPolaris.WebConnect.Models;
using Newtonsoft.Json;
using RepCommon;
using RepGestionBase;

namespace ApiPolaris.WebConnect
{
	/// <summary>Sizes, stock and prices of the web-shop products, as the RFID stock feed reads them.</summary>
	internal static class Stocks
	{
		/// <summary>
		/// ApiRFID's Stocks.FillStocksAsync on the WebConnect models: the sizes it fills (one entry per store
		/// with stock, price and sale price of dateSolde) are copied over, without the RFID link codes.
		/// </summary>
		internal static async Task FillStocksAsync<T>(ContexteReplicateur ctx, WebConnectConfig cfg, Dictionary<long, T> critmods,
			DateTime? dateSolde, bool isSolde, bool isPromo, bool isInternet, bool isMagasin, string codePromo) where T : CritmodParTailles
		{
			var feed = critmods.ToDictionary(c => c.Key, c => new ApiRFID.Models.CritmodParTailles());
			await ApiRFID.Stocks.FillStocksAsync(ctx, cfg, feed, dateSolde, isSolde, isPromo, isInternet, isMagasin, codePromo).ConfigureAwait(false);
			foreach (var c in feed)
				critmods[c.Key].Tailles.AddRange(JsonConvert.DeserializeObject<List<ProduitDetailTaille>>(JsonConvert.SerializeObject(c.Value.Tailles)));
		}
	}
}

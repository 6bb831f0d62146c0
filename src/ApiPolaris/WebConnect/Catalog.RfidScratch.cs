// TEMPORARY (rfid): stands for the two members of Catalog.cs that Stocks.cs calls, while catalog's
// WebConnect/Catalog.cs is not in the build yet. DELETE this file and its <Compile Include> line in
// Backend.csproj as soon as Catalog.cs is built (its full members replace these).
using ApiCatalog.Model;
using RepGestionBase;
using WebServiceCore.SQL;

namespace ApiPolaris.WebConnect
{
    public partial class Catalog
    {
        internal static PagerConfig AssureDefaultPager(PagerConfig pager, string defaultSort = "DerniereModification")
        {
            pager ??= new PagerConfig();
            if (string.IsNullOrWhiteSpace(pager.Sort)) pager.Sort = defaultSort;
            return pager;
        }

        /// <summary>The variants of the configured stores (and the filter's product numbers), as a subquery.</summary>
        internal static string GetCritmodQueryFromFilter(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, string field, FiltreProduit filter)
        {
            string where = "article.quarantaine = 0 AND critmod.quarantaine = 0";
            if (cfg.NoMagasins != null && cfg.NoMagasins.Count > 0) where += $" AND article.no_magasin IN ({string.Join(", ", cfg.NoMagasins)})";
            if (filter?.NoProduits != null && filter.NoProduits.Length > 0) where += $" AND critmod.no_critmod IN ({string.Join(",", filter.NoProduits)})";
            return $"SELECT DISTINCT {field.Replace("critmod.no_critmod", "article.no_critmod")} FROM article LEFT JOIN critmod ON (critmod.no_critmod = article.no_critmod) WHERE {where}";
        }
    }
}

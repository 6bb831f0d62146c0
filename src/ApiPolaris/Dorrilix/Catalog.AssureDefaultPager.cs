using WebServiceCore.SQL;

namespace ApiPolaris.WebConnect
{
    public partial class Catalog
    {
        /// <summary>
        /// Without an explicit sort, pagination is ordered by a modification date, so paging stays
        /// stable while data changes (as Stocks.AssureDefaultPager).
        /// </summary>
        internal static PagerConfig AssureDefaultPager(PagerConfig pager, string defaultSort = "DerniereModification")
        {
            if (pager == null)
                pager = new PagerConfig();

            if (pager.Sort == null || pager.Sort.Trim() == "")
                pager.Sort = defaultSort;

            return pager;
        }
    }
}

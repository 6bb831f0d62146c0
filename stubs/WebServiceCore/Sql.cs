// Stand-in for the missing WebServiceCore library: only the members this back end calls.
using System.Collections.Generic;

namespace WebServiceCore.SQL
{
    /// <summary>A page of items with the cursors of the pages around it.</summary>
    public class PagedResult<T>
    {
        public List<T> Items { get; set; } = new List<T>();
        public long TotalItems { get; set; }
        public PagerConfig Pager { get; set; }
        public PagerConfig PagerPrevious { get; set; }
        public PagerConfig PagerNext { get; set; }
    }

    /// <summary>Where a page starts (From), its size (Nb, negative backwards), its sort and whether to count.</summary>
    public class PagerConfig
    {
        public string From { get; set; }
        public int Nb { get; set; } = 50;
        public string Sort { get; set; }
        public bool TI { get; set; }
        public PagerConfig Clone() => (PagerConfig)MemberwiseClone();
        public static PagerConfig All => new PagerConfig { Nb = 2147483640 };
    }
}

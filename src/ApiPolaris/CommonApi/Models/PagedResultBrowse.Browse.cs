using System.Collections.Generic;
using WebServiceCore.SQL;

namespace ApiPolaris.CommonApi.Models
{
    /// <summary>The totals and sub-criteria a browse adds to its page.</summary>
    public partial class PagedResultBrowse
    {
        public PageTotaux TotalInit { get; set; }
        public PageTotaux TotalMvt { get; set; }
        public PageTotaux Total { get; set; }
        public List<SousCritere> SousCriteres { get; set; } = new List<SousCritere>();
        public void AddItemSousCritere(SousCritere sousCritere) => SousCriteres.Add(sousCritere);
    }

    /// <summary>A row's link tag, tariff, level and extra numbers.</summary>
    public partial class Pageligne
    {
        public string Tag { get; set; }
        public long? No_tarif { get; set; }
        public int Niveau { get; set; }
        public Dictionary<object, object> Champ { get; set; }
    }

    /// <summary>Totals by column index, in units and in sales units.</summary>
    public class PageTotaux
    {
        public Dictionary<int, double> Totaux { get; set; }
        public Dictionary<int, double> TotauxUe { get; set; }
    }

    /// <summary>A sub-criterion of a list, with the pager that opens it.</summary>
    public class SousCritere
    {
        public string Type { get; set; }
        public string Titre { get; set; }
        public PagerConfig Pager { get; set; }
    }
}

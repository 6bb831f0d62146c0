// Stand-in for the missing piu_GestionStock library (mini-sheet fields): only the members this back end calls.
// A field either shows a column of the sheet's query (indexData/indexFormat), splits a line into values
// (Groups type Eclatement, Valeurs = column indexes), or, as Reference, gives the line its detail group read
// by the group's own query (Requete/Where, same placeholders as the sheet's).
namespace piu_GestionStock.Metier.BaseSetup.CommonApi.Models
{
    public enum GroupChampMiniFiche { Aucun, Eclatement, Detail }

    public class GroupMiniFiche
    {
        public GroupChampMiniFiche Type { get; set; }
        public string Requete { get; set; }
        public string Where { get; set; }
        public int indexGroup { get; set; } = -1;
        public string LibeleAffichage { get; set; } = "libelle";
        public bool IsDiffOnly { get; set; }

        public static bool operator ==(GroupMiniFiche g, GroupChampMiniFiche t) => (g?.Type ?? GroupChampMiniFiche.Aucun) == t;
        public static bool operator !=(GroupMiniFiche g, GroupChampMiniFiche t) => !(g == t);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ConfigValeursMiniFiche
    {
        public string TypeResult { get; set; }
        public string Format { get; set; }
    }

    public partial class ChampMiniFiche
    {
        public bool Reference { get; set; }
        public GroupMiniFiche Groups { get; set; }
        public int[] Valeurs { get; set; } = new int[0];
        public ConfigValeursMiniFiche ConfigValeurs { get; set; } = new ConfigValeursMiniFiche();
        public int indexData { get; set; } = -1;
        public int indexFormat { get; set; } = -1;
        public bool IgnoreLeParamtrageAffichage { get; set; }
        public bool ForceAffichage { get; set; }
    }
}

// Stand-in for the missing piu_Referencier library (model import structures): only the members this back end calls.
namespace piu_Referencier.Importateur
{
    public static partial class IModeleNew
    {
        /// <summary>A reference to a record, with its supplier and shop labels.</summary>
        public partial class GroupRef
        {
            public long? No { get; set; }
            public string LibelleFourn { get; set; }
            public string LibellePolaris { get; set; }
        }
    }
}

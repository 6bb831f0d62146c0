// Stand-in for the missing RepCommon library: only the members this back end calls.
namespace RepCommon
{
    /// <summary>What a partner connector works with: the prefix of its external references and its store.</summary>
    public class DorrilixConfig
    {
        public string Prefix { get; set; }
        public long NoMagasin { get; set; }
    }

    /// <summary>Quarantine state of a row (column quarantaine).</summary>
    public enum TypeQuarantaine { Aucune = 0, Marquée_Pour_Suppression = 1, QuarantaineTest = 2 }
}

// Stand-in for the missing RepCommon library: only the members this back end calls.
namespace RepCommon
{
    /// <summary>What a partner connector works with: the prefix of its external references and its store.</summary>
    public class DorrilixConfig
    {
        public string Prefix { get; set; }
        public long NoMagasin { get; set; }
    }

}

// Stand-in for the missing RepCommon library: only the members this back end calls.
namespace RepCommon
{
    /// <summary>Photo sizes served, smallest first (compared with &gt;).</summary>
    public enum PhotoSize { SMALL, MEDIUM, LARGE, ORIGINAL }

    /// <summary>Use of a photo: 0 both, 1 purchase, 2 web (the catalogue SQL reads photo.typemedia so).</summary>
    public enum TypeMedia { Defaut = 0, Achat = 1, Web = 2, tm_All = 99 }
}

// Stand-in for the missing VReport library: only the members this back end calls.
namespace VReport
{
    /// <summary>A rendered document (imported under an alias, not used further).</summary>
    public class Document { }
}

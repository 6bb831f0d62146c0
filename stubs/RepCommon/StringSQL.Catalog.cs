// Stand-in for the missing RepCommon library: only the members this back end calls.
namespace RepCommon
{
    public static partial class StringSQL
    {
        /// <summary>The text made safe inside a quoted SQL literal.</summary>
        public static string AddSlash(this string s) => s?.Replace("'", "''");
    }
}

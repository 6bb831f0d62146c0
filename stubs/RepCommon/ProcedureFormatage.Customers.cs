// Stand-in for the missing RepCommon library (display formats): only the members this back end calls.
namespace RepCommon
{
    public static partial class ProcedureFormatage
    {
        /// <summary>A number as shown on documents (ticket, debit): 8 digits at least.</summary>
        public static string PCode(long no) => no.ToString("D8");
    }
}

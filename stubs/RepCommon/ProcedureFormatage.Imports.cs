// Stand-in for the missing RepCommon library (display formats): only the members this back end calls.
using System;
using RepGestionBase;

namespace RepCommon
{
    public static partial class ProcedureFormatage
    {
        /// <summary>A document code as shown to users: "NUR-sequence" (the code is (sequence &lt;&lt; 14) | NUR).</summary>
        public static string PCode(UserParams up, object unused, long code) => $"{code & 16383}-{code >> 14:000000}";
    }
}

// Stand-in for the missing RepCommon library (display formats): only the members this back end calls.
using System;
using RepGestionBase;

namespace RepCommon
{
    public static partial class ProcedureFormatage
    {
        /// <summary>A document code as shown to users: the number on 6 digits at least.</summary>
        public static string PCode(UserParams up, object unused, long code) => code.ToString("000000");
    }
}

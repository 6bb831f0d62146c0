// Stand-in for the missing RepCommon library (display formats): only the members this back end calls.
using System;
using System.Linq;
using RepGestionBase;

namespace RepCommon
{
    public static partial class ProcedureFormatage
    {
        /// <summary>A shop as shown: "code - name - town".</summary>
        public static string PMagasin(UserParams up, object unused, object ordre, object code, object nom, object ville, object societe)
            => string.Join(" - ", new[] { code, nom, ville }.Select(v => Convert.ToString(v)?.Trim()).Where(v => !string.IsNullOrEmpty(v)));

        /// <summary>The 5 columns PMagasin takes, for a shop table alias: order, code, name, town, company name.</summary>
        public static string ChampSqlMagasin(string alias)
            => $"{alias}.ordermagasin, {alias}.code_magasin, {alias}.nom, {alias}.ville, (SELECT s.nom FROM societe s WHERE s.no_societe = {alias}.no_societe)";
    }
}

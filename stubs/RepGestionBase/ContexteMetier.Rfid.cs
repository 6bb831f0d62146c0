// Stand-in for the missing RepGestionBase library (data context): only the members this back end calls.
using System;
using System.Data.Common;

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>Each row of a query whose {n} placeholders are parameters.</summary>
        internal void ForEach(string sql, Action<DbDataReader> onRow, params object[] args) => SqlRows(sql, r => onRow(r.DataReader), args);
    }
}

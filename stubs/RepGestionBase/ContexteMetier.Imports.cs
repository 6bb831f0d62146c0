// Stand-in for the missing RepGestionBase library (data context): only the members this back end calls.
using System;
using RepGestionSQL;

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>Each row of a query whose {n} placeholders are parameters, read as SQLReader reads them.</summary>
        internal void SqlRows(string sql, Action<SQLReaderResult> onRow, params object[] args)
        {
            using var cmd = Command(sql, args);
            using var reader = cmd.ExecuteReader();
            var row = new SQLReaderResult(new DataVega(reader));
            while (reader.Read()) onRow(row);
        }
    }
}

// Stand-in for the missing piu_Clients library: only the members this back end calls.
using System;
using System.Collections.Generic;
using RepGestionBase;
using WebServiceCore.SQL;

namespace piu_Clients
{
    /// <summary>Runs a SELECT a page at a time: sort by a member name (mapped to a column), From = offset, Nb = size.</summary>
    internal static class Pages
    {
        public static PagedResult<T> Run<T>(ContexteMetier ctx, string sql, List<object> args, Dictionary<string, string> sorts, PagerConfig pager, Func<DataVega, T> read)
        {
            pager ??= new PagerConfig();
            string sort = pager.Sort ?? "";
            bool desc = sort.StartsWith("-");
            if (!sorts.TryGetValue(sort.TrimStart('-', '+'), out string column))
                foreach (var c in sorts.Values) { column = c; break; }
            long.TryParse(pager.From, out long from);
            int nb = Math.Abs(pager.Nb == 0 ? 50 : pager.Nb);
            var result = new PagedResult<T> { Pager = pager };
            if (pager.TI)
                result.TotalItems = ctx.SqlGet<long>("SELECT count(*) FROM (" + sql + ") t", args.ToArray());
            using (var cmd = ctx.Command(sql + " ORDER BY " + column + (desc ? " DESC" : "") + ", 1 LIMIT " + nb + " OFFSET " + from, args.ToArray()))
            using (var reader = cmd.ExecuteReader())
            {
                var row = new DataVega(reader);
                while (reader.Read()) result.Items.Add(read(row));
            }
            if (result.Items.Count == nb)
            {
                result.PagerNext = pager.Clone();
                result.PagerNext.From = (from + nb).ToString();
            }
            if (from > 0)
            {
                result.PagerPrevious = pager.Clone();
                result.PagerPrevious.From = Math.Max(0, from - nb).ToString();
            }
            return result;
        }

        /// <summary>A column value or the type's default for SQL NULL.</summary>
        public static T Get<T>(this DataVega r, string name)
        {
            object v = r.GetValue(name);
            return ContexteMetier.Convert<T>(v is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : v);
        }
    }
}

// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using RepGestionBase;
using WebServiceCore.SQL;

namespace piu_GestionStock.Metier.BaseSetup
{
    /// <summary>
    /// Runs a web-shop list: the rows of a SELECT whose columns are aliased to the item's member names,
    /// kept when their key is in the given list or subquery, changed after a date, sorted and paged
    /// (PagerConfig.From is the offset of the page).
    /// </summary>
    internal static class WebConnectLoader
    {
        internal static async Task<PagedResult<T>> LoadAsync<T>(ContexteMetier ctx, string select, string key, string keys, long noSite, DateTime? since, PagerConfig pager, string where = null) where T : new()
        {
            pager = pager ?? new PagerConfig();
            var members = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
                .Concat(typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite)).ToList();
            var conditions = new List<string>();
            if (keys != null) conditions.Add($"{key} IN ({keys})");
            if (where != null) conditions.Add(where);
            string inner = select + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "");
            string outer = $"FROM ({inner}) AS q WHERE (CAST(@since AS timestamp) IS NULL OR q.\"DerniereModification\" > @since)";

            var order = new List<string>();
            foreach (var part in (pager.Sort ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var words = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string name = words[0].TrimStart('-', '+');
                var m = members.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (m == null) continue;
                bool desc = words[0].StartsWith("-") || (words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase));
                order.Add($"q.\"{m.Name}\"{(desc ? " DESC" : "")}");
            }
            order.Add($"q.\"{members[0].Name}\"");
            long offset = long.TryParse(pager.From, out var o) && o > 0 ? o : 0;
            int nb = Math.Abs(pager.Nb) > 0 ? Math.Abs(pager.Nb) : 50;

            var result = new PagedResult<T> { Pager = pager };
            using (var cmd = ctx.Command($"SELECT count(*) {outer}"))
            {
                Parameters(cmd, noSite, since);
                result.TotalItems = Convert.ToInt64(await cmd.ExecuteScalarAsync());
            }
            using (var cmd = ctx.Command($"SELECT q.* {outer} ORDER BY {string.Join(", ", order)} LIMIT {nb} OFFSET {offset}"))
            {
                Parameters(cmd, noSite, since);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var item = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var m = members.FirstOrDefault(x => x.Name == reader.GetName(i));
                        if (m == null || reader.IsDBNull(i)) continue;
                        var type = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
                        var value = reader.GetValue(i);
                        var u = Nullable.GetUnderlyingType(type) ?? type;
                        if (!u.IsInstanceOfType(value)) value = Convert.ChangeType(value, u);
                        if (m is FieldInfo fi) fi.SetValue(item, value); else ((PropertyInfo)m).SetValue(item, value);
                    }
                    result.Items.Add(item);
                }
            }
            if (offset > 0) result.PagerPrevious = new PagerConfig { From = Math.Max(0, offset - nb).ToString(), Nb = nb, Sort = pager.Sort };
            if (offset + result.Items.Count < result.TotalItems) result.PagerNext = new PagerConfig { From = (offset + result.Items.Count).ToString(), Nb = nb, Sort = pager.Sort };
            return result;
        }

        private static void Parameters(Npgsql.NpgsqlCommand cmd, long noSite, DateTime? since)
        {
            cmd.Parameters.AddWithValue("site", noSite);
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("since", NpgsqlTypes.NpgsqlDbType.Timestamp) { Value = (object)since ?? DBNull.Value });
        }

        /// <summary>The common columns of a coded list (no, code, label, change date) from table t.</summary>
        internal static string Simple(string table, string no) =>
            $"SELECT t.{no} AS \"No\", t.code AS \"Code\", t.libelle AS \"Libelle\", t.t_lastmodif AS \"DerniereModification\" FROM {table} AS t";
    }
}

// Stand-in for the missing RepGestionSQL library (AutoSql queries): only the members this back end calls.
// An IAutoSql class lists its columns with [AutoSql("expression")]. In an expression, {table} is the alias that
// table has in the query's FROM, @@Member the expression of another member (or a custom macro), and %1 the
// Arg1 of the member holding a nested IAutoSql object.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RepGestionBase;
using WebServiceCore.SQL;

namespace RepGestionSQL.AutoSql
{
    /// <summary>Marks a class read by AutoSql queries.</summary>
    public interface IAutoSql { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AutoSqlAttribute : Attribute
    {
        public AutoSqlAttribute() { }
        public AutoSqlAttribute(string sql, string description = null) { Sql = sql; Description = description; }
        public string Sql { get; set; }
        public string Description { get; set; }
        public bool PK { get; set; }
        public string Arg1 { get; set; }
        public bool Aggregate { get; set; }
    }

    /// <summary>A query over FROM/WHERE (optionally grouped) whose columns are T's AutoSql members.</summary>
    public class AutoSqlQuery<T> where T : new()
    {
        internal class Column
        {
            public string Alias;
            public string Sql;
            public MemberInfo Member;
            public MemberInfo Parent;
            public bool PK;
        }

        private readonly Dictionary<string, string> macros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<Column> Columns = new List<Column>();
        internal string From, Where, Having, GroupBy, OrderBy, Extra;
        internal Action<T, IDataReader> OnRow;

        public AutoSqlQuery(string from, string where, string having = null, string groupBy = null, string orderBy = "", string distinct = null, string extraColumns = null, Action<T, IDataReader> onRow = null)
        {
            From = from; Where = where; Having = having; GroupBy = groupBy; OrderBy = orderBy; Extra = extraColumns; OnRow = onRow;
            foreach (Match m in Regex.Matches(" " + from, @"(?:^\s|\bJOIN\s+|,\s*)(\w+)(?:\s+AS)?\s+(?!ON\b|USING\b|LEFT\b|RIGHT\b|FULL\b|INNER\b|JOIN\b|WHERE\b)(\w+)", RegexOptions.IgnoreCase))
                aliases[m.Groups[1].Value] = m.Groups[2].Value;
            AddColumns(typeof(T), null, null, "");
        }

        private void AddColumns(Type type, MemberInfo parent, string arg1, string prefix)
        {
            foreach (var m in type.GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(x => x is FieldInfo || x is PropertyInfo))
            {
                var a = m.GetCustomAttribute<AutoSqlAttribute>();
                if (a == null) continue;
                var t = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
                if (a.Sql == null && typeof(IAutoSql).IsAssignableFrom(t)) { AddColumns(t, m, a.Arg1, m.Name + "."); continue; }
                Columns.Add(new Column { Alias = prefix + m.Name, Sql = a.Sql.Replace("%1", arg1 ?? ""), Member = m, Parent = parent, PK = a.PK && parent == null });
            }
        }

        public void SetCustomMacro(string name, string value) => macros[name] = value;

        /// <summary>The SQL with its macros replaced.</summary>
        internal string Expand(string sql, int depth = 0)
        {
            if (string.IsNullOrEmpty(sql) || depth > 10) return sql;
            sql = Regex.Replace(sql, @"\{(\w+)\}", m => aliases.TryGetValue(m.Groups[1].Value, out var a) ? a : m.Groups[1].Value);
            return Regex.Replace(sql, @"@@(\w+)", m =>
            {
                if (macros.TryGetValue(m.Groups[1].Value, out var v)) return v;
                var c = Columns.FirstOrDefault(x => x.Alias.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                return c == null ? m.Value : "(" + Expand(c.Sql, depth + 1) + ")";
            });
        }

        internal string Body => $" FROM {Expand(From)}" + (string.IsNullOrWhiteSpace(Where) ? "" : $" WHERE {Expand(Where)}")
            + (string.IsNullOrWhiteSpace(GroupBy) ? "" : $" GROUP BY {Expand(GroupBy)}") + (string.IsNullOrWhiteSpace(Having) ? "" : $" HAVING {Expand(Having)}");

        internal string Select => "SELECT " + string.Join(", ", Columns.Select(c => $"{Expand(c.Sql)} AS \"{c.Alias}\"")) + (string.IsNullOrWhiteSpace(Extra) ? "" : ", " + Expand(Extra));

        internal T Read(IDataReader r)
        {
            var item = new T();
            var nested = new Dictionary<MemberInfo, object>();
            foreach (var c in Columns)
            {
                object target = item;
                if (c.Parent != null)
                {
                    if (!nested.TryGetValue(c.Parent, out target))
                    {
                        var pt = c.Parent is FieldInfo pf ? pf.FieldType : ((PropertyInfo)c.Parent).PropertyType;
                        nested[c.Parent] = target = Activator.CreateInstance(pt);
                        Set(c.Parent, item, target);
                    }
                }
                var v = r.GetValue(r.GetOrdinal(c.Alias));
                if (!(v is DBNull)) Set(c.Member, target, v);
            }
            OnRow?.Invoke(item, r);
            return item;
        }

        private static void Set(MemberInfo m, object target, object value)
        {
            var t = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (!u.IsInstanceOfType(value)) value = Convert.ChangeType(value, u);
            if (m is FieldInfo fi) fi.SetValue(target, value); else ((PropertyInfo)m).SetValue(target, value);
        }
    }

    /// <summary>Runs an AutoSql query one page at a time (PagerConfig.From is the offset; Sort names members, "-X" or "X DESC" backwards).</summary>
    public static class PagedQuery<T> where T : new()
    {
        public static async Task<PagedResult<T>> RunAsync(ContexteMetier ctx, AutoSqlQuery<T> query, PagerConfig pager)
        {
            pager = pager ?? new PagerConfig();
            var order = new List<string>();
            foreach (var part in (pager.Sort ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var words = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var c = query.Columns.FirstOrDefault(x => x.Alias.Equals(words[0].TrimStart('-', '+'), StringComparison.OrdinalIgnoreCase));
                if (c == null) continue;
                bool desc = words[0].StartsWith("-") || (words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase));
                order.Add($"\"{c.Alias}\"{(desc ? " DESC" : "")}");
            }
            if (!string.IsNullOrWhiteSpace(query.OrderBy)) order.Add(query.Expand(query.OrderBy));
            order.AddRange(query.Columns.Where(c => c.PK).Select(c => $"\"{c.Alias}\""));
            if (order.Count == 0) order.Add("1");
            long offset = long.TryParse(pager.From, out var o) && o > 0 ? o : 0;
            int nb = Math.Abs(pager.Nb) > 0 ? Math.Abs(pager.Nb) : 50;

            var result = new PagedResult<T> { Pager = pager };
            using (var cmd = ctx.Command($"SELECT count(*) FROM (SELECT 1{query.Body}) AS q"))
                result.TotalItems = Convert.ToInt64(await cmd.ExecuteScalarAsync());
            using (var cmd = ctx.Command($"{query.Select}{query.Body} ORDER BY {string.Join(", ", order)} LIMIT {nb} OFFSET {offset}"))
            using (var reader = await cmd.ExecuteReaderAsync())
                while (await reader.ReadAsync()) result.Items.Add(query.Read(reader));
            if (offset > 0) result.PagerPrevious = new PagerConfig { From = Math.Max(0, offset - nb).ToString(), Nb = nb, Sort = pager.Sort };
            if (offset + result.Items.Count < result.TotalItems) result.PagerNext = new PagerConfig { From = (offset + result.Items.Count).ToString(), Nb = nb, Sort = pager.Sort };
            return result;
        }
    }
}

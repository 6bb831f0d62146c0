// Stand-in for the missing RepGestionSQL library (AutoSql: models mapped to SQL by attributes, paged queries): only the members this back end calls.
// {table} in an expression is the alias that table has in the FROM clause, {0} the Arg1 of the member holding a
// nested IAutoSql object; @@Member is the expression of
// that member (or a macro given with SetCustomMacro). Each column is named after its member; the pager's From is the offset of the page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;
using RepGestionBase;
using WebServiceCore.SQL;

namespace RepGestionSQL.AutoSql
{
    /// <summary>Marks a model whose [AutoSql] members are read from SQL.</summary>
    public interface IAutoSql { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AutoSqlAttribute : Attribute
    {
        public AutoSqlAttribute() { }
        public AutoSqlAttribute(string field) { Field = field; }
        public AutoSqlAttribute(string field, string description) { Field = field; Description = description; }
        /// <summary>SQL expression of the member; null for a nested IAutoSql member.</summary>
        public string Field { get; set; }
        public string Description { get; set; }
        public bool PK { get; set; }
        public bool Aggregate { get; set; }
        /// <summary>Replaces {0} in the expressions of a nested member.</summary>
        public string Arg1 { get; set; }
    }

    /// <summary>A query over a FROM clause whose columns come from the [AutoSql] members of T.</summary>
    public class AutoSqlQuery<T> where T : new()
    {
        internal class Column
        {
            public string Name;
            public string Expr;
            public bool PK;
            public bool Aggregate;
            public MemberInfo Member;
            public List<MemberInfo> Path = new List<MemberInfo>();
        }

        public string From { get; set; }
        public string Where { get; set; }
        public string OrderBy { get; set; }
        public string GroupBy { get; set; }
        public string Having { get; set; }
        public string Join { get; set; }
        public string ExtraSelect { get; set; }
        public Action<T, IDataReader> OnRow { get; set; }
        /// <summary>Values of the @name parameters the clauses use.</summary>
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
        private readonly Dictionary<string, string> macros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> aliases;
        internal List<Column> Columns { get; }

        public AutoSqlQuery(string from, string where, string orderBy = null, string groupBy = null, string having = "", string join = "",
            string extraSelect = null, Action<T, IDataReader> onRow = null)
        {
            From = from; Where = where; OrderBy = orderBy; GroupBy = groupBy; Having = having; Join = join;
            ExtraSelect = extraSelect; OnRow = onRow;
            Columns = new List<Column>();
            AddColumns(typeof(T), new List<MemberInfo>(), null);
        }

        public void SetCustomMacro(string name, string value) => macros[name] = value;

        private void AddColumns(Type type, List<MemberInfo> path, string arg1)
        {
            foreach (var m in type.GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(x => x is FieldInfo || x is PropertyInfo))
            {
                var a = m.GetCustomAttribute<AutoSqlAttribute>();
                if (a == null) continue;
                var mt = MemberType(m);
                var p = new List<MemberInfo>(path) { m };
                if (a.Field == null)
                {
                    if (typeof(IAutoSql).IsAssignableFrom(mt)) AddColumns(mt, p, a.Arg1 ?? arg1);
                    continue;
                }
                Columns.Add(new Column { Name = string.Join(".", p.Select(x => x.Name)), Expr = arg1 != null ? a.Field.Replace("{0}", arg1) : a.Field, PK = a.PK && path.Count == 0, Aggregate = a.Aggregate, Member = m, Path = p });
            }
        }

        internal static Type MemberType(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        /// <summary>{table} becomes its alias in the FROM clause, @@Name the member's expression or a macro.</summary>
        public string Expand(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            if (aliases == null)
            {
                aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match t in Regex.Matches(" " + From + " " + Join, @"(?:^\s|\bJOIN\s)\s*([A-Za-z_]\w*)(?:\s+(?:AS\s+)?(?!(?:LEFT|RIGHT|INNER|FULL|CROSS|JOIN|ON|USING|WHERE|NATURAL)\b)([A-Za-z_]\w*))?", RegexOptions.IgnoreCase))
                    if (!aliases.ContainsKey(t.Groups[1].Value))
                        aliases[t.Groups[1].Value] = t.Groups[2].Success ? t.Groups[2].Value : t.Groups[1].Value;
            }
            for (int i = 0; i < 5 && sql.Contains("@@"); i++)
                sql = Regex.Replace(sql, @"@@(\w+)", m =>
                {
                    if (macros.TryGetValue(m.Groups[1].Value, out var v)) return v;
                    var c = Columns.FirstOrDefault(x => x.Name.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) || x.Member.Name.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                    return c != null ? "(" + c.Expr + ")" : m.Value;
                });
            return Regex.Replace(sql, @"\{([A-Za-z_]\w*)\}", m => aliases.TryGetValue(m.Groups[1].Value, out var a) ? a : m.Groups[1].Value);
        }

        /// <summary>ORDER BY of a pager sort ("Member", "Member DESC", "-Member", comma separated), then the key.</summary>
        internal string Order(string sort)
        {
            var parts = new List<string>();
            foreach (var raw in (sort ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string name = raw, dir = "ASC";
                if (name.StartsWith("-")) { name = name.Substring(1); dir = "DESC"; }
                name = name.TrimStart('+');
                var w = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length > 1) { name = w[0]; dir = w[1].ToUpperInvariant() == "DESC" ? "DESC" : "ASC"; }
                var c = Columns.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (c != null) parts.Add(Expand(c.Expr) + " " + dir);
            }
            if (!string.IsNullOrEmpty(OrderBy)) parts.Add(Expand(OrderBy));
            foreach (var c in Columns.Where(x => x.PK)) parts.Add(Expand(c.Expr));
            return parts.Count == 0 ? "" : " ORDER BY " + string.Join(", ", parts);
        }

        internal string Body()
        {
            string sql = " FROM " + From + (string.IsNullOrEmpty(Join) ? "" : " " + Join);
            if (!string.IsNullOrWhiteSpace(Where)) sql += " WHERE " + Where;
            if (!string.IsNullOrWhiteSpace(GroupBy)) sql += " GROUP BY " + GroupBy;
            if (!string.IsNullOrWhiteSpace(Having)) sql += " HAVING " + Having;
            return Expand(sql);
        }

        internal string Select()
        {
            var cols = Columns.Select(c => Expand(c.Expr) + " AS \"" + c.Name + "\"").ToList();
            if (!string.IsNullOrWhiteSpace(ExtraSelect)) cols.Add(Expand(ExtraSelect));
            return "SELECT " + (cols.Count == 0 ? "1" : string.Join(", ", cols));
        }

        internal NpgsqlCommand Command(string sql, NpgsqlConnection cnx)
        {
            var cmd = new NpgsqlCommand(sql, cnx);
            foreach (var p in Parameters) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            return cmd;
        }

        internal T Read(IDataReader reader)
        {
            var obj = new T();
            for (int i = 0; i < Columns.Count; i++)
            {
                object target = obj;
                var path = Columns[i].Path;
                for (int j = 0; j < path.Count - 1; j++)
                {
                    var inner = Get(path[j], target);
                    if (inner == null) { inner = Activator.CreateInstance(MemberType(path[j])); Set(path[j], target, inner); }
                    target = inner;
                }
                var m = path[path.Count - 1];
                Set(m, target, ConvertValue(reader.GetValue(i), MemberType(m)));
            }
            OnRow?.Invoke(obj, reader);
            return obj;
        }

        private static object Get(MemberInfo m, object o) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        private static void Set(MemberInfo m, object o, object v)
        {
            if (m is FieldInfo f) f.SetValue(o, v);
            else if (((PropertyInfo)m).CanWrite) ((PropertyInfo)m).SetValue(o, v);
        }

        internal static object ConvertValue(object value, Type t)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (value == null || value is DBNull) return t.IsValueType && u == t ? Activator.CreateInstance(t) : null;
            if (u.IsInstanceOfType(value)) return value;
            if (u == typeof(string)) return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (u.IsEnum) return Enum.ToObject(u, Convert.ToInt64(value));
            if (u.IsArray && value is Array arr)
            {
                var e = u.GetElementType();
                var res = Array.CreateInstance(e, arr.Length);
                for (int i = 0; i < arr.Length; i++) res.SetValue(ConvertValue(arr.GetValue(i), e), i);
                return res;
            }
            if (u.IsGenericType && value is Array list && typeof(IList).IsAssignableFrom(u))
            {
                var l = (IList)Activator.CreateInstance(u);
                foreach (var x in list) l.Add(ConvertValue(x, u.GetGenericArguments()[0]));
                return l;
            }
            if (u == typeof(bool) && value is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(value, u, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Runs an AutoSqlQuery one page at a time.</summary>
    public static class PagedQuery<T> where T : new()
    {
        public static async Task<PagedResult<T>> RunAsync(ContexteMetier ctx, AutoSqlQuery<T> query, PagerConfig pager)
        {
            pager ??= new PagerConfig();
            long offset = long.TryParse(pager.From, out var o) && o > 0 ? o : 0;
            int nb = pager.Nb == 0 ? 50 : pager.Nb;
            if (nb < 0) { nb = -nb; offset = Math.Max(0, offset - nb); }
            var result = new PagedResult<T> { Pager = pager };
            var cnx = (NpgsqlConnection)await ctx.GetDbConnectionAsync().ConfigureAwait(false);
            string body = query.Body();
            using (var cmd = query.Command(query.Select() + body + query.Order(pager.Sort) + " LIMIT " + nb + " OFFSET " + offset, cnx))
            using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await reader.ReadAsync().ConfigureAwait(false))
                    result.Items.Add(query.Read(reader));
            using (var cmd = query.Command("SELECT count(*) FROM (SELECT 1" + body + ") AS t", cnx))
                result.TotalItems = Convert.ToInt64(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
            if (offset + result.Items.Count < result.TotalItems)
            {
                result.PagerNext = pager.Clone();
                result.PagerNext.From = (offset + nb).ToString(CultureInfo.InvariantCulture);
                result.PagerNext.Nb = nb;
            }
            if (offset > 0)
            {
                result.PagerPrevious = pager.Clone();
                result.PagerPrevious.From = Math.Max(0, offset - nb).ToString(CultureInfo.InvariantCulture);
                result.PagerPrevious.Nb = nb;
            }
            return result;
        }
    }
}

// Stand-in for the missing Filters library: only the members this back end calls.
// A filter keeps, per key (an SQL expression), the values included; SQLFilter is their conjunction.
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;

namespace Filters
{
    public enum QuarantineState { NotQuarantaines, Exclusif, All }

    public enum FilterDateData { Tous, Aujourdhui, Hier, SemaineEnCours, MoisEnCours, AnneeEnCours, AnneeX, Perso }

    public class DateFilterData
    {
        public FilterDateData Mode { get; set; }
        public DateTime? DatePersoDebut { get; set; }
        public DateTime? DatePersoFin { get; set; }
        public int AnneeX { get; set; }
        public DayOfWeek PremierJourDeLaSemaine { get; set; } = DayOfWeek.Monday;

        /// <summary>The [start, end[ range of the mode, null for all dates.</summary>
        internal (DateTime, DateTime)? Range()
        {
            var today = DateTime.Today;
            switch (Mode)
            {
                case FilterDateData.Aujourdhui: return (today, today.AddDays(1));
                case FilterDateData.Hier: return (today.AddDays(-1), today);
                case FilterDateData.SemaineEnCours:
                    var d = today;
                    while (d.DayOfWeek != PremierJourDeLaSemaine) d = d.AddDays(-1);
                    return (d, d.AddDays(7));
                case FilterDateData.MoisEnCours: return (new DateTime(today.Year, today.Month, 1), new DateTime(today.Year, today.Month, 1).AddMonths(1));
                case FilterDateData.AnneeEnCours: return (new DateTime(today.Year, 1, 1), new DateTime(today.Year + 1, 1, 1));
                case FilterDateData.AnneeX: return (new DateTime(AnneeX, 1, 1), new DateTime(AnneeX + 1, 1, 1));
                case FilterDateData.Perso: return (DatePersoDebut ?? DateTime.MinValue, (DatePersoFin ?? DateTime.MaxValue.AddDays(-1)).Date.AddDays(1));
                default: return null;
            }
        }
    }

    public class RawFilter
    {
        public string Key { get; set; }
        public HashSet<string> Values { get; } = new HashSet<string>();
    }

    public class DateFilter : RawFilter
    {
        public DateFilterData Date { get; } = new DateFilterData();
    }

    public class UserFilterComponent
    {
        private readonly Dictionary<string, RawFilter> filters = new Dictionary<string, RawFilter>();
        private readonly HashSet<string> excludedTables = new HashSet<string>();
        private string query;

        public QuarantineState IncludeQuarantineDatas { get; set; }
        public string XMLFilter { get; set; }

        public UserFilterComponent(string xml) { XMLFilter = xml; }

        public Dictionary<string, RawFilter> RAWFilter => filters;

        private RawFilter Get(string key)
        {
            if (!filters.TryGetValue(key, out var f))
                filters[key] = f = key.StartsWith("Date.") ? new DateFilter { Key = key } : new RawFilter { Key = key };
            return f;
        }

        /// <summary>Starts the key with no value included.</summary>
        public void ExcludeAll(string key) => Get(key).Values.Clear();
        public void ExcludeAll(string table, string field, string type) => ExcludeAll(table + "." + field);
        public void Include(string key, string value) => Get(key).Values.Add(value);
        public void Include(string table, string field, string type, string value) => Include(table + "." + field, value);
        public void FixExcludeTable(string[] tables) { foreach (var t in tables) excludedTables.Add(t); }
        public void FixExcludeTable(string table) => excludedTables.Add(table);

        /// <summary>The query the filter applies to: "{key}" in it is replaced by the key's SQL column.</summary>
        public void FilterQuery(string q) => query = q;

        private static string Column(string key)
        {
            string k = key.StartsWith("Date.") ? key.Substring(5) : key;
            return k.Replace("'", "");
        }

        public string SQLFilter
        {
            get
            {
                var parts = new List<string>();
                foreach (var f in filters.Values)
                {
                    if (excludedTables.Any(t => Column(f.Key).StartsWith(t + "."))) continue;
                    if (f is DateFilter df)
                    {
                        var r = df.Date.Range();
                        if (r != null) parts.Add($"({Column(f.Key)} >= '{r.Value.Item1:yyyy-MM-dd}' AND {Column(f.Key)} < '{r.Value.Item2:yyyy-MM-dd}')");
                    }
                    else if (f.Values.Count > 0)
                        parts.Add($"{Column(f.Key)}::text IN ({string.Join(",", f.Values.Select(v => "'" + v.Replace("'", "''") + "'"))})");
                }
                if (!string.IsNullOrEmpty(query) && query.Contains("{0}") && parts.Count > 0) return "(" + query.Replace("{0}", string.Join(" AND ", parts)) + ")";
                return "(" + string.Join(" AND ", parts) + ")";
            }
        }
    }
}

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>A user filter built from its XML definition.</summary>
        public Filters.UserFilterComponent CreateFilter(string xml) => new Filters.UserFilterComponent(xml);
    }
}

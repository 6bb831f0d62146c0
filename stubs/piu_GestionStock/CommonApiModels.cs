// Stand-in for the missing piu_GestionStock library (list, search and mini-sheet definitions): only the members this back end calls.
// A definition is read from XML (embedded resources of the program, or rows of "definitions").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using WebServiceCore.SQL;

namespace piu_GestionStock.Metier.BaseSetup.CommonApi.Models
{
    /// <summary>Something shown only when a user setting allows it.</summary>
    public interface iCondition
    {
        string Condition { get; set; }
    }

    /// <summary>A list: its query, columns, search clauses, filters and paging.</summary>
    /// <remarks>Query placeholders: {0} where, {1} other words, {2} store, {3} pager where, {4} NUR, {5} link no, {6} option, {7} profile, {8} alternate sort, {9} json columns.</remarks>
    public partial class CategorieBrowse : SerializableXml<CategorieBrowse>
    {
        public List<ColonneBrowse> Colonnes = new List<ColonneBrowse>();
        public List<FiltreBrowse> Filtres = new List<FiltreBrowse>();
        public List<FiltreStatique> FiltresStatique = new List<FiltreStatique>();
        public List<ClassJson> ClassJsons = new List<ClassJson>();
        public List<TorBrowse> Tor = new List<TorBrowse>();
        public string GUID { get; set; }
        public string Libelle { get; set; }
        public string Requete { get; set; }
        public string RequeteTI { get; set; }
        public string[] RequeteTotal { get; set; }
        public string WhereRecherche { get; set; } = "";
        public string WhereSousRecherche { get; set; } = "";
        public string AliasNo { get; set; }
        public string SqlNo { get; set; }
        public string TriDefaut { get; set; }
        public bool ForceTriDefaut { get; set; }
        public int? NbPage { get; set; }
        public bool OneSearch { get; set; }
        public bool Exportable { get; set; } = true;
        public string TableDelete { get; set; }
        public string addWhereFiltreNo { get; set; }

        // The sort and the cursor of the browse running on this thread (a browse reads its rows on its own thread).
        [ThreadStatic] private static List<KeyValuePair<string, string>> curSorted;
        [ThreadStatic] private static string[] lastCursor;
        [ThreadStatic] private static PagerConfig curPager;

        private IEnumerable<ColonneBrowse> All(List<ColonneBrowse> extra) => extra == null ? Colonnes : Colonnes.Concat(extra);

        /// <summary>"+a,-b" into (alias, "sql ASC|DESC") pairs; a negative nb reverses the directions. Numbers the data positions of the columns.</summary>
        public List<KeyValuePair<string, string>> BuildSortColumns(string sort, int nb, List<ColonneBrowse> extra, ref string sortAlterne)
        {
            int index = 0;
            foreach (var c in All(extra)) c.Index = index++;
            var sorted = new List<KeyValuePair<string, string>>();
            foreach (string part in (sort ?? "").Split(','))
            {
                string s = part.Trim();
                if (s == "") continue;
                bool desc = s[0] == '-';
                if (s[0] == '+' || s[0] == '-') s = s.Substring(1);
                if (nb < 0) desc = !desc;
                sorted.Add(new KeyValuePair<string, string>(s, GetColumnsSQL(s, extra) + (desc ? " DESC" : " ASC")));
            }
            sortAlterne = string.Join(", ", sorted.Select(k => k.Value.EndsWith(" ASC") ? k.Value.Substring(0, k.Value.Length - 4) + " DESC" : k.Value.Substring(0, k.Value.Length - 5) + " ASC"));
            curSorted = sorted;
            curPager = new PagerConfig { Nb = Math.Abs(nb), Sort = sort };
            lastCursor = null;
            return sorted;
        }

        public string GetColumnsSQL(string alias, List<ColonneBrowse> extra)
        {
            var c = All(extra).FirstOrDefault(x => x.Alias == alias && !string.IsNullOrEmpty(x.Sql));
            if (c != null) return c.Sql;
            if (alias == AliasNo) return SqlNo;
            throw new Exception($"Tri impossible sur {alias} : propriété inconnue");
        }

        /// <summary>A cursor is the base64 of the JSON array of the sort values of the row it follows.</summary>
        public string[] GetFieldValueFromCursorTag(string cursorTag)
            => JsonConvert.DeserializeObject<string[]>(Encoding.UTF8.GetString(Convert.FromBase64String(cursorTag)));

        public string GetOptions(string option) => (option ?? "").Replace("'", "''");

        public string GetTagFromRow(SQLReaderResult row) => row.Has("Tag") ? row.GetValue("Tag")?.ToString() : null;

        private static string Text(object v, string format)
        {
            switch (v)
            {
                case null: return "";
                case DateTime d: return format == "date" || d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case decimal m: return m.ToString(format == "entier" || format == "decimal0" ? "0" : "0.00", CultureInfo.InvariantCulture);
                case double f: return f.ToString(format == "entier" || format == "decimal0" ? "0" : "0.00", CultureInfo.InvariantCulture);
                case bool b: return b ? "1" : "0";
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The cells of a row in data-position order; keeps the row's sort values for the next cursor.</summary>
        public string[] GetColumnsData(SQLReaderResult row, List<ColonneBrowse> extra)
        {
            var cols = All(extra).ToList();
            var datas = new string[cols.Count];
            foreach (var c in cols)
            {
                if (c.IndexAlias == null || c.IndexAlias < 0) c.IndexAlias = row.Has(c.Alias) ? row.DataReader.GetOrdinal(c.Alias) : -2;
                if (c.Index >= 0 && c.Index < datas.Length) datas[c.Index] = c.IndexAlias >= 0 ? Text(row.GetValue(c.Alias), c.Format) : "";
            }
            if (curSorted != null) lastCursor = curSorted.Select(k => row.Has(k.Key) ? CursorValue(row.GetValue(k.Key)) : null).ToArray();
            return datas;
        }

        private static string CursorValue(object v) => v switch
        {
            null => null,
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        /// <summary>The pager of the page after the last row read (next), or of a sub-criterion's first page.</summary>
        public PagerConfig newpager(SQLReaderResult row, bool next, int ind = -1)
        {
            var p = new PagerConfig { Nb = curPager?.Nb ?? 50, Sort = curPager?.Sort };
            if (next && lastCursor != null) p.From = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(lastCursor)));
            if (!next && ind >= 0) p.Sort = row.GetStr("Colonne" + ind + "_Sql");
            return p;
        }

        /// <summary>The columns to show: userCols ("+a,-b,…", then "§" and the sort) gives their order and visibility.</summary>
        public List<PageColonne> GetColonnePages(ContexteReplicateur ctx, string userCols, long noMagasin, List<ColonneBrowse> extra)
        {
            string[] ordres = (userCols ?? "").Split('§')[0].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(o => o.Trim()).ToArray();
            var names = ordres.Select(o => o.TrimStart('+', '-')).ToList();
            var pages = new List<PageColonne>();
            foreach (var c in All(extra))
            {
                if (c.Index < 0) continue;
                var pc = new PageColonne(c);
                int i = names.IndexOf(c.Alias);
                pc.ActifUser = c.Visible && (i < 0 ? c.ActifUser : ordres[i][0] != '-');
                if (!string.IsNullOrEmpty(c.Titre) && c.Titre.StartsWith("%%")) pc.Titre = ctx.UserParams.GetString(c.Titre.Substring(2));
                pages.Add(pc);
            }
            if (names.Count > 0) pages = pages.OrderBy(p => names.IndexOf(p.Alias) < 0 ? int.MaxValue : names.IndexOf(p.Alias)).ToList();
            return pages;
        }
    }

    public class ColonneBrowse : iCondition
    {
        public string Titre { get; set; }
        public bool isTriable { get; set; }
        public string Alias { get; set; }
        public string ClassEx { get; set; }
        public int Index { get; set; }
        public int? IndexAlias { get; set; }
        public bool Visible { get; set; } = true;
        public string Condition { get; set; }
        public string Sql { get; set; }
        public string Format { get; set; }
        public string Option { get; set; }
        public bool ActifUser { get; set; } = true;
    }

    public class FiltreBrowse
    {
        public string Libelle { get; set; }
        public string SQL { get; set; }
        public string GUID { get; set; }
    }

    /// <summary>A user filter whose SQL replaces the text Remplacer in the query.</summary>
    public class FiltreStatique
    {
        public string Remplacer { get; set; }
        public string Filtre { get; set; } = "";
        public string QueryFiltre { get; set; }
        public string[] FixExcludeTable { get; set; }
    }

    /// <summary>A JSON column of the query read as a structure (only IModeleNew.StructureModele is known).</summary>
    public class ClassJson
    {
        public string Type { get; set; }
        public string AliasSql { get; set; }
        public string Alias { get; set; }
    }

    /// <summary>An extra number column kept with each row.</summary>
    public class TorBrowse
    {
        public string AliasNo { get; set; }
    }

    /// <summary>A column as shown: Index is its position in each row's cells.</summary>
    public class PageColonne
    {
        public string Titre { get; set; }
        public bool isTriable { get; set; }
        public string Alias { get; set; }
        public string ClassEx { get; set; }
        public int? Index { get; set; }
        public bool Visible { get; set; } = true;
        public string Format { get; set; }
        public string Option { get; set; }
        public bool ActifUser { get; set; } = true;

        public PageColonne() { }

        public PageColonne(ColonneBrowse c)
        {
            Titre = c.Titre;
            isTriable = c.isTriable;
            Alias = c.Alias;
            ClassEx = c.ClassEx;
            Index = c.Index;
            Format = c.Format;
            Visible = c.Visible;
            Option = c.Option;
            ActifUser = c.ActifUser;
        }
    }

    /// <summary>A quick-search category.</summary>
    public partial class CategorieRecherche : SerializableXml<CategorieRecherche>
    {
        public string GUID { get; set; }
        public string Categorie { get; set; }
        public string Libelle { get; set; }
        public string Requete { get; set; }
        public string Where { get; set; }
        public string SousWhere { get; set; }
        public string AliasCodeBarre { get; set; }
        public string AliasNo { get; set; }
        public bool OneSearch { get; set; }
        public List<ChampRecherche> Champs = new List<ChampRecherche>();
        public List<FiltreStatique> FiltresStatique = new List<FiltreStatique>();
        public string GetOptions(string option) => (option ?? "").Replace("'", "''");
    }

    public class ChampRecherche : iCondition
    {
        public string Alias { get; set; }
        public string ClassEx { get; set; }
        public string Condition { get; set; }
    }

    /// <summary>A mini-sheet category.</summary>
    public partial class CategorieMiniFiche : SerializableXml<CategorieMiniFiche>
    {
        public string GUID { get; set; }
        public string Categorie { get; set; }
        public string Libelle { get; set; }
        public string Requete { get; set; }
        public string Where { get; set; }
        public string AliasNo { get; set; }
        public List<ChampMiniFiche> Champs = new List<ChampMiniFiche>();
    }

    public partial class ChampMiniFiche : iCondition
    {
        public string Alias { get; set; }
        public string AliasFormat { get; set; }
        public string Titre { get; set; }
        public string Condition { get; set; }
    }
}

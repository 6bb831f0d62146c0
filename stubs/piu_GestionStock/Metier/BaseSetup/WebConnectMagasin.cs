// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RepGestionBase;
using WebServiceCore.SQL;

namespace piu_GestionStock.Metier.BaseSetup.MetierMagasin
{
    /// <summary>A store as published to web clients (tables magasin and monnaies).</summary>
    public class WebConnectMagasin
    {
        public long No { get; set; }
        public int Code { get; set; }
        public string Nom { get; set; }
        public string Ville { get; set; }
        public int Ordre { get; set; }
        public string CodeMonnaie { get; set; }
        public string CodeMonnaieA { get; set; }
        public string SymboleMonnaie { get; set; }
        public string NomMonnaie { get; set; }
        public DateTime? DerniereModification { get; set; }

        /// <summary>Stores whose number is in <paramref name="inNoMagasins"/> (a list or a sub-query for
        /// SQL IN), of a site when given, changed since a date, one page (by store code).</summary>
        public static async Task<PagedResult<WebConnectMagasin>> LoadAsync(ContexteMetier ctx, long? noSite, string inNoMagasins, DateTime? derniereModification = null, PagerConfig pager = null)
        {
            pager ??= PagerConfig.All;
            int from = int.TryParse(pager.From, out var f) ? f : 0;
            var result = new PagedResult<WebConnectMagasin> { Pager = pager };
            var sql = $@"SELECT m.no_magasin, m.code_magasin, m.nom, m.ville, m.ordre, mo.code_int, mo.code_int_a, mo.symbole, mo.nom AS nom_monnaie, m.t_lastmodif
                FROM magasin m LEFT JOIN monnaies mo ON mo.no_monnaies = m.no_monnaies
                WHERE m.quarantaine = 0 AND m.no_magasin IN ({(string.IsNullOrWhiteSpace(inNoMagasins) ? "NULL" : inNoMagasins)})
                  AND ({{0}}::bigint IS NULL OR m.no_site = {{0}}) AND ({{1}}::timestamp IS NULL OR m.t_lastmodif >= {{1}})
                ORDER BY m.code_magasin OFFSET {{2}} LIMIT {{3}}";
            using (var cmd = ctx.Command(sql, noSite, derniereModification, from, Math.Max(1, Math.Abs(pager.Nb))))
            using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    result.Items.Add(new WebConnectMagasin
                    {
                        No = r.GetInt64(0), Code = r.GetInt32(1), Nom = r.IsDBNull(2) ? null : r.GetString(2), Ville = r.IsDBNull(3) ? null : r.GetString(3),
                        Ordre = r.IsDBNull(4) ? 0 : r.GetInt32(4), CodeMonnaie = r.IsDBNull(5) ? null : r.GetValue(5).ToString(),
                        CodeMonnaieA = r.IsDBNull(6) ? null : r.GetString(6), SymboleMonnaie = r.IsDBNull(7) ? null : r.GetString(7),
                        NomMonnaie = r.IsDBNull(8) ? null : r.GetString(8), DerniereModification = r.IsDBNull(9) ? null : r.GetDateTime(9)
                    });
            result.TotalItems = from + result.Items.Count;
            if (result.Items.Count == Math.Abs(pager.Nb)) result.PagerNext = new PagerConfig { From = (from + result.Items.Count).ToString(), Nb = pager.Nb, Sort = pager.Sort };
            return result;
        }
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierReglement
{
    /// <summary>A payment mode (table reglement).</summary>
    public class WebConnectReglement
    {
        public long No { get; set; }
        public string Type { get; set; }
        public string Libelle { get; set; }

        public static List<WebConnectReglement> Load(ContexteMetier ctx)
        {
            var list = new List<WebConnectReglement>();
            ctx.SQLReader("SELECT no_reglement, type_reg, libelle FROM reglement WHERE quarantaine = 0 ORDER BY type_reg, no_reglement", r =>
                list.Add(new WebConnectReglement { No = r.DataReader.GetInt64("no_reglement"), Type = r.DataReader.GetString("type_reg"), Libelle = r.DataReader.GetString("libelle") }));
            return list;
        }
    }
}

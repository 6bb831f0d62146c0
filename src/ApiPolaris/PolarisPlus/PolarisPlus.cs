/*
 * REST endpoints serving sales statistics for the stores listed in the session's PolarisPlus
 * configuration. GetDescriptionSysteme returns the configured stores, adding a negative-coded
 * "Total" pseudo-store per currency when there are several stores, plus the payment modes.
 * GetInfosPeriode first loads each store's code and currency, refreshes three PostgreSQL
 * materialized views at most once every five minutes, then for each requested period sums
 * objectives, visits, sales and, for principal periods only, payments into one result per store
 * plus optional per-currency totals. The refresh time lives in the static _DateRef, shared by
 * every call in the process.
 */
using Norvevik.Filters.RestApiFilters;
using piu_GestionStock.Metier.BaseSetup.MetierMagasin;
using piu_GestionStock.Metier.BaseSetup.MetierMonnaies;
using piu_GestionStock.Metier.BaseSetup.MetierReglement;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionSQL;
using RepMetier.RepMagasin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet.API;
using TemplateObjet.Metier;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;
using static ApiPolaris.WebSales;
using static TemplateObjet.API.Web.WebFormsBuilder;

namespace ApiPolaris.PolarisPlus
{
    [RestApiDoc("API PolarisPlus")]

    public class PolarisPlus : IRestAPI
    {
        /// <summary>
        /// Time of the last view refresh; starting in 1800 makes the first GetInfosPeriode call
        /// refresh the views.
        /// </summary>
        static private DateTime _DateRef = new DateTime(1800, 1, 1);
        [RestApi]
        [RestApiDoc("Obtient les informations de configuration de l'application PolarisPlus connectée")]
        [return: RestApiDoc("Description du système")]
        public async Task<Models.PolarisPlusSystemDescription> GetDescriptionSysteme(ContexteReplicateur ctx, WebServiceSession session)
        {
            // Same configuration key as GetInfosPeriode; its colour and store list drive the
            // response.
            var cfg = session.GetMandatoryData<Models.PolarisPlusCfg>("PolarisPlus.Cfg");
            var ret = new Models.PolarisPlusSystemDescription()
            {
                AppBarColor = cfg.ThemePrimaryColor
            };

            // Loads only the configured stores, passing their numbers as one comma-separated
            // filter string.
            ret.Magasins = (await WebConnectMagasin.LoadAsync(ctx, null, String.Join<long>(", ", cfg.NoMagasins), null, null).ConfigureAwait(false)).Items;

            
            // Total entries are added only when more than one store is returned.
            if (ret.Magasins.Count > 1)
            {
                // Dupliquer les monnaies en cas de différentes monnaies
                HashSet<int> monnaies = new HashSet<int>();
                // Loops over a ToArray snapshot because the body appends to the same list, which
                // would otherwise break enumeration.
                foreach (var m in ret.Magasins.ToArray())
                {
                    int code_int;
                    // A currency code that is not an integer gets no total, and the set keeps one
                    // total per code, e.g. three stores with codes "5", "5" and "7" add totals -5
                    // and -7.
                    if (int.TryParse(m.CodeMonnaie, out code_int) && !monnaies.Contains(code_int))
                    {
                        // The pseudo-store reuses the first store's currency fields, puts the
                        // currency name in Ville, and gets Ordre -(Ordre+1), e.g. Ordre 3 gives
                        // -4.
                        ret.Magasins.Add(new WebConnectMagasin()
                        {
                            Code = -code_int,
                            CodeMonnaie = m.CodeMonnaie,
                            CodeMonnaieA = m.CodeMonnaieA,
                            SymboleMonnaie = m.SymboleMonnaie,
                            Nom = "Total",
                            Ville = m.NomMonnaie,
                            Ordre = -(m.Ordre + 1)
                        });
                        monnaies.Add(code_int);
                    }
                }
            }

            // Payment modes are loaded synchronously and apply to the whole system, not per store.
            ret.ModesReglement = WebConnectReglement.Load(ctx);

            return ret;
        }

        [RestApi]
        [RestApiDoc("Demande les statistiques pour une période de dates précise")]
        [return: RestApiDoc("Données")]
        public List<Models.PolarisPlusInfo> GetInfosPeriode(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Périodes de dates à sélectionner")] Models.PolarisPlusPeriodes demande, [RestApiDoc("Demande une totalisation")] bool total=true)
        {
            // The configured store list bounds every query below.
            var cfg = session.GetMandatoryData<Models.PolarisPlusCfg>("PolarisPlus.Cfg");

            List<Models.PolarisPlusInfo> ret = new List<Models.PolarisPlusInfo>();

            // These flags cover the whole request: any objective or visit row from any period sets
            // them, and they are copied to every result at the end.
            bool hd_obj = false;
            bool hd_visite = false;

            // Charger les infos des magasins
            Dictionary<long, Tuple<int, long, int, string>> infosMag = new Dictionary<long, Tuple<int,long, int, string>>();
            // Reverse map from store code to store number, used by the payment step to reach a
            // store's currency.
            Dictionary<int, long> codeToNo = new Dictionary<int, long>();

            {
                // LEFT JOIN keeps stores even when their currency row is missing.
                string sql = $@"SELECT m.no_magasin, m.code_magasin, m.no_monnaies, mo.code_int AS code_int, mo.nom AS lib_monnaie
                        FROM magasin AS m LEFT JOIN monnaies AS mo ON (mo.no_monnaies = m.no_monnaies)
                        WHERE 
                            m.no_magasin IN ({String.Join<long>(", ", cfg.NoMagasins)})
                        ORDER BY m.code_magasin ASC
                        ";

                ctx.SQLReader(sql, (r) =>
                {
                    // Tuple fields: Item1 store code, Item2 currency number, Item3 currency
                    // integer code with zero or below replaced by 1, Item4 currency name with its
                    // first letter upper-cased. Add throws if a store number repeats.
                    infosMag.Add(r.DataReader.GetInt64("no_magasin"), new Tuple<int, long, int, string>(r.DataReader.GetInt32("code_magasin"),
                        r.DataReader.GetInt64("no_monnaies"),
                        r.DataReader.GetInt32("code_int") > 0 ? r.DataReader.GetInt32("code_int") : 1, 
                        r.DataReader.GetString("lib_monnaie").UcFirst()));
                    // Indexer assignment, so a repeated store code keeps the last store number
                    // read.
                    codeToNo[r.DataReader.GetInt32("code_magasin")]=r.DataReader.GetInt64("no_magasin");
                });
            }
            

            // Refreshes at most every five minutes; views are created empty with WITH NO DATA when
            // missing and are then filled by the full REFRESH that follows each one.
            if ((DateTime.UtcNow - _DateRef).TotalMinutes >= 5)
            {
                // Visits per store, hour of day and date over the last 800 days, counting only
                // rows with quarantaine 0 and sens at most 1.
                ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS polarisp_compterpassage AS SELECT
p.no_magasin, EXTRACT('hour' from p.heure) AS heure, SUM(passage) AS visites, p.date 
FROM compterpassage p
WHERE
    p.quarantaine = 0 AND
    p.sens <= 1 and p.date > now() - interval '800 day'
GROUP BY p.no_magasin, EXTRACT('hour' from p.heure), p.date 
WITH NO DATA");
                // Unique index over the view's grouping columns, created once.
                ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_polarisp_compterpassage
  ON polarisp_compterpassage(date, no_magasin, heure);");
                // A plain REFRESH rebuilds the whole view and blocks reads of it while it runs.
                ctx.SQLExecute("REFRESH MATERIALIZED VIEW polarisp_compterpassage");

                // Sales per store, date and hour over the last 800 days: summed pvtttc and qt_vte,
                // with distinct sale lines counted as tickets; cancelled lines and typevente other
                // than 0 are left out.
                ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS polarisp_vente AS SELECT 
max(e.libelle) as libelle,
e.no_magasin, 
EXTRACT('hour' from l.heure) AS heure, 
SUM(COALESCE(d.pvtttc, 0)) AS ca,
SUM(COALESCE(d.qt_vte, 0)) AS qt_vte,
count(distinct l.no_ligvte) as nbtickets, e.date_vte
FROM ligvte AS l 
LEFT JOIN detvte AS d ON (l.no_ligvte = d.no_ligvte)
LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte)
WHERE
    l.annulation = false AND l.typevente = 0 and
    e.quarantaine = 0 and e.date_vte > now() - interval '800 day' 
   GROUP BY e.no_magasin, e.date_vte, EXTRACT('hour' from l.heure)
WITH NO DATA");
                ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_polarisp_vente
  ON polarisp_vente(date_vte, no_magasin, heure);");
                ctx.SQLExecute("REFRESH MATERIALIZED VIEW polarisp_vente");

                // Payment amounts per store, date and payment type over the same 800-day window,
                // excluding quarantined payments.
                ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS polarisp_reglement AS SELECT 
r.type_reg, 
SUM(mr.rg) as rg,
e.no_magasin, 
e.date_vte
FROM ligvte AS l 
LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte)
LEFT JOIN modreg as mr ON (mr.no_ligvte = l.no_ligvte) 
LEFT JOIN reglement AS r ON (r.no_reglement = mr.no_reglement)
WHERE
    l.annulation = false AND l.typevente = 0 and
    e.quarantaine = 0 and mr.quarantaine = 0 and e.date_vte > now() - interval '800 day' 
    GROUP BY e.no_magasin, e.date_vte, type_reg
WITH NO DATA");

                ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_polarisp_reglement
  ON polarisp_reglement(date_vte, no_magasin, type_reg);");
                ctx.SQLExecute("REFRESH MATERIALIZED VIEW polarisp_reglement");


                // Set only after all three refreshes succeed; if one throws, the old time stays
                // and the next call tries again.
                _DateRef = DateTime.UtcNow;
            }

            // La principale
            DateTime dp = demande.Periodes[0].DateDebut.Date;

            // A period is principal when it contains the first period's start date, so several
            // periods can be principal, e.g. 1–7 March and 1–31 March both are for a 1 March
            // start. An empty Periodes list throws at the index above.
            foreach (var periode in demande.Periodes)
            {
                bool principal = false;
                // Compares dates only, so times of day in the request are ignored.
                if (periode.DateDebut.Date <= dp && periode.DateFin.Date >= dp)
                {
                    principal = true;
                }

                // Rebuilt for each period; keyed by store code, with currency totals under
                // negative codes.
                Dictionary<int, Models.PolarisPlusInfo> infosParMagasin = new Dictionary<int, Models.PolarisPlusInfo>();
                // Keyed by currency number; each value is the same object stored under its
                // negative code in infosParMagasin, so updating either updates the returned
                // result.
                Dictionary<long, Models.PolarisPlusInfo> totauxParMonnaie = new Dictionary<long, Models.PolarisPlusInfo>();

                // When total is requested, one currency total is created for each currency code
                // present. Its CodeMagasin is minus the currency code, so currency numbers with the
                // same integer code share one total, as GetDescriptionSysteme lists one per code.
                foreach (var m in infosMag)
                {
                    if (total && !totauxParMonnaie.ContainsKey(m.Value.Item2))
                    {
                        Models.PolarisPlusInfo ip = new Models.PolarisPlusInfo()
                        {
                            Periode = periode,
                            CodeMagasin = -m.Value.Item3,
                            Libelle = $"Total {m.Value.Item4}"
                        };
                        // If the negative code already exists, TryAdd keeps the earlier total and
                        // the next line maps this currency number to that existing object.
                        infosParMagasin.TryAdd(ip.CodeMagasin, ip);
                        totauxParMonnaie.Add(m.Value.Item2, infosParMagasin[ip.CodeMagasin]);
                    }
                }

                // Objectifs
                {
                    // Objectives per store across the inclusive date range of this period.
                    string sql= $@"SELECT 
                        o.no_magasin, SUM(ca_prev) AS obj
                        FROM objectif o
                        WHERE                                 
                            o.date_vte BETWEEN '{StringSQL.FormatSQLDate(periode.DateDebut)}' AND '{StringSQL.FormatSQLDate(periode.DateFin)}' AND
                            o.quarantaine = 0 AND 
                            o.no_magasin IN ({String.Join<long>(", ", cfg.NoMagasins)})
                        GROUP BY o.no_magasin
                        ";

                    ctx.SQLReader(sql, (r) =>
                    {
                        DataVega res = r.DataReader;
                        hd_obj = true;
                        // Each step maps a store number to its code through infosMag and creates
                        // the store's result on its first row, so a store with no data in any step
                        // returns nothing for that period.
                        var im = infosMag[res.GetInt64("no_magasin")];
                        int code_by_no = im.Item1;
                        if (!infosParMagasin.ContainsKey(code_by_no))
                        {
                            infosParMagasin.Add(code_by_no, new Models.PolarisPlusInfo()
                            {
                                Periode = periode,
                                CodeMagasin = code_by_no,
                            });
                        }
                        infosParMagasin[code_by_no].Objectif += res.GetDecimal("obj");
                        if (total)
                        {
                            // Safe to index when total is true, because every currency number was
                            // added to totauxParMonnaie before any query ran.
                            totauxParMonnaie[im.Item2].Objectif += res.GetDecimal("obj");
                        }
                    });
                }

                // Passages 
                {
                    // Visits per store and hour, read from the materialized view, so they can be
                    // up to about five minutes old.
                    string sql = $@"SELECT 
                            p.no_magasin, p.heure, SUM(visites) as visites
                            FROM polarisp_compterpassage p
                            WHERE
                                p.date BETWEEN '{StringSQL.FormatSQLDate(periode.DateDebut)}' AND '{StringSQL.FormatSQLDate(periode.DateFin)}' AND
                                p.no_magasin IN ({String.Join<long>(", ", cfg.NoMagasins)})
                            GROUP BY p.no_magasin, p.heure";

                    ctx.SQLReader(sql, (r) =>
                    {
                        DataVega res = r.DataReader;
                        hd_visite = true;
                        var im = infosMag[res.GetInt64("no_magasin")];
                        int code_by_no = im.Item1;
                        if (!infosParMagasin.ContainsKey(code_by_no))
                        {
                            infosParMagasin.Add(code_by_no, new Models.PolarisPlusInfo()
                            {
                                Periode = periode,
                                CodeMagasin = code_by_no,
                            });
                        }
                        infosParMagasin[code_by_no].NbVisites += res.GetInt32("visites");
                        if (total)
                        {
                            totauxParMonnaie[im.Item2].NbVisites += res.GetInt32("visites");
                        }
                        // Hourly visits are recorded for every period, while hourly sales below
                        // are kept only for principal periods.
                        infosParMagasin[code_by_no].GetHeure(res.GetInt32("heure")).NbVisites+=res.GetInt32("visites");
                        if (total)
                        {
                            totauxParMonnaie[im.Item2].GetHeure(res.GetInt32("heure")).NbVisites += res.GetInt32("visites");
                        }
                    });
                }

                // tickets
                {
                    // Sales per store and hour from the materialized view, summed across the
                    // period's dates.
                    string sql = $@"SELECT 
                                max(e.libelle) as libelle,
                                e.no_magasin, 
                                heure, 
                                SUM(ca) as ca,
                                SUM(qt_vte) as qt_vte,
                                SUM(nbtickets) as nbtickets
                            FROM polarisp_vente AS e 
                            WHERE
                                e.date_vte BETWEEN '{StringSQL.FormatSQLDate(periode.DateDebut)}' AND '{StringSQL.FormatSQLDate(periode.DateFin)}' AND
                                e.no_magasin IN ({String.Join<long>(", ", cfg.NoMagasins)})
                            GROUP BY  e.no_magasin, heure
                            ORDER BY e.no_magasin ASC, heure ASC
                            ";

                    ctx.SQLReader(sql, (r) =>
                    {
                        DataVega res = r.DataReader;
                        var im = infosMag[res.GetInt64("no_magasin")];
                        int code_by_no = im.Item1;
                        if (!infosParMagasin.ContainsKey(code_by_no))
                        {
                            infosParMagasin.Add(code_by_no, new Models.PolarisPlusInfo()
                            {
                                Periode = periode,
                                CodeMagasin = code_by_no,
                            });
                        }

                        var e = infosParMagasin[code_by_no];
                        // A store result takes its label from its first sales row; totals already
                        // carry "Total" plus the currency name.
                        if (String.IsNullOrWhiteSpace(e.Libelle))
                        {
                            e.Libelle = res.GetString("libelle");
                        }
                        e.CAnetTTC += res.GetDecimal("ca");
                        e.NbTickets += res.GetInt32("nbtickets");
                        e.QteArticles += res.GetInt32("qt_vte");

                        // Hourly sales are kept only for principal periods; other periods return
                        // just the summed figures.
                        if (principal)
                        {
                            var hd = e.GetHeure(res.GetInt32("heure"));
                            hd.CAnetTTC += res.GetDecimal("ca");
                            hd.NbTickets += res.GetInt32("nbtickets");
                            hd.QteArticles += res.GetInt32("qt_vte");
                        }

                        if (total)
                        {
                            // Switches e to the currency total after the store result has been
                            // updated, so each row is added once to each.
                            e = totauxParMonnaie[im.Item2];
                            e.CAnetTTC += res.GetDecimal("ca");
                            e.NbTickets += res.GetInt32("nbtickets");
                            e.QteArticles += res.GetInt32("qt_vte");

                            if (principal)
                            {
                                var hd = e.GetHeure(res.GetInt32("heure"));
                                hd.CAnetTTC += res.GetDecimal("ca");
                                hd.NbTickets += res.GetInt32("nbtickets");
                                hd.QteArticles += res.GetInt32("qt_vte");
                            }
                        }

                    });
                }

                // mode de paiements sur principal
                if (principal)
                {
                    // Payments are queried only for principal periods; other periods return an
                    // empty payment list.
                    string sql = $@"SELECT 
                            mr.type_reg, 
                            SUM(mr.rg) as rg, mr.no_magasin
                            FROM polarisp_reglement as  mr
                            WHERE        
                                mr.date_vte BETWEEN '{StringSQL.FormatSQLDate(periode.DateDebut)}' AND '{StringSQL.FormatSQLDate(periode.DateFin)}' AND
                                mr.no_magasin IN ({String.Join<long>(", ", cfg.NoMagasins)}) 
                            GROUP BY mr.type_reg, mr.no_magasin
                            ORDER BY mr.type_reg ASC
                            ";

                    ctx.SQLReader(sql, (r) =>
                    {
                        DataVega res = r.DataReader;
                        var im = infosMag[res.GetInt64("no_magasin")];
                        int code_by_no = im.Item1;
                        if (!infosParMagasin.ContainsKey(code_by_no))
                        {
                            infosParMagasin.Add(code_by_no, new Models.PolarisPlusInfo()
                            {
                                Periode = periode,
                                CodeMagasin = code_by_no,
                            });
                        }
                        var e = infosParMagasin[code_by_no];

                        e.GetReglement(res.GetString("type_reg")).Montant += res.GetDecimal("rg");

                        if (total)
                        {
                            // Goes from store code back to store number via codeToNo, then to the
                            // currency number, e.g. code 12, number 345, then that store's
                            // currency.
                            e = totauxParMonnaie[infosMag[codeToNo[e.CodeMagasin]].Item2];
                            e.GetReglement(res.GetString("type_reg")).Montant += res.GetDecimal("rg");
                        }
                    });
                }

                // All periods land in one flat list; each item carries its Periode, and Code tells
                // store and period apart.
                ret.AddRange(infosParMagasin.Values);
            }

            // Gives every item the request-wide flags, including items from periods that had no
            // objective or visit rows.
            foreach ( var a in ret )
            {
                a.HDObjectif = hd_obj;
                a.HDVisites = hd_visite;
            }
            
            return ret;
        }
    }
}

// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
// Movements, forced stock, models and footfall exchanged with the central ("Méta").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using RepGestionBase;
using static piu_Systeme.MetaCentral;

namespace piu_GestionStock.Metier.Mouvement
{
    public partial class MetierEntrer
    {
        /// <summary>A store movement (mvtmagasin) and its lines (mvtmagasindet); Tag identifies it between servers.</summary>
        public class Mouvement
        {
            public long? NoMouvement; public string Tag; public int Type; public long? NoMagasin; public long? NoMagasinLien;
            public string Libelle; public DateTime? Date;
            public List<Ligne> Lignes = new List<Ligne>();

            public class Ligne { public long NoArticle; public int Qte; public decimal? Pva; }

            /// <summary>The first movement whose tag comes after <paramref name="tagMax"/> (tags in text order), null when none.</summary>
            public static Mouvement GetMouvement(ContexteMetier ctx, MetaComportement meta, string tagMax, object options)
            {
                Mouvement m = null;
                using (var cmd = ctx.Command("SELECT no_mvtmagasin, tag, typeent, no_magasin, no_magasinlien, libelle, date_mvt FROM mvtmagasin WHERE quarantaine = 0 AND tag IS NOT NULL AND tag > {0} ORDER BY tag LIMIT 1", tagMax ?? ""))
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                        m = new Mouvement
                        {
                            NoMouvement = r.GetInt64(0), Tag = r.GetString(1), Type = r.GetInt32(2), NoMagasin = r.IsDBNull(3) ? null : r.GetInt64(3),
                            NoMagasinLien = r.IsDBNull(4) ? null : r.GetInt64(4), Libelle = r.IsDBNull(5) ? null : r.GetString(5), Date = r.GetDateTime(6)
                        };
                if (m == null) return null;
                using (var cmd = ctx.Command("SELECT no_article, qte, pva FROM mvtmagasindet WHERE no_mvtmagasin = {0} ORDER BY no_mvtmagasindet", m.NoMouvement))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) m.Lignes.Add(new Ligne { NoArticle = r.GetInt64(0), Qte = r.GetInt32(1), Pva = r.IsDBNull(2) ? null : r.GetDecimal(2) });
                return m;
            }

            /// <summary>Records a movement of another server once (a known tag is skipped); with <paramref name="majStock"/>
            /// the quantities are added to the articles' stock.</summary>
            public static void ImportationMouvement(ContexteMetier ctx, Mouvement m, bool majStock)
            {
                if (m == null || string.IsNullOrEmpty(m.Tag)) throw new HttpErrorException(HttpStatusCode.BadRequest, "Mouvement sans tag", false);
                if (ctx.SqlGet<long?>("SELECT no_mvtmagasin FROM mvtmagasin WHERE tag = {0} LIMIT 1", m.Tag) != null) return;
                ctx.Transaction();
                try
                {
                    long no = ctx.SqlGet<long>("SELECT (nextval('mvt_seq') << 14) | {0}", (long)ctx.NUR);
                    ctx.SqlGet<int>("INSERT INTO mvtmagasin (no_mvtmagasin, code_ent, typeent, no_magasin, no_magasinlien, lien, tag, libelle, date_mvt, t_qt_cde, t_qt_mvtcde) VALUES ({0}, {0}, {1}, {2}, {3}, {0}, {4}, {5}, {6}, {7}, {7})",
                        no, m.Type, m.NoMagasin, m.NoMagasinLien, m.Tag, m.Libelle, m.Date ?? DateTime.Now, m.Lignes.Sum(l => l.Qte));
                    foreach (var l in m.Lignes)
                    {
                        ctx.SqlGet<int>("INSERT INTO mvtmagasindet (no_mvtmagasin, no_article, qte, qte_cde, pva) VALUES ({0}, {1}, {2}, {2}, {3})", no, l.NoArticle, l.Qte, l.Pva);
                        if (majStock) ctx.SqlGet<int>("UPDATE article SET stock = stock + {0}, t_lastmodif = now() WHERE no_article = {1}", l.Qte, l.NoArticle);
                    }
                    ctx.Commit();
                }
                catch { ctx.RollBack(); throw; }
            }
        }

        /// <summary>Stock levels to force in a store (the central's store by default).</summary>
        public class RefStocks
        {
            public long? NoMagasin;
            public List<RefStock> Stocks = new List<RefStock>();

            public class RefStock { public long NoArticle; public int Stock; }

            public static void SetStock(ContexteMetier ctx, MetaComportement meta, RefStocks refs)
            {
                long store = refs.NoMagasin ?? meta.NoMagasin;
                foreach (var s in refs.Stocks)
                    if (ctx.SqlGet<int>("UPDATE article SET stock = {0}, t_lastmodif = now() WHERE no_article = {1} AND no_magasin = {2} RETURNING 1", s.Stock, s.NoArticle, store) != 1)
                        throw new HttpErrorException(HttpStatusCode.NotFound, $"Article {s.NoArticle} inconnu au magasin {store}", false);
            }
        }
    }

    public partial class MetierModele
    {
        /// <summary>A variant (critmod) with its model, its sizes, their codes and the stock of the server's stores.</summary>
        public class Modele
        {
            public long NoCritmod; public long NoModele; public string CodeModele; public string Coderef; public string Libelle;
            public long? NoClassification; public long? NoCollection; public DateTime DerniereModification;
            public List<Taille> Tailles = new List<Taille>();

            public class Taille { public long NoLibTaille; public string Libelle; public string[] Codes; public int Stock; }

            private const string Select = @"SELECT c.no_critmod, m.no_modele, m.code_modele, c.coderef, m.libelle, m.no_classification, c.no_collection, c.t_lastmodif
                FROM critmod c JOIN modele m ON m.no_modele = c.no_modele WHERE c.quarantaine = 0 AND m.quarantaine = 0 ";

            public static List<Modele> Load(ContexteMetier ctx, EtatServeur etat, DateTime? since, long? noCritmod, int limit) =>
                Read(ctx, etat, Select + "AND ({0}::timestamp IS NULL OR c.t_lastmodif >= {0}) AND c.no_critmod > {1} ORDER BY c.no_critmod LIMIT {2}", since, noCritmod ?? 0, limit);

            public static List<Modele> Load(ContexteMetier ctx, EtatServeur etat, string gencod) =>
                Read(ctx, etat, Select + "AND c.no_critmod IN (SELECT cc.no_critmod FROM critcode cc JOIN code co ON co.no_code = cc.no_code WHERE co.code = {0}) ORDER BY c.no_critmod", gencod);

            private static List<Modele> Read(ContexteMetier ctx, EtatServeur etat, string sql, params object[] args)
            {
                var list = new List<Modele>();
                using (var cmd = ctx.Command(sql, args))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new Modele
                        {
                            NoCritmod = r.GetInt64(0), NoModele = r.GetInt64(1), CodeModele = r.IsDBNull(2) ? null : r.GetString(2), Coderef = r.IsDBNull(3) ? null : Convert.ToString(r.GetValue(3)),
                            Libelle = r.IsDBNull(4) ? null : r.GetString(4), NoClassification = r.IsDBNull(5) ? null : r.GetInt64(5), NoCollection = r.IsDBNull(6) ? null : r.GetInt64(6), DerniereModification = r.GetDateTime(7)
                        });
                var stores = (etat?.NoMagasins ?? new List<long>()).ToArray();
                foreach (var m in list)
                    using (var cmd = ctx.Command(@"SELECT a.no_libtaille, lt.libelle, lt.ordre,
                            ARRAY(SELECT co.code FROM critcode cc JOIN code co ON co.no_code = cc.no_code WHERE cc.no_critmod = {0} AND cc.no_libtaille = a.no_libtaille ORDER BY co.code) AS codes,
                            COALESCE(SUM(a.stock) FILTER (WHERE a.no_magasin = ANY({1})), 0) AS stock
                        FROM article a LEFT JOIN libtaille lt ON lt.no_libtaille = a.no_libtaille
                        WHERE a.no_critmod = {0} AND a.no_libtaille IS NOT NULL GROUP BY a.no_libtaille, lt.libelle, lt.ordre ORDER BY lt.ordre, a.no_libtaille", m.NoCritmod, stores))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            m.Tailles.Add(new Taille { NoLibTaille = r.GetInt64(0), Libelle = r.IsDBNull(1) ? null : r.GetString(1), Codes = (string[])r.GetValue(3), Stock = Convert.ToInt32(r.GetValue(4)) });
                return list;
            }
        }
    }
}

namespace piu_GestionStock.Metier
{
    public class MetierCompteurPassage
    {
        /// <summary>Footfall of a counter for an hour (sens 0 in, 1 both, 2 out).</summary>
        public class Passage
        {
            public long? NoMagasin; public DateTime Date; public TimeSpan Heure; public int Nombre; public int Sens;

            /// <summary>Records counts; a count already known for the same store, day, time and direction is replaced.</summary>
            public static void Importation(ContexteMetier ctx, MetaComportement meta, List<Passage> passages)
            {
                foreach (var p in passages ?? new List<Passage>())
                {
                    long store = p.NoMagasin ?? meta.NoMagasin;
                    ctx.SqlGet<int>("DELETE FROM compterpassage WHERE no_magasin = {0} AND date = {1} AND heure = {2} AND sens = {3}", store, p.Date.Date, p.Heure, p.Sens);
                    ctx.SqlGet<int>("INSERT INTO compterpassage (no_magasin, date, heure, passage, sens) VALUES ({0}, {1}, {2}, {3}, {4})", store, p.Date.Date, p.Heure, p.Nombre, p.Sens);
                }
            }
        }
    }
}

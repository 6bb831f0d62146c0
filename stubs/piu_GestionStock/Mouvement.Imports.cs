// Stand-in for the missing piu_GestionStock library (supplier orders, transfers): only the members this back end calls.
// Supplier orders: entcde (one header per shop, headers of one order share entmulti), ligcde (one line per
// critmod), detcde (one detail per size). Transfers and shop orders: mvtent, mvtmagasin (one row per shop),
// mvtlig, mvtdet. New numbers are (sequence << 14) | NUR, as the movement code prints them (NUR-sequence).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;

namespace piu_GestionStock.Metier.Mouvement
{
    public enum TypeCde { Cde = 0, ReCde = 1 }

    public enum PolitiqueDeSaisie { TouteLaSaisie }

    public partial class MetierEntrer
    {
        public class Detail
        {
            public long? No { get; set; }
            public long NoLibTaille { get; set; }
            public decimal PCF { get; set; }
            public decimal PA { get; set; }
            public decimal PV { get; set; }
            public int Qte { get; set; }
        }

        public class Ligne
        {
            internal Entete Entete;
            public long? No { get; set; }
            public long No_CritMod { get; set; }
            public long No_Magasin => Entete.No_Magasin;
            public DateTime? DatePrev { get; set; }
            public List<Detail> Details { get; } = new List<Detail>();

            public Detail AddDetail(ContexteMetier ctx, long noLib)
            {
                var d = Details.FirstOrDefault(x => x.NoLibTaille == noLib);
                if (d == null) Details.Add(d = new Detail { NoLibTaille = noLib });
                return d;
            }
        }

        public class Entete
        {
            public long? No { get; set; }
            public long No_Magasin { get; set; }
            public List<Ligne> Lignes { get; } = new List<Ligne>();
        }

        private static readonly ConcurrentDictionary<long, Task> enCours = new ConcurrentDictionary<long, Task>();
        private readonly List<Entete> entetes = new List<Entete>();
        private long? entMulti;
        private string libelle = "";
        private decimal coefPa = 1;
        private long? noCollection, noFournisseur;
        private TypeCde flagType = TypeCde.Cde;
        public bool ModifFull { get; set; }

        internal static long NewNo(ContexteMetier ctx) => ctx.SqlGet<long>("SELECT (nextval('mvt_seq') << 14) | {0}", (long)ctx.NUR);

        public static MetierEntrer CreateCommand(ContexteMetier ctx) => new MetierEntrer();

        /// <summary>The order of a header: every header sharing its entmulti, with their lines and details.</summary>
        public static MetierEntrer LoadCommand(ContexteMetier ctx, long noEntcde)
        {
            var m = new MetierEntrer();
            ctx.SqlRows("SELECT no_entcde, no_magasin, entmulti, libelle, coef_pa, no_collection, no_fournisseur, flagtype FROM entcde WHERE no_entcde = {0} OR entmulti = (SELECT entmulti FROM entcde WHERE no_entcde = {0}) ORDER BY no_entcde", data =>
            {
                var r = data.DataReader;
                m.entetes.Add(new Entete { No = r.GetInt64(0), No_Magasin = r.GetInt64(1) });
                m.entMulti = r.IsDBNull(2) ? null : r.GetInt64(2);
                m.libelle = r.IsDBNull(3) ? "" : r.GetString(3);
                m.coefPa = r.IsDBNull(4) ? 1 : r.GetDecimal(4);
                m.noCollection = r.IsDBNull(5) ? null : r.GetInt64(5);
                m.noFournisseur = r.IsDBNull(6) ? null : r.GetInt64(6);
                m.flagType = (TypeCde)r.GetInt32(7);
            }, noEntcde);
            if (m.entetes.Count == 0)
                throw new Exception("Commande non trouvée : " + noEntcde);
            foreach (var e in m.entetes)
                ctx.SqlRows("SELECT no_ligcde, no_critmod, dateprev FROM ligcde WHERE no_entcde = {0}", data =>
                    e.Lignes.Add(new Ligne { Entete = e, No = data.DataReader.GetInt64(0), No_CritMod = data.DataReader.GetInt64(1), DatePrev = data.DataReader.IsDBNull(2) ? null : data.DataReader.GetDateTime(2) }), e.No.Value);
            foreach (var l in m.entetes.SelectMany(e => e.Lignes))
                ctx.SqlRows("SELECT no_detcde, COALESCE(d.no_libtaille, a.no_libtaille), pcf, d.pa, pv, qt_cde FROM detcde AS d LEFT JOIN article AS a USING(no_article) WHERE no_ligcde = {0}", data =>
                {
                    var r = data.DataReader;
                    l.Details.Add(new Detail { No = r.GetInt64(0), NoLibTaille = r.GetInt64(1), PCF = r.GetDecimal(2), PA = r.GetDecimal(3), PV = r.GetDecimal(4), Qte = r.GetInt32(5) });
                }, l.No.Value);
            return m;
        }

        public void SetAllLibelle(string l) => libelle = l;
        public void SetAllCoefPa(decimal c) => coefPa = c;
        public decimal GetAllCoefPa() => coefPa;
        public void SetAllNoCollection(long no) => noCollection = no;
        public void SetAllNoFournisseur(long no) => noFournisseur = no;
        public void SetAllFlagType(TypeCde t) => flagType = t;
        public void AddEntete(long noMagasin) { if (!entetes.Any(e => e.No_Magasin == noMagasin)) entetes.Add(new Entete { No_Magasin = noMagasin }); }
        public List<long> GetNoEntetes() => entetes.Where(e => e.No != null).Select(e => e.No.Value).ToList();

        /// <summary>The line of the critmod in each header (made when missing and create is set).</summary>
        public List<Ligne> LoadLigneCritmod(ContexteMetier ctx, long noCritmod, DateTime? datePrev, bool create)
        {
            var res = new List<Ligne>();
            foreach (var e in entetes)
            {
                var l = e.Lignes.FirstOrDefault(x => x.No_CritMod == noCritmod && (!ModifFull || x.DatePrev == datePrev || x.No == null));
                if (l == null && create) e.Lignes.Add(l = new Ligne { Entete = e, No_CritMod = noCritmod, DatePrev = datePrev });
                if (l != null) res.Add(l);
            }
            return res;
        }

        /// <summary>Writes headers, lines and details; a new order gets one entmulti for all its headers.</summary>
        public void Sauvegarde(ContexteMetier ctx)
        {
            if (entMulti == null)
                entMulti = ctx.SqlGet<long>("SELECT nextval('entcde_entmulti_seq')");
            foreach (var e in entetes)
            {
                if (e.No == null)
                    e.No = ctx.SqlGet<long>("INSERT INTO entcde (no_entcde, code_ent, entmulti, no_magasin, libelle, coef_pa, no_collection, no_fournisseur, flagtype) VALUES ({0}, {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}) RETURNING no_entcde",
                        NewNo(ctx), entMulti.Value, e.No_Magasin, libelle, coefPa, (object)noCollection ?? DBNull.Value, (object)noFournisseur ?? DBNull.Value, (int)flagType);
                foreach (var l in e.Lignes)
                {
                    if (l.No == null)
                        l.No = ctx.SqlGet<long>("INSERT INTO ligcde (no_ligcde, no_entcde, no_critmod, dateprev) VALUES ({0}, {1}, {2}, {3}) RETURNING no_ligcde", NewNo(ctx), e.No.Value, l.No_CritMod, (object)l.DatePrev ?? DBNull.Value);
                    foreach (var d in l.Details)
                    {
                        long? noArticle = ctx.SqlGet<long?>("SELECT no_article FROM article WHERE no_critmod = {0} AND no_libtaille = {1} AND no_magasin = {2} LIMIT 1", l.No_CritMod, d.NoLibTaille, e.No_Magasin);
                        if (d.No == null)
                            d.No = ctx.SqlGet<long>("INSERT INTO detcde (no_ligcde, no_libtaille, no_article, pcf, pa, pv, qt_cde) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}) RETURNING no_detcde",
                                l.No.Value, d.NoLibTaille, (object)noArticle ?? DBNull.Value, d.PCF, d.PA, d.PV, d.Qte);
                        else
                            ctx.SqlGet<int>("UPDATE detcde SET pcf = {0}, pa = {1}, pv = {2}, qt_cde = {3} WHERE no_detcde = {4}", d.PCF, d.PA, d.PV, d.Qte, d.No.Value);
                    }
                }
            }
        }

        /// <summary>Closes the headers: their totals and the ordered quantity of the articles.</summary>
        public void Cloture(ContexteMetier ctx, bool impression, bool reliquat)
        {
            foreach (var no in GetNoEntetes())
            {
                ctx.SqlGet<int>("UPDATE entcde SET code_ent = COALESCE(code_ent, no_entcde), qt_cde = t.cde, qt_liv = t.liv, qt_ann = t.ann FROM (SELECT COALESCE(sum(d.qt_cde), 0) AS cde, COALESCE(sum(d.qt_liv), 0) AS liv, COALESCE(sum(d.qt_ann), 0) AS ann FROM detcde AS d JOIN ligcde AS l USING(no_ligcde) WHERE l.no_entcde = {0}) AS t WHERE no_entcde = {0}", no);
                ctx.SqlGet<int>("UPDATE article AS a SET cde = (SELECT COALESCE(sum(d.qt_cde - d.qt_liv - d.qt_ann), 0) FROM detcde AS d JOIN ligcde USING(no_ligcde) JOIN entcde AS e USING(no_entcde) WHERE d.no_article = a.no_article AND e.annulation = false AND e.quarantaine = 0) WHERE a.no_article IN (SELECT d.no_article FROM detcde AS d JOIN ligcde USING(no_ligcde) WHERE no_entcde = {0})", no);
            }
        }

        /// <summary>
        /// Cancels what is still to deliver on the order's headers (ordered minus delivered), then recomputes
        /// the headers in the background; MvtTravailleCdeTermine tells when that has finished.
        /// </summary>
        public void AnnuleCde(ContexteMetier ctx, WebServiceSession session, string idCde, string options)
        {
            long id = Convert.ToInt64(idCde);
            var nos = GetNoEntetes();
            ctx.SqlGet<int>("UPDATE detcde SET qt_ann = GREATEST(qt_cde - qt_liv, 0) WHERE no_ligcde IN (SELECT no_ligcde FROM ligcde WHERE no_entcde = ANY({0}))", nos.ToArray());
            ctx.Logs.Info("Annulation des quantités de la commande {0} ({1}) par {2}", idCde, options, session?.NoProfil);
            var daemon = ctx.Daemon;
            enCours[id] = Task.Run(() =>
            {
                using (var c = daemon.CreateContext(null))
                    Cloture(c, false, false);
            });
        }

        /// <summary>True when no closing of this header is running.</summary>
        public static bool MvtTravailleCdeTermine(long idMvt)
        {
            if (!enCours.TryGetValue(idMvt, out var t)) return true;
            if (!t.IsCompleted) return false;
            enCours.TryRemove(idMvt, out _);
            return true;
        }
    }

    public partial class MetierMvt
    {
        public class RefErreur
        {
            public string Reference { get; set; }
            public string Erreur { get; set; }
        }

        public class LigneTra
        {
            public class CTailles
            {
                public int Ordre { get; }
                public int Qte { get; set; }
                public long No_LibTaille { get; set; }
                public CTailles(int ordre) { Ordre = ordre; }
            }

            public long No_MagasinE { get; set; }
            public long No_MagasinR { get; set; }
            public long No_CritMod { get; set; }
            public DateTime DateTra { get; set; }
            public long No_Collection { get; set; }
            public decimal Coef_Pa { get; set; }
            public string TagTra { get; set; }
            public int TypeUniversalMvt { get; set; }
            public Dictionary<string, CTailles> Tailles { get; } = new Dictionary<string, CTailles>();
        }

        private long? noMvtEnt;
        private readonly List<long> mvtMagasins = new List<long>();
        public long? GetMvtEntNoMvtEnt() => noMvtEnt;

        /// <summary>
        /// One movement per pair of shops: a mvtent header, its mvtmagasin row (receiving shop, sending shop as
        /// link), one mvtlig per critmod and one mvtdet per size with a quantity.
        /// </summary>
        public static void ImportationTransfertModif(ContexteMetier ctx, Dictionary<string, LigneTra> lignes, Dictionary<string, MetierMvt> mvts, string libelle, decimal coef, int type,
            PolitiqueDeSaisie politique, Instructions rfids, ULog log, bool b1, bool b2)
        {
            foreach (var l in lignes.Values)
            {
                if (!l.Tailles.Values.Any(t => t.Qte > 0)) continue;
                string key = $"{l.No_MagasinE}-{l.No_MagasinR}";
                if (!mvts.TryGetValue(key, out var mvt))
                {
                    mvt = new MetierMvt();
                    long code = MetierEntrer.NewNo(ctx);
                    mvt.noMvtEnt = ctx.SqlGet<long>("INSERT INTO mvtent (no_mvtent, no_collection, libelle, typeent, tag, datemvt, coef_pa) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}) RETURNING no_mvtent",
                        code, l.No_Collection, libelle, type, l.TagTra ?? "", l.DateTra, l.Coef_Pa * coef);
                    // the sending shop's row (linked to the receiving shop) holds the lines; the receiving shop's row its totals
                    foreach (var (shop, lien) in new[] { (l.No_MagasinE, l.No_MagasinR), (l.No_MagasinR, l.No_MagasinE) })
                        mvt.mvtMagasins.Add(ctx.SqlGet<long>("INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, code_ent, no_magasin, no_magasinlien, tag, typeent, libelle, no_collection) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}) RETURNING no_mvtmagasin",
                            MetierEntrer.NewNo(ctx), code, code, shop, lien, l.TagTra ?? "", type, libelle, l.No_Collection));
                    mvts.Add(key, mvt);
                }
                long lig = ctx.SqlGet<long>("INSERT INTO mvtlig (no_mvtmagasin, no_critmod) VALUES ({0}, {1}) RETURNING no_mvtlig", mvt.mvtMagasins[0], l.No_CritMod);
                foreach (var t in l.Tailles.Values.Where(t => t.Qte > 0))
                {
                    long? noArticle = ctx.SqlGet<long?>("SELECT no_article FROM article WHERE no_critmod = {0} AND no_libtaille = {1} AND no_magasin = {2} LIMIT 1", l.No_CritMod, t.No_LibTaille, l.No_MagasinR);
                    ctx.SqlGet<int>("INSERT INTO mvtdet (no_mvtlig, no_article, no_libtaille, qt_cde) VALUES ({0}, {1}, {2}, {3})", lig, (object)noArticle ?? DBNull.Value, t.No_LibTaille, t.Qte);
                }
            }
        }

        /// <summary>Writes to the log what each movement holds, and the errors met.</summary>
        public static void EcritureJournal(ContexteMetier ctx, Dictionary<string, MetierMvt> mvts, ULog log, List<long> mvtmagasins, bool negatif, bool cde, Dictionary<string, RefErreur> erreurs, List<long> lst)
        {
            foreach (var kv in mvts)
            {
                mvtmagasins.AddRange(kv.Value.mvtMagasins);
                log.Info("Transfert {0} : mouvement {1}", kv.Key, kv.Value.noMvtEnt);
            }
            foreach (var e in erreurs.Values)
                log.Warning("{0} : {1}", e.Reference, e.Erreur);
        }

        /// <summary>Validates the movement: its shop rows get their validation date and totals.</summary>
        public void SetValideMvt(ContexteMetier ctx, object unused, bool valide)
        {
            foreach (var mm in mvtMagasins)
                ctx.SqlGet<int>("UPDATE mvtmagasin SET datevalidation = now(), t_qt_cde = (SELECT COALESCE(sum(d.qt_cde), 0) FROM mvtdet AS d JOIN mvtlig USING(no_mvtlig) WHERE no_mvtmagasin = {0}) WHERE no_mvtmagasin = {1}", mvtMagasins[0], mm);
        }
    }
}

namespace piu_GestionStock.Metier.BaseSetup
{
    public partial class MetierGrilleTaille
    {
        public class LibTaille
        {
            public long? NoLibTaille { get; set; }
            public int Ordre { get; set; }
        }

        private readonly Dictionary<string, LibTaille> tailles = new Dictionary<string, LibTaille>();

        public static MetierGrilleTaille LoadFromGrilleTaille(ContexteMetier ctx, long noGrille)
        {
            var g = new MetierGrilleTaille();
            ctx.SqlRows("SELECT libelle, no_libtaille, ordre FROM libtaille WHERE no_grille_taille = {0} AND quarantaine = 0 ORDER BY ordre", data =>
                g.tailles[data.DataReader.GetString(0)] = new LibTaille { NoLibTaille = data.DataReader.GetInt64(1), Ordre = data.DataReader.GetInt32(2) }, noGrille);
            return g;
        }

        public Dictionary<string, LibTaille> keyValuePairs() => tailles;
    }
}

namespace piu_GestionStock.Metier.BaseSetup.MetierCollection
{
    public static class Collections
    {
        /// <summary>The collection in force today (the latest started), null when none.</summary>
        public static long? AutoCollection(ContexteMetier ctx)
            => ctx.SqlGet<long?>("SELECT no_collection FROM collection WHERE quarantaine = 0 AND date_debut <= now() ORDER BY date_debut DESC LIMIT 1");
    }
}

namespace TemplateObjet.TemplateObjets.Commandes
{
    public static class TemplateTransfert
    {
        public const int TYPETRANSFERTAUTOMAT = 32;
    }
}

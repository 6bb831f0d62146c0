// Stand-in for the missing piu_GestionStock library (movement entry by barcode): only the members this back end calls.
// A header (barreent) gathers scanned codes (barrecode) and links (barrelien: orders or movements); closing it
// writes the stock movement (mvtmagasin, mvtmagasindet) and moves the stock of the scanned sizes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionSQL.AutoSql;
using TemplateObjet;
using WebServiceCore.SQL;
using static piu_GestionStock.Metier.Mouvement.MetierMvt;

namespace piu_GestionStock.Metier.Mouvement.Barre
{
    public class MetierBarre
    {
        /// <summary>Kinds of entry; the RFID API names some of them in lower case.</summary>
        public enum TypeBarres
        {
            Inventaire = 1,
            TransfertAttente = 2,
            SaisieSansCommande = 3,
            SaisieAvance = 4,
            SaisieCommande = 5,
            controle = 6,
            renouvellement = 7,
            inventaire = Inventaire,
            transfert = TransfertAttente,
        }

        public class OptionBarreEnt : SerializableJSON<OptionBarreEnt>
        {
            /// <summary>Keep the remainder of linked orders open at close (default) or cancel it.</summary>
            public bool? Reliquat;
            public string Commentaire;
        }

        /// <summary>A header as the API exchanges it.</summary>
        public class BarreEnt
        {
            public long? Id;
            public string Tag;
            public TypeBarres TypeEnt;
            public string Libelle;
            public long? NoMagasin;
            public int? CodeMagasin;
            public long? NoMembre;
            /// <summary>Linked documents by number (orders, movements).</summary>
            public List<long> LienBons;
            /// <summary>Linked documents by printed number "NUR-sequence".</summary>
            public List<string> LienNoBons;
            public long? NoInvenaire;
            public long? NoMagasinLien;
            public int? CodeMagasinLien;
            public decimal? coefpa;
            public long? NoTask;
            public bool? LienAuto;
            public int? PolitiqueDeSaisie;
            public OptionBarreEnt Option;
            public DateTime DateModification;

            /// <summary>The header of that number, else the last one with that tag; null when none.</summary>
            public static BarreEnt Load(ContexteMetier ctx, string id, string tag)
            {
                MetierBarre m = null;
                if (long.TryParse(id, out var no)) m = LoadFromBarreEnt(ctx, no);
                else if (!string.IsNullOrEmpty(tag)) m = LoadFromBarreEnt(ctx, tag);
                if (m == null || m.IsCreation()) return null;
                var e = new BarreEnt
                {
                    Id = m.NoBarreEnt, Tag = m.Tag, TypeEnt = m.TypeEnt, Libelle = m.Libelle, NoMagasin = m.NoMagasin, NoMembre = m.NoMembre,
                    LienBons = m.liens.ToList(), NoInvenaire = m.NoInvent, NoMagasinLien = m.NoMagasinlien, coefpa = m.CoefPa, NoTask = m.NoTask,
                    LienAuto = m.LienAuto, PolitiqueDeSaisie = m.PolitiqueDeSaisie, DateModification = m.DateModification,
                    Option = string.IsNullOrEmpty(m.Option) ? null : SerializableJSON<OptionBarreEnt>.LoadFromJSON(m.Option),
                };
                e.CodeMagasin = ctx.SqlGet<int?>("SELECT code_magasin FROM magasin WHERE no_magasin = {0}", m.NoMagasin ?? 0);
                if (m.NoMagasinlien != null) e.CodeMagasinLien = ctx.SqlGet<int?>("SELECT code_magasin FROM magasin WHERE no_magasin = {0}", m.NoMagasinlien.Value);
                return e;
            }
        }

        /// <summary>A scanned code, with the product it was matched to.</summary>
        public class BarreCode : IAutoSql
        {
            [AutoSqlAttribute("{barrecode}.no_barrecode", "Identifiant", PK = true)]
            public long? Id;
            [AutoSqlAttribute("{barrecode}.no_barreent", "Entête")]
            public long IDParent;
            [AutoSqlAttribute("{barrecode}.code", "Code lu")]
            public string Code;
            [AutoSqlAttribute("{barrecode}.qte", "Quantité")]
            public long Qte = 1;
            [AutoSqlAttribute("{barrecode}.no_dispotaille", "Taille reconnue")]
            public long? NoDispotaille;
            [AutoSqlAttribute("{barrecode}.no_critmod", "Produit reconnu")]
            public long? NoCritmod;
            [AutoSqlAttribute("{modele}.code_modele", "Code du modèle")]
            public string CodeModele;
            [AutoSqlAttribute("{critmod}.libelle", "Libellé du produit")]
            public string Libelle;
            [AutoSqlAttribute("{libtaille}.libelle", "Taille")]
            public string Taille;
            [AutoSqlAttribute("{barrecode}.no_dispotaille IS NOT NULL", "Code reconnu")]
            public bool Connu;
            [AutoSqlAttribute("{barrecode}.datescan", "Date de lecture")]
            public DateTime DateScan;

            internal const string From = "barrecode AS b LEFT JOIN dispotaille AS d ON (d.no_dispotaille = b.no_dispotaille) LEFT JOIN libtaille AS lt ON (lt.no_libtaille = d.no_libtaille) "
                + "LEFT JOIN critmod AS c ON (c.no_critmod = b.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)";

            /// <summary>The codes of a header, those whose code or product label contains the search text.</summary>
            public static PagedResult<BarreCode> Load(ContexteMetier ctx, long idParent, string search, PagerConfig pager)
            {
                var q = new AutoSqlQuery<BarreCode>(From, "b.no_barreent = @parent" + (string.IsNullOrEmpty(search) ? "" : " AND (b.code ILIKE @search OR c.libelle ILIKE @search)"));
                q.Parameters["parent"] = idParent;
                if (!string.IsNullOrEmpty(search)) q.Parameters["search"] = "%" + search + "%";
                return PagedQuery<BarreCode>.RunAsync(ctx, q, pager).GetAwaiter().GetResult();
            }

            internal static BarreCode LoadOne(ContexteMetier ctx, long id)
            {
                var q = new AutoSqlQuery<BarreCode>(From, "b.no_barrecode = @id");
                q.Parameters["id"] = id;
                return PagedQuery<BarreCode>.RunAsync(ctx, q, new PagerConfig { Nb = 1 }).GetAwaiter().GetResult().Items.FirstOrDefault();
            }
        }

        /// <summary>A batch of scanned codes.</summary>
        public class BarreCodes : List<BarreCode> { }

        private static readonly ConcurrentDictionary<long, bool> running = new ConcurrentDictionary<long, bool>();

        public long? NoBarreEnt;
        public long? NoMagasin;
        public TypeBarres TypeEnt;
        public string Libelle;
        public long? NoMembre;
        public long? NoInvent;
        public long? NoMagasinlien;
        public long? NoProfil;
        public WebServiceSession session;
        public decimal? CoefPa;
        public long? NoTask;
        public string Tag;
        public bool LienAuto;
        public int? PolitiqueDeSaisie;
        public string Option;
        public DateTime DateModification;
        public bool isCloture;
        private readonly List<long> liens = new List<long>();

        public bool IsCreation() => NoBarreEnt == null;

        public static MetierBarre LoadFromBarreEnt(ContexteMetier ctx, long id) => Load(ctx, "no_barreent = {0}", id);

        /// <summary>The last header with that tag, or a new one.</summary>
        public static MetierBarre LoadFromBarreEnt(ContexteMetier ctx, string tag) => Load(ctx, "tag = {0}", tag);

        private static MetierBarre Load(ContexteMetier ctx, string where, object arg)
        {
            var m = new MetierBarre();
            using (var cmd = ctx.Command("SELECT no_barreent, typeent, libelle, no_magasin, no_magasinlien, no_membre, no_invent, no_profil, coefpa, notask, tag, lienauto, politique, option, cloture, t_lastmodif FROM barreent WHERE " + where + " ORDER BY no_barreent DESC LIMIT 1", arg))
            using (var r = cmd.ExecuteReader())
                if (r.Read())
                {
                    T Get<T>(int i) => ContexteMetier.Convert<T>(r.GetValue(i));
                    m.NoBarreEnt = r.GetInt64(0); m.TypeEnt = (TypeBarres)r.GetInt32(1); m.Libelle = Get<string>(2); m.NoMagasin = Get<long?>(3);
                    m.NoMagasinlien = Get<long?>(4); m.NoMembre = Get<long?>(5); m.NoInvent = Get<long?>(6); m.NoProfil = Get<long?>(7);
                    m.CoefPa = Get<decimal?>(8); m.NoTask = Get<long?>(9); m.Tag = Get<string>(10); m.LienAuto = r.GetBoolean(11);
                    m.PolitiqueDeSaisie = Get<int?>(12); m.Option = Get<string>(13); m.isCloture = r.GetBoolean(14); m.DateModification = r.GetDateTime(15);
                }
            if (m.NoBarreEnt != null)
                m.liens.AddRange(ctx.SqlListAsync<long>("SELECT no_lien FROM barrelien WHERE no_barreent = {0} ORDER BY no_lien", m.NoBarreEnt.Value).Result);
            return m;
        }

        /// <summary>A new document: the movement written at close is the header's own.</summary>
        public void AddLien() => liens.Clear();

        public void AddLien(List<long> bons) => liens.AddRange(bons.Where(b => !liens.Contains(b)));

        /// <summary>Links documents given by printed number "NUR-sequence" (orders first, then movements).</summary>
        public void AddNoLien(ContexteMetier ctx, List<string> bons)
        {
            foreach (var b in bons)
            {
                var p = b.Trim().Split('-');
                if (p.Length != 2 || !long.TryParse(p[0], out var nur) || !long.TryParse(p[1], out var seq))
                    throw new Exception("Numéro de bon invalide : " + b);
                long code = (seq << 14) | nur;
                long? no = ctx.SqlGet<long?>("SELECT no_entcde FROM entcde WHERE code_ent = {0} AND quarantaine = 0", code)
                    ?? ctx.SqlGet<long?>("SELECT no_mvtmagasin FROM mvtmagasin WHERE code_ent = {0} AND quarantaine = 0 ORDER BY no_mvtmagasin LIMIT 1", code);
                if (no == null) throw new Exception("Bon inconnu : " + b);
                if (!liens.Contains(no.Value)) liens.Add(no.Value);
            }
        }

        public void RemoveAll()
        {
            liens.Clear();
            NoMagasinlien = null;
            NoInvent = null;
        }

        public void Sauvegarde(ContexteMetier ctx)
        {
            object[] v = { (int)TypeEnt, Libelle, NoMagasin, NoMagasinlien, NoMembre, NoInvent, NoProfil, CoefPa, NoTask, Tag, LienAuto, PolitiqueDeSaisie, Option };
            if (NoBarreEnt == null)
                NoBarreEnt = ctx.SqlGet<long>("INSERT INTO barreent (typeent, libelle, no_magasin, no_magasinlien, no_membre, no_invent, no_profil, coefpa, notask, tag, lienauto, politique, option) "
                    + "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}) RETURNING no_barreent", v);
            else
                ctx.SqlGet<int>("UPDATE barreent SET typeent = {0}, libelle = {1}, no_magasin = {2}, no_magasinlien = {3}, no_membre = {4}, no_invent = {5}, no_profil = {6}, "
                    + "coefpa = {7}, notask = {8}, tag = {9}, lienauto = {10}, politique = {11}, option = {12}, t_lastmodif = now() WHERE no_barreent = {13}", v.Append(NoBarreEnt.Value).ToArray());
            ctx.SqlGet<int>("DELETE FROM barrelien WHERE no_barreent = {0}", NoBarreEnt.Value);
            foreach (var l in liens) ctx.SqlGet<int>("INSERT INTO barrelien (no_barreent, no_lien) VALUES ({0}, {1})", NoBarreEnt.Value, l);
            DateModification = ctx.SqlGet<DateTime>("SELECT t_lastmodif FROM barreent WHERE no_barreent = {0}", NoBarreEnt.Value);
        }

        /// <summary>Links the open orders of the header's store that hold the scanned sizes.</summary>
        public void AutoSelectionDesCommandes(ContexteMetier ctx)
        {
            AddLien(ctx.SqlListAsync<long>("SELECT DISTINCT e.no_entcde FROM entcde e JOIN ligcde l USING(no_entcde) JOIN detcde d USING(no_ligcde) "
                + "JOIN article a ON (a.no_article = d.no_article) JOIN barrecode b ON (b.no_dispotaille = a.no_dispotaille) "
                + "WHERE b.no_barreent = {0} AND a.no_magasin = {1} AND NOT e.annulation AND e.quarantaine = 0 AND e.maj = 2 AND d.qt_cde - d.qt_liv - d.qt_ann > 0 ORDER BY 1",
                NoBarreEnt.Value, NoMagasin ?? 0).Result);
            Sauvegarde(ctx);
        }

        private static MetierBarre Open(ContexteMetier ctx, long id)
        {
            var m = LoadFromBarreEnt(ctx, id);
            if (m.IsCreation()) throw new Exception("Entête de saisie inconnue : " + id);
            if (m.isCloture) throw new Exception("Le mouvement est clôturé");
            return m;
        }

        private static MetierBarre Open(ContexteMetier ctx, string id)
        {
            if (!long.TryParse(id, out var no)) throw new Exception("Entête de saisie inconnue : " + id);
            return Open(ctx, no);
        }

        /// <summary>The size (no_dispotaille, no_critmod) a barcode, EAN or GTIN stands for, leading zeros aside.</summary>
        internal static (long, long)? Resolve(ContexteMetier ctx, string code)
        {
            using var cmd = ctx.Command("SELECT cc.no_dispotaille, cc.no_critmod FROM code c JOIN critcode cc ON (cc.no_code = c.no_code) "
                + "WHERE LTRIM(TRIM(c.code), '0') = LTRIM(TRIM({0}), '0') ORDER BY c.type LIMIT 1", code ?? "");
            using var r = cmd.ExecuteReader();
            return r.Read() ? (r.GetInt64(0), r.GetInt64(1)) : null;
        }

        public static void AddBarre(ContexteMetier ctx, WebServiceSession session, BarreCode data)
        {
            Open(ctx, data.IDParent);
            var size = Resolve(ctx, data.Code);
            data.Id = ctx.SqlGet<long>("INSERT INTO barrecode (no_barreent, code, qte, no_dispotaille, no_critmod) VALUES ({0}, {1}, {2}, {3}, {4}) RETURNING no_barrecode",
                data.IDParent, data.Code?.Trim(), (int)data.Qte, size?.Item1, size?.Item2);
            ctx.SqlGet<int>("UPDATE barreent SET t_lastmodif = now() WHERE no_barreent = {0}", data.IDParent);
            var saved = BarreCode.LoadOne(ctx, data.Id.Value);
            data.NoDispotaille = saved.NoDispotaille; data.NoCritmod = saved.NoCritmod; data.CodeModele = saved.CodeModele;
            data.Libelle = saved.Libelle; data.Taille = saved.Taille; data.Connu = saved.Connu; data.DateScan = saved.DateScan;
        }

        public static void AddBarres(ContexteMetier ctx, WebServiceSession session, BarreCodes datas)
        {
            foreach (var d in datas ?? new BarreCodes()) AddBarre(ctx, session, d);
        }

        /// <summary>Sets the total quantity of a size (given by its number), keeping one code for it.</summary>
        public static void SetBarre(ContexteMetier ctx, WebServiceSession session, string id, string noDispotaille, long qte)
        {
            var m = Open(ctx, id);
            long nd = long.TryParse(noDispotaille, out var n) ? n : 0;
            long? critmod = ctx.SqlGet<long?>("SELECT no_critmod FROM dispotaille WHERE no_dispotaille = {0}", nd);
            if (critmod == null) throw new Exception("Taille inconnue : " + noDispotaille);
            string code = ctx.SqlGet<string>("SELECT code FROM barrecode WHERE no_barreent = {0} AND no_dispotaille = {1} ORDER BY no_barrecode LIMIT 1", m.NoBarreEnt.Value, nd)
                ?? ctx.SqlGet<string>("SELECT TRIM(c.code) FROM code c JOIN critcode cc ON (cc.no_code = c.no_code) WHERE cc.no_dispotaille = {0} ORDER BY c.type LIMIT 1", nd);
            SetQte(ctx, m.NoBarreEnt.Value, nd, critmod.Value, code, qte);
        }

        /// <summary>Sets the total quantity of the size a code stands for, keeping that code only.</summary>
        public static void SetBarreCode(ContexteMetier ctx, WebServiceSession session, string id, string code, long qte)
        {
            var m = Open(ctx, id);
            var size = Resolve(ctx, code) ?? throw new Exception("Code-barres inconnu : " + code);
            SetQte(ctx, m.NoBarreEnt.Value, size.Item1, size.Item2, code.Trim(), qte);
        }

        private static void SetQte(ContexteMetier ctx, long id, long noDispotaille, long noCritmod, string code, long qte)
        {
            ctx.SqlGet<int>("DELETE FROM barrecode WHERE no_barreent = {0} AND no_dispotaille = {1}", id, noDispotaille);
            if (qte != 0)
                ctx.SqlGet<int>("INSERT INTO barrecode (no_barreent, code, qte, no_dispotaille, no_critmod) VALUES ({0}, {1}, {2}, {3}, {4})", id, code, (int)qte, noDispotaille, noCritmod);
            ctx.SqlGet<int>("UPDATE barreent SET t_lastmodif = now() WHERE no_barreent = {0}", id);
        }

        /// <summary>"a:b,c:d" as a dictionary with lower-case keys.</summary>
        public static Dictionary<string, string> GetOptions(string options)
        {
            var d = new Dictionary<string, string>();
            foreach (var o in (options ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = o.Split(':', 2);
                d[kv[0].Trim().ToLower()] = kv.Length > 1 ? kv[1].Trim() : "";
            }
            return d;
        }

        public static bool GetBarreClotureTermine(long id) => !running.ContainsKey(id);

        /// <summary>
        /// Closes a header: writes its movement and moves the stock, then hands the movement numbers on.
        /// GetBarreClotureTermine is false while it runs.
        /// </summary>
        public static void MajApi(ContexteMetier ctx, WebServiceSession session, long id, string options, Action<List<long>> onMvtsCreated = null)
        {
            var m = Open(ctx, id);
            if (!running.TryAdd(id, true)) return;
            List<long> mvts;
            try
            {
                ctx.Transaction();
                try
                {
                    mvts = m.Cloture(ctx, GetOptions(options));
                    ctx.Commit();
                }
                catch
                {
                    ctx.RollBack();
                    throw;
                }
            }
            finally { running.TryRemove(id, out _); }
            onMvtsCreated?.Invoke(mvts);
        }

        private static bool Opt(Dictionary<string, string> o, string key, bool def) => o.TryGetValue(key, out var v) ? v.ToLower() == "true" : def;

        private List<long> Cloture(ContexteMetier ctx, Dictionary<string, string> options)
        {
            long store = NoMagasin ?? throw new Exception("Magasin obligatoire");
            TypeRealMvt type = TypeEnt switch
            {
                TypeBarres.Inventaire => TypeRealMvt.INVENTAIRE,
                TypeBarres.TransfertAttente => TypeRealMvt.TRANSFERT,
                TypeBarres.controle or TypeBarres.renouvellement => TypeRealMvt.CONTROLE,
                _ => TypeRealMvt.ENTREE_DE_MARCHANDISE,
            };
            if (type == TypeRealMvt.TRANSFERT && NoMagasinlien == null) throw new Exception("Le magasin de destination est obligatoire pour un transfert");
            bool moveStock = type switch
            {
                TypeRealMvt.INVENTAIRE => Opt(options, "autoinvent", true),
                TypeRealMvt.CONTROLE => false,
                _ => true,
            };

            // Scanned quantities per size, unknown codes aside
            var lines = new List<(long dispo, int qte)>();
            using (var cmd = ctx.Command("SELECT no_dispotaille, SUM(qte)::int FROM barrecode WHERE no_barreent = {0} AND no_dispotaille IS NOT NULL GROUP BY no_dispotaille ORDER BY no_dispotaille", NoBarreEnt.Value))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) lines.Add((r.GetInt64(0), r.GetInt32(1)));

            long no = ctx.SqlGet<long>("SELECT (nextval('mvt_seq') << 14) | {0}", (long)ctx.NUR);
            long lien = liens.Count > 0 ? (ctx.SqlGet<long?>("SELECT lien FROM mvtmagasin WHERE no_mvtmagasin = {0}", liens[0]) ?? no) : no;
            ctx.SqlGet<int>("INSERT INTO mvtmagasin (no_mvtmagasin, code_ent, typeent, soustypemvt, no_magasin, no_magasinlien, lien, tag, libelle, no_barreent, isnotmaj) "
                + "VALUES ({0}, {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9})",
                no, (int)type, (int)(TypeEnt == TypeBarres.renouvellement ? TypeUniversalMvt.Renouvellement : TypeUniversalMvt.Normal),
                store, NoMagasinlien, lien, Tag, Libelle ?? "", NoBarreEnt.Value, !moveStock);

            int total = 0, expectedTotal = 0;
            foreach (var (dispo, qte) in lines)
            {
                long article = Article(ctx, dispo, store);
                int expected = type switch
                {
                    TypeRealMvt.INVENTAIRE => ctx.SqlGet<int>("SELECT stock FROM article WHERE no_article = {0}", article),
                    TypeRealMvt.CONTROLE => ctx.SqlGet<int>("SELECT COALESCE(SUM(d.qte), 0)::int FROM mvtmagasindet d JOIN article a ON (a.no_article = d.no_article) "
                        + "WHERE d.no_mvtmagasin = ANY({0}) AND a.no_dispotaille = {1}", liens.ToArray(), dispo),
                    _ => qte,
                };
                if (moveStock)
                    switch (type)
                    {
                        case TypeRealMvt.INVENTAIRE:
                            ctx.SqlGet<int>("UPDATE article SET stock = {0}, t_lastmodif = now() WHERE no_article = {1}", qte, article);
                            break;
                        case TypeRealMvt.TRANSFERT:
                            ctx.SqlGet<int>("UPDATE article SET stock = stock - {0}, t_lastmodif = now() WHERE no_article = {1}", qte, article);
                            ctx.SqlGet<int>("UPDATE article SET qtrarep = qtrarep + {0}, t_lastmodif = now() WHERE no_article = {1}", qte, Article(ctx, dispo, NoMagasinlien.Value));
                            break;
                        default:
                            ctx.SqlGet<int>("UPDATE article SET stock = stock + {0}, t_lastmodif = now() WHERE no_article = {1}", qte, article);
                            Livrer(ctx, article, qte);
                            break;
                    }
                ctx.SqlGet<int>("INSERT INTO mvtmagasindet (no_mvtmagasin, no_article, qte, qte_cde, pva) SELECT {0}, no_article, {1}, {2}, pva FROM article WHERE no_article = {3}",
                    no, qte, expected, article);
                total += qte;
                expectedTotal += expected;
            }
            // A receipt that keeps no remainder cancels what its orders still wait for
            if (type == TypeRealMvt.ENTREE_DE_MARCHANDISE && liens.Count > 0 && !Opt(options, "reliquat", true))
            {
                ctx.SqlGet<int>("UPDATE article a SET cde = GREATEST(a.cde - (d.qt_cde - d.qt_liv - d.qt_ann), 0) FROM detcde d JOIN ligcde l USING(no_ligcde) WHERE d.no_article = a.no_article AND l.no_entcde = ANY({0})", liens.ToArray());
                ctx.SqlGet<int>("UPDATE detcde d SET qt_ann = d.qt_cde - d.qt_liv, t_lastmodif = now() FROM ligcde l WHERE l.no_ligcde = d.no_ligcde AND l.no_entcde = ANY({0})", liens.ToArray());
                ctx.SqlGet<int>("UPDATE entcde e SET qt_ann = e.qt_cde - e.qt_liv WHERE e.no_entcde = ANY({0})", liens.ToArray());
            }
            ctx.SqlGet<int>("UPDATE mvtmagasin SET t_qt_cde = {0}, t_qt_mvtcde = {1} WHERE no_mvtmagasin = {2}",
                type == TypeRealMvt.CONTROLE ? expectedTotal : total, total, no);
            ctx.SqlGet<int>("UPDATE barreent SET cloture = true, t_lastmodif = now() WHERE no_barreent = {0}", NoBarreEnt.Value);
            isCloture = true;
            return new List<long> { no };
        }

        /// <summary>Delivers a received quantity against the linked orders' lines of that article, oldest first.</summary>
        private void Livrer(ContexteMetier ctx, long article, int qte)
        {
            if (liens.Count == 0) return;
            var rows = new List<(long det, long ent, int reste)>();
            using (var cmd = ctx.Command("SELECT d.no_detcde, l.no_entcde, d.qt_cde - d.qt_liv - d.qt_ann FROM detcde d JOIN ligcde l USING(no_ligcde) JOIN entcde e USING(no_entcde) "
                + "WHERE d.no_article = {0} AND l.no_entcde = ANY({1}) AND NOT e.annulation AND d.qt_cde - d.qt_liv - d.qt_ann > 0 ORDER BY d.no_detcde", article, liens.ToArray()))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) rows.Add((r.GetInt64(0), r.GetInt64(1), r.GetInt32(2)));
            foreach (var (det, ent, reste) in rows)
            {
                int q = Math.Min(reste, qte);
                if (q <= 0) break;
                ctx.SqlGet<int>("UPDATE detcde SET qt_liv = qt_liv + {0}, t_lastmodif = now() WHERE no_detcde = {1}", q, det);
                ctx.SqlGet<int>("UPDATE entcde SET qt_liv = qt_liv + {0} WHERE no_entcde = {1}", q, ent);
                ctx.SqlGet<int>("UPDATE article SET cde = GREATEST(cde - {0}, 0) WHERE no_article = {1}", q, article);
                qte -= q;
            }
        }

        /// <summary>The article of a size in a store, created (with the size's price) when the store never had it.</summary>
        internal static long Article(ContexteMetier ctx, long noDispotaille, long store)
        {
            long? a = ctx.SqlGet<long?>("SELECT no_article FROM article WHERE no_dispotaille = {0} AND no_magasin = {1} ORDER BY no_article LIMIT 1", noDispotaille, store);
            return a ?? ctx.SqlGet<long>("INSERT INTO article (no_article, no_critmod, no_libtaille, no_dispotaille, no_magasin, pva) SELECT (SELECT COALESCE(MAX(no_article), 0) + 1 FROM article), d.no_critmod, d.no_libtaille, d.no_dispotaille, {1}, "
                + "COALESCE((SELECT MAX(pva) FROM article WHERE no_dispotaille = d.no_dispotaille), 0) FROM dispotaille d WHERE d.no_dispotaille = {0} RETURNING no_article", noDispotaille, store);
        }
    }
}

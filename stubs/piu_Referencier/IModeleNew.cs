// Stand-in for the missing piu_Referencier library (model importer): only the members this back end calls.
// A StructureModele is a model-import draft: the model, its critmod, its sizes and, per size, the
// quantities per shop. It is kept as JSON in tmpmodele.modele and turned into modele/critmod/dispotaille/article rows.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;

namespace piu_Referencier.Importateur
{
    public static partial class IModeleNew
    {
        public partial class GroupRef
        {
            public long? No { get; set; }
            public string LibelleFourn { get; set; }
            public string LibellePolaris { get; set; }
        }

        public class CdeMagasin
        {
            public int CodeMagasin { get; set; }
            public int OrderEclatement { get; set; } = -1;
            public int? Qte { get; set; }
            public decimal? PCF { get; set; }
            public decimal? Pv { get; set; }
            public int? QteEcla { get; set; }
            public int QtePreDejaEcla { get; set; }
            public int QtePreEcla { get; set; }
            public bool Existe { get; set; }
        }

        public class structureTaille
        {
            public string Taille { get; set; }
            public string TailleFour { get; set; }
            public decimal? PCF { get; set; }
            public decimal? Pv { get; set; }
            public int QteCde { get; set; }
            public CdeMagasin[] CdeMagasins { get; set; } = new CdeMagasin[0];
        }

        public class StructStock
        {
            public int stock { get; set; }
            public int stockcol { get; set; }
            public int nbcol { get; set; }
            public string libelle { get; set; }
            public long? no_article { get; set; }
            public long no_critmod { get; set; }
        }

        public class StructureModele : SerializableJSON<StructureModele>
        {
            public long? NoTmpModele { get; set; }
            public long? No_Modele { get; set; }
            public long? No_CritMod { get; set; }
            public GroupRef Classification { get; set; } = new GroupRef();
            public GroupRef Fournisseur { get; set; } = new GroupRef();
            public GroupRef Collection { get; set; } = new GroupRef();
            public GroupRef Marque { get; set; } = new GroupRef();
            public GroupRef GrilleTaille { get; set; } = new GroupRef();
            public string Code_Modele { get; set; }
            public string LibelleModele { get; set; }
            public string LibelleCritere { get; set; }
            public string[] ProprieteModele { get; set; } = new string[60];
            public string[] ProprieteCritmod { get; set; } = new string[40];
            public decimal? CoefPa { get; set; }
            public decimal? PCF { get; set; }
            public decimal? Pv { get; set; }
            [JsonProperty("dateprecde")]
            public string Dateprecde { get; set; }
            public structureTaille[] Tailles { get; set; } = new structureTaille[0];
            public bool FullEclat { get; set; }
            public int QteCde { get; set; }

            /// <summary>Totals of the ordered quantities, per size and for the model.</summary>
            public void CalculCde()
            {
                foreach (var t in Tailles)
                    t.QteCde = (t.CdeMagasins ?? new CdeMagasin[0]).Sum(c => c.Qte ?? 0);
                QteCde = Tailles.Sum(t => t.QteCde);
            }
        }

        private static T Get<T>(DataVega r, int i) => r.IsDBNull(i) ? default(T) : (T)Convert.ChangeType(r.GetValue(i), Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));

        /// <summary>The model part (modele, brand, its first supplier, size grid) of a model number.</summary>
        private static void LoadModele(ContexteMetier ctx, long noModele, StructureModele into)
        {
            ctx.SqlRows(@"SELECT m.no_modele, m.code_modele, m.libelle, m.no_marque, ma.nom, m.no_grille_taille, g.libelle, f.no_fournisseur, f.nom
                FROM modele AS m LEFT JOIN marque AS ma USING(no_marque) LEFT JOIN grille_taille AS g USING(no_grille_taille)
                LEFT JOIN fournisseur AS f ON(f.no_fournisseur = (SELECT no_fournisseur FROM lienfourmarque AS fm WHERE fm.no_marque = m.no_marque ORDER BY no_fournisseur LIMIT 1))
                WHERE m.no_modele = {0}", data =>
            {
                var r = data.DataReader;
                into.No_Modele = r.GetInt64(0);
                into.Code_Modele = Get<string>(r, 1);
                into.LibelleModele = Get<string>(r, 2);
                into.Marque = new GroupRef { No = Get<long?>(r, 3), LibelleFourn = Get<string>(r, 4), LibellePolaris = Get<string>(r, 4) };
                into.GrilleTaille = new GroupRef { No = Get<long?>(r, 5), LibelleFourn = Get<string>(r, 6), LibellePolaris = Get<string>(r, 6) };
                into.Fournisseur = new GroupRef { No = Get<long?>(r, 7), LibelleFourn = Get<string>(r, 8), LibellePolaris = Get<string>(r, 8) };
            }, noModele);
        }

        public static StructureModele LoadCritmod(ContexteMetier ctx, long noCritmod, long noMagasin) => LoadCritmod(ctx, noCritmod, noMagasin, new StructureModele());

        /// <summary>A draft of a critmod: its model, and its sizes with, per size, the shops holding the size.</summary>
        public static StructureModele LoadCritmod(ContexteMetier ctx, long noCritmod, long noMagasin, StructureModele into)
        {
            long? noModele = ctx.SqlGet<long?>("SELECT no_modele FROM critmod WHERE no_critmod = {0}", noCritmod);
            if (noModele == null) return into;
            LoadModele(ctx, noModele.Value, into);
            into.No_CritMod = noCritmod;
            into.LibelleCritere = ctx.SqlGet<string>("SELECT libelle FROM critmod WHERE no_critmod = {0}", noCritmod);
            var tailles = new List<structureTaille>();
            ctx.SqlRows(@"SELECT lt.libelle, d.libellefour, lt.no_libtaille FROM dispotaille AS d LEFT JOIN libtaille AS lt USING(no_libtaille)
                WHERE d.no_critmod = {0} ORDER BY lt.ordre", data =>
                tailles.Add(new structureTaille { Taille = data.DataReader.GetString(0), TailleFour = Get<string>(data.DataReader, 1) ?? data.DataReader.GetString(0) }), noCritmod);
            foreach (var t in tailles)
            {
                var cdes = new List<CdeMagasin>();
                ctx.SqlRows(@"SELECT m.code_magasin, a.cde FROM article AS a LEFT JOIN libtaille AS lt USING(no_libtaille) LEFT JOIN magasin AS m USING(no_magasin)
                    WHERE a.no_critmod = {0} AND lt.libelle = {1} ORDER BY m.code_magasin", data =>
                    cdes.Add(new CdeMagasin { CodeMagasin = data.DataReader.GetInt32(0), Qte = Get<int?>(data.DataReader, 1) }), noCritmod, t.Taille);
                t.CdeMagasins = cdes.ToArray();
            }
            into.Tailles = tailles.ToArray();
            return into;
        }

        /// <summary>A draft of a model: its sizes are those of its size grid.</summary>
        public static StructureModele LoadModeleGrille(ContexteMetier ctx, long noRef, StructureModele into)
        {
            LoadModele(ctx, noRef, into);
            if (into.No_Modele == null) return into;
            var tailles = new List<structureTaille>();
            ctx.SqlRows("SELECT libelle FROM libtaille WHERE no_grille_taille = {0} AND quarantaine = 0 ORDER BY ordre", data =>
                tailles.Add(new structureTaille { Taille = data.DataReader.GetString(0), TailleFour = data.DataReader.GetString(0) }), into.GrilleTaille.No ?? 0);
            into.Tailles = tailles.ToArray();
            return into;
        }

        /// <summary>The insert of a tmpmodele row holding the draft (its number comes back as the one magic value).</summary>
        public static Instruction InstTmpModele(ContexteMetier ctx, StructureModele s, GroupRef fournisseur, string user)
        {
            s.Fournisseur = fournisseur ?? s.Fournisseur;
            s.CalculCde();
            return new InsInsertMagic("tmpmodele", new Field[]
            {
                new MagicField("no_tmpmodele"),
                new Field("modele", s.ToJSON()),
                new Field("no_critmod", (object)s.No_CritMod ?? "%nil%"),
                new Field("no_modele", (object)s.No_Modele ?? "%nil%"),
                new Field("no_fournisseur", (object)s.Fournisseur?.No ?? "%nil%"),
                new Field("no_collection", (object)s.Collection?.No ?? "%nil%"),
                new Field("no_marque", (object)s.Marque?.No ?? "%nil%"),
                new Field("groupinsert", user ?? ""),
                new Field("dateinsert", DateTime.Now),
                new Field("datemodification", DateTime.Now),
                new Field("erreur", "")
            });
        }

        /// <summary>
        /// Creates what the draft names and the base lacks: the model (by its code), the critmod, and one
        /// dispotaille and one article of the replicator's shop per size of the grid. Fills No_Modele and
        /// No_CritMod. Returns "" or the error text.
        /// </summary>
        public static string CreationModele(ContexteMetier ctx, StructureModele s, bool creerTailles)
        {
            if (string.IsNullOrWhiteSpace(s.Code_Modele))
                return "Code modèle manquant";
            if (s.GrilleTaille?.No == null)
                return "Grille de tailles manquante : " + s.Code_Modele;
            var grille = new Dictionary<string, long>();
            ctx.SqlRows("SELECT libelle, no_libtaille FROM libtaille WHERE no_grille_taille = {0} AND quarantaine = 0", data =>
                grille[data.DataReader.GetString(0)] = data.DataReader.GetInt64(1), s.GrilleTaille.No.Value);
            foreach (var t in s.Tailles)
                if (!grille.ContainsKey(t.Taille))
                    return "Taille non trouvée : " + t.Taille + " sur le modèle " + s.Code_Modele;

            if (s.No_Modele == null || s.No_Modele == 0)
                s.No_Modele = ctx.SqlGet<long?>("SELECT no_modele FROM modele WHERE code_modele = {0} ORDER BY no_modele LIMIT 1", s.Code_Modele);
            if (s.No_Modele == null)
                s.No_Modele = ctx.SqlGet<long>("INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_grille_taille) VALUES ((SELECT COALESCE(max(no_modele), 0) + 1 FROM modele), {0}, {1}, {2}, {3}) RETURNING no_modele",
                    s.Code_Modele, s.LibelleModele ?? s.Code_Modele, (object)s.Marque?.No ?? DBNull.Value, s.GrilleTaille.No.Value);
            if (s.No_CritMod == null || s.No_CritMod == 0)
                s.No_CritMod = ctx.SqlGet<long>("INSERT INTO critmod (no_critmod, no_modele, libelle) VALUES ((SELECT COALESCE(max(no_critmod), 0) + 1 FROM critmod), {0}, {1}) RETURNING no_critmod", s.No_Modele.Value, s.LibelleCritere ?? "");
            if (!creerTailles) return "";
            long noMagasin = Convert.ToInt64(ctx.RepNoMagasin);
            foreach (var t in s.Tailles)
            {
                long noLib = grille[t.Taille];
                long? noDispo = ctx.SqlGet<long?>("SELECT no_dispotaille FROM dispotaille WHERE no_critmod = {0} AND no_libtaille = {1}", s.No_CritMod.Value, noLib);
                if (noDispo == null)
                    noDispo = ctx.SqlGet<long>("INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille, libellefour) VALUES ((SELECT COALESCE(max(no_dispotaille), 0) + 1 FROM dispotaille), {0}, {1}, {2}) RETURNING no_dispotaille", s.No_CritMod.Value, noLib, t.TailleFour ?? t.Taille);
                if (ctx.SqlGet<long?>("SELECT no_article FROM article WHERE no_dispotaille = {0} AND no_magasin = {1}", noDispo.Value, noMagasin) == null)
                    ctx.SqlGet<long>("INSERT INTO article (no_article, no_critmod, no_libtaille, no_dispotaille, no_magasin, stock, cde, pva) VALUES ((SELECT COALESCE(max(no_article), 0) + 1 FROM article), {0}, {1}, {2}, {3}, 0, 0, {4}) RETURNING no_article",
                        s.No_CritMod.Value, noLib, noDispo.Value, noMagasin, t.Pv ?? s.Pv ?? 0m);
            }
            return "";
        }
    }
}

// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
// A consignment item of the Dorrilix partner is a row of table dorrilix (sold once date_vente is set by the sale);
// its seller is a customer found by external reference (prefix "Dorrilix") or e-mail; its classification is one of table classification.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using piu_Clients;
using RepGestionBase;
using WebServiceCore.SQL;

namespace piu_GestionStock.Metier.Autre
{
    public class MetierDorrilix
    {
        public const string Prefix = "Dorrilix";
        /// <summary>User setting holding the code of the classification used when an item gives none.</summary>
        public const string ParamClassificationDefaut = "ParamsDorrilixClassification";

        private long? no;
        public string Code, Libelle, Email, CodeClassification;
        public decimal PvTTC, MontantCh;
        public List<string> ExClient;
        public long NoMagasin;
        public RepCommon.TypeQuarantaine Quarantaine;
        private long? noMembre, noClassification;

        public bool IsCreation() => no == null;

        /// <summary>The item of this code, or a new one.</summary>
        public static MetierDorrilix LoadFromDorrilix(ContexteMetier ctx, string code)
        {
            var d = new MetierDorrilix { Code = code };
            if (string.IsNullOrWhiteSpace(code)) return d;
            using (var cmd = ctx.Command("SELECT d.no_dorrilix, d.libelle, d.pvttc, d.montantch, d.exclient, d.email, d.no_magasin, d.quarantaine, c.t_coderef FROM dorrilix d LEFT JOIN classification c ON c.no_classification = d.no_classification WHERE d.code = {0}", code.Trim()))
            using (var rd = cmd.ExecuteReader())
                if (rd.Read())
                {
                    var r = new DataVega(rd);
                    d.no = r.Get<long>("no_dorrilix"); d.Libelle = r.Get<string>("libelle"); d.PvTTC = r.Get<decimal>("pvttc"); d.MontantCh = r.Get<decimal>("montantch");
                    d.ExClient = (r.Get<string>("exclient") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(); d.Email = r.Get<string>("email");
                    d.NoMagasin = r.Get<long>("no_magasin"); d.Quarantaine = (RepCommon.TypeQuarantaine)r.Get<int>("quarantaine"); d.CodeClassification = r.Get<string>("t_coderef");
                }
            return d;
        }

        /// <summary>Error codes (see Dorrilix.PostReference); empty when the item can be saved. Resolves the seller and the classification.</summary>
        public List<int> CheckData(ContexteMetier ctx)
        {
            var erreurs = new List<int>();
            noMembre = new MetierClient.ClientId { RefsExt = ExClient, Mail = Email }.GetNoMembre(ctx, Prefix);
            if (noMembre == null) erreurs.Add(1);
            if (PvTTC <= 0) erreurs.Add(2);
            if (MontantCh <= 0) erreurs.Add(3);
            if (string.IsNullOrWhiteSpace(Code)) erreurs.Add(4);
            if (!string.IsNullOrWhiteSpace(Email) && !Regex.IsMatch(Email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) erreurs.Add(5);
            string classification = CodeClassification;
            if (string.IsNullOrWhiteSpace(classification))
            {
                classification = ctx.UserParams.GetString(ParamClassificationDefaut);
                if (string.IsNullOrWhiteSpace(classification)) erreurs.Add(7);
            }
            if (!string.IsNullOrWhiteSpace(classification))
            {
                noClassification = ctx.SqlGet<long?>("SELECT no_classification FROM classification WHERE t_coderef = {0} AND quarantaine = 0", classification.Trim());
                if (noClassification == null) erreurs.Add(6);
            }
            if (ctx.SqlGet<long?>("SELECT no_magasin FROM magasin WHERE no_magasin = {0}", NoMagasin) == null) erreurs.Add(8);
            return erreurs;
        }

        /// <summary>Inserts or updates the item (CheckData first resolves seller and classification).</summary>
        public void Sauvegarde(ContexteMetier ctx)
        {
            if (noMembre == null && noClassification == null) CheckData(ctx);
            object[] v = { Code?.Trim(), Libelle, PvTTC, MontantCh, string.Join(",", ExClient ?? new List<string>()), Email, noMembre, noClassification, NoMagasin, (int)Quarantaine, no ?? 0 };
            if (IsCreation())
                no = ctx.SqlGet<long>("INSERT INTO dorrilix (code, libelle, pvttc, montantch, exclient, email, no_membre, no_classification, no_magasin, quarantaine) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}::bigint, {7}::bigint, {8}, {9}) RETURNING no_dorrilix", v);
            else
                ctx.SqlGet<int>("UPDATE dorrilix SET code = {0}, libelle = {1}, pvttc = {2}, montantch = {3}, exclient = {4}, email = {5}, no_membre = COALESCE({6}::bigint, no_membre), no_classification = COALESCE({7}::bigint, no_classification), no_magasin = {8}, quarantaine = {9}, t_lastmodif = now() WHERE no_dorrilix = {10}", v);
        }

        private const string Select = "SELECT d.code, d.libelle, d.pvttc, d.montantch, d.exclient, d.email, c.t_coderef, m.code_magasin, d.date_creation, d.date_vente, d.pv_vente, d.t_lastmodif FROM dorrilix d LEFT JOIN classification c ON c.no_classification = d.no_classification LEFT JOIN magasin m ON m.no_magasin = d.no_magasin WHERE d.quarantaine = 0";

        private static string Magasin(int? codeMagasin, List<object> args)
        {
            if (codeMagasin == null) return "";
            args.Add(codeMagasin.Value);
            return " AND m.code_magasin = {" + (args.Count - 1) + "}";
        }

        /// <summary>An item as the partner sends and reads it.</summary>
        public class ReferenceDorrilix
        {
            public string Code, Description, Email, Classification;
            public decimal PVTTC, MontantCH;
            public List<string> RefsExt;
            public int CodeMagasin;
            public DateTime DateCreation;

            internal void Lire(DataVega r)
            {
                Code = r.Get<string>("code"); Description = r.Get<string>("libelle"); PVTTC = r.Get<decimal>("pvttc"); MontantCH = r.Get<decimal>("montantch");
                RefsExt = (r.Get<string>("exclient") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(); Email = r.Get<string>("email");
                Classification = r.Get<string>("t_coderef"); CodeMagasin = r.Get<int>("code_magasin"); DateCreation = r.Get<DateTime>("date_creation");
            }

            /// <summary>Items not sold yet, of a store when its code is given.</summary>
            public static PagedResult<ReferenceDorrilix> Load(ContexteMetier ctx, int? codeMagasin, PagerConfig pager)
            {
                var args = new List<object>();
                return Pages.Run(ctx, Select + " AND d.date_vente IS NULL" + Magasin(codeMagasin, args), args,
                    new Dictionary<string, string> { ["DateCreation"] = "d.date_creation", ["Code"] = "d.code" }, pager, r => { var x = new ReferenceDorrilix(); x.Lire(r); return x; });
            }
        }

        /// <summary>A sold item: the item, when and at which price it was sold.</summary>
        public class VenteDorrilix : ReferenceDorrilix
        {
            public DateTime DateVente;
            public decimal PrixVente;

            /// <summary>Items sold since a date, of a store when its code is given.</summary>
            public static PagedResult<VenteDorrilix> Load(ContexteMetier ctx, DateTime? date, int? codeMagasin, PagerConfig pager)
            {
                var args = new List<object>();
                string where = " AND d.date_vente IS NOT NULL";
                if (date != null) { args.Add(date.Value); where += " AND d.date_vente >= {0}"; }
                return Pages.Run(ctx, Select + where + Magasin(codeMagasin, args), args,
                    new Dictionary<string, string> { ["DateVente"] = "d.date_vente", ["Code"] = "d.code" }, pager,
                    r => { var x = new VenteDorrilix { DateVente = r.Get<DateTime>("date_vente"), PrixVente = r.Get<decimal>("pv_vente") }; x.Lire(r); return x; });
            }
        }

        /// <summary>A classification of the finest level: no other classification's code starts with its code.</summary>
        public class ClassificationDorrilix
        {
            public long No;
            public string Code, Libelle;

            /// <summary>By start of code and/or start of label.</summary>
            public static PagedResult<ClassificationDorrilix> Load(ContexteMetier ctx, string code, string libelle, PagerConfig pager)
            {
                var args = new List<object>();
                string where = "";
                if (!string.IsNullOrWhiteSpace(code)) { args.Add(code.Trim() + "%"); where += " AND c.t_coderef LIKE {" + (args.Count - 1) + "}"; }
                if (!string.IsNullOrWhiteSpace(libelle)) { args.Add(libelle.Trim() + "%"); where += " AND c.libelle ILIKE {" + (args.Count - 1) + "}"; }
                return Pages.Run(ctx, "SELECT c.no_classification, c.t_coderef, c.libelle FROM classification c WHERE c.quarantaine = 0 AND c.t_coderef <> ''" +
                    " AND NOT EXISTS (SELECT 1 FROM classification f WHERE f.quarantaine = 0 AND f.t_coderef <> c.t_coderef AND f.t_coderef LIKE c.t_coderef || '%')" + where, args,
                    new Dictionary<string, string> { ["Code"] = "c.t_coderef", ["Libelle"] = "c.libelle" }, pager,
                    r => new ClassificationDorrilix { No = r.Get<long>("no_classification"), Code = r.Get<string>("t_coderef"), Libelle = r.Get<string>("libelle") });
            }
        }
    }
}

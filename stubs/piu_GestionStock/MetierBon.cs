// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
// A voucher (credit note, gift cheque, ...) is a row of table bon.
using System;
using System.Collections.Generic;
using System.Linq;
using piu_Clients;
using RepGestionBase;
using WebServiceCore.SQL;

namespace piu_GestionStock.Metier.Vente
{
    public partial class MetierBon
    {
        public enum TType_Bon { AvoirClient = 0, ChequeCadeau = 1, BonAchat = 2 }

        public long? No;
        public string Code;
        public TType_Bon Type;
        public decimal Montant, Solde;
        public long? NoMembre, NoMagasin;
        public DateTime? DateValidite;

        public long? GetBonNoBon() => No;

        /// <summary>Inserts the voucher (its code defaults to a number of its own).</summary>
        public void Sauvegarde(ContexteMetier ctx)
        {
            No = ctx.SqlGet<long>("SELECT nextval('bon_no_bon_seq')");
            ctx.SqlGet<int>("INSERT INTO bon (no_bon, code, type, montant, solde, no_membre, no_magasin, date_validite) VALUES ({0}, {1}, {2}, {3}, {4}, {5}::bigint, {6}::bigint, {7}::date)",
                No.Value, string.IsNullOrWhiteSpace(Code) ? "B" + No.Value : Code.Trim(), (int)Type, Montant, Solde, NoMembre, NoMagasin, DateValidite);
        }

        /// <summary>A voucher as a connector reads it, with its customer's external references under the connector's prefix.</summary>
        public class BonClient
        {
            public long No;
            public string Code;
            public TType_Bon Type;
            public decimal Montant, Solde;
            public long? NoMembre, NoMagasin;
            public List<string> RefsExtClient;
            public DateTime DateEmission;
            public DateTime? DateValidite;
            public DateTime DerniereModification;

            private static readonly Dictionary<string, string> Tris = new Dictionary<string, string> { ["DerniereModification"] = "t_lastmodif", ["No"] = "no_bon", ["Code"] = "code" };

            /// <summary>Vouchers of a customer / a code / changed since a date; only those with a balance left, with cancelled ones too, of one type.</summary>
            internal static PagedResult<T> Load<T>(ContexteMetier ctx, string prefix, long? noMembre, string code, DateTime? depuis, bool avecSoldeSeulement, bool avecAnnules, PagerConfig pager, TType_Bon? type) where T : BonClient, new()
            {
                var args = new List<object>();
                string where = "TRUE";
                if (noMembre != null) { where += " AND no_membre = {" + args.Count + "}"; args.Add(noMembre.Value); }
                if (code != null) { where += " AND code = {" + args.Count + "}"; args.Add(code.Trim()); }
                if (depuis != null) { where += " AND t_lastmodif >= {" + args.Count + "}"; args.Add(depuis.Value); }
                if (type != null) { where += " AND type = {" + args.Count + "}"; args.Add((int)type.Value); }
                if (avecSoldeSeulement) where += " AND solde > 0";
                if (!avecAnnules) where += " AND quarantaine = 0";
                var page = Pages.Run(ctx, "SELECT no_bon, code, type, montant, solde, no_membre, no_magasin, date_emission, date_validite, t_lastmodif FROM bon WHERE " + where, args, Tris, pager ?? new PagerConfig { Sort = "DerniereModification" },
                    r => new T
                    {
                        No = r.Get<long>("no_bon"), Code = r.Get<string>("code"), Type = (TType_Bon)r.Get<int>("type"), Montant = r.Get<decimal>("montant"), Solde = r.Get<decimal>("solde"),
                        NoMembre = r.Get<long?>("no_membre"), NoMagasin = r.Get<long?>("no_magasin"), DateEmission = r.Get<DateTime>("date_emission"),
                        DateValidite = r.Get<DateTime?>("date_validite"), DerniereModification = r.Get<DateTime>("t_lastmodif"),
                    });
                foreach (var b in page.Items.Where(b => b.NoMembre != null))
                    b.RefsExtClient = ctx.SqlListAsync<string>("SELECT refext FROM membre_refext WHERE no_membre = {0} AND prefix = {1} ORDER BY refext", b.NoMembre.Value, prefix).Result;
                return page;
            }
        }

        public class DorrilixBonClient : BonClient
        {
            public static PagedResult<DorrilixBonClient> Load(ContexteMetier ctx, string prefix, long? noMembre, string code, DateTime? derniereModifDate, bool avecSoldeSeulement, bool avecAnnules, PagerConfig pager, TType_Bon type)
                => Load<DorrilixBonClient>(ctx, prefix, noMembre, code, derniereModifDate, avecSoldeSeulement, avecAnnules, pager, type);

            public static DorrilixBonClient Load(ContexteMetier ctx, string prefix, string code)
                => Load<DorrilixBonClient>(ctx, prefix, null, code, null, false, false, null, null).Items.FirstOrDefault();
        }
    }
}

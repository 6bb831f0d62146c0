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
        public enum TType_Bon { AvoirClient = 0, ChequeCadeau = 1, BonAchat = 2, CartePrePayee = 3 }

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
            internal static PagedResult<T> Load<T>(ContexteMetier ctx, string prefix, long? noMembre, string code, DateTime? depuis, bool avecSoldeSeulement, bool avecAnnules, PagerConfig pager, TType_Bon? type, long? noBon = null, string from = "bon") where T : BonClient, new()
            {
                var args = new List<object>();
                string where = "TRUE";
                if (noMembre != null) { where += " AND no_membre = {" + args.Count + "}"; args.Add(noMembre.Value); }
                if (code != null) { where += " AND code = {" + args.Count + "}"; args.Add(code.Trim()); }
                if (depuis != null) { where += " AND t_lastmodif >= {" + args.Count + "}"; args.Add(depuis.Value); }
                if (type != null) { where += " AND type = {" + args.Count + "}"; args.Add((int)type.Value); }
                if (noBon != null) { where += " AND no_bon = {" + args.Count + "}"; args.Add(noBon.Value); }
                if (avecSoldeSeulement) where += " AND solde > 0";
                if (!avecAnnules) where += " AND quarantaine = 0";
                var page = Pages.Run(ctx, "SELECT no_bon, code, type, montant, solde, no_membre, no_magasin, date_emission, date_validite, t_lastmodif FROM " + from + " WHERE " + where, args, Tris, pager ?? new PagerConfig { Sort = "DerniereModification" },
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
        public class WebConnectBonClient : BonClient
        {
            public static PagedResult<WebConnectBonClient> Load(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, long? noMembre, string code, DateTime? derniereModifDate, bool avecSoldeSeulement, bool avecAnnules, PagerConfig pager)
                => Load<WebConnectBonClient>(ctx, cfg.Prefix, noMembre, code, derniereModifDate, avecSoldeSeulement, avecAnnules, pager, null);

            public static WebConnectBonClient Load(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, string code)
                => Load<WebConnectBonClient>(ctx, cfg.Prefix, null, code, null, false, false, null, null).Items.FirstOrDefault();

            public static WebConnectBonClient Load(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, long noBon)
                => Load<WebConnectBonClient>(ctx, cfg.Prefix, null, null, null, false, false, null, null, noBon).Items.FirstOrDefault();
        }

        /// <summary>A voucher a web shop creates: code (else one is given), type, amount, validity, customer.</summary>
        public class WebConnectBonClientUpdateable
        {
            public string Code;
            public TType_Bon Type;
            public decimal Montant;
            public DateTime? DateValidite;
            public MetierClient.WebConnectClientId Client;

            public MetierBon CreateMetierBon(ContexteMetier ctx, RepCommon.WebConnectConfig cfg)
            {
                if (Montant <= 0)
                    throw new LoadResources.LException("Le montant du bon doit être positif");
                if (!string.IsNullOrWhiteSpace(Code) && ctx.SqlGet<long?>("SELECT no_bon FROM bon WHERE code = {0}", Code.Trim()) != null)
                    throw new LoadResources.LException("Un bon existe déjà avec ce code");
                long? noMembre = null;
                if (Client != null && !Client.IsEmpty())
                {
                    noMembre = Client.GetNoMembre(ctx, cfg);
                    if (noMembre == null)
                        throw new EmbeddedHttpServer.Exceptions.HttpErrorException(System.Net.HttpStatusCode.NotFound, "Client introuvable");
                }
                var bon = new MetierBon { Code = Code, Type = Type, Montant = Montant, Solde = Montant, NoMembre = noMembre, NoMagasin = cfg.NoMagasin, DateValidite = DateValidite };
                bon.Sauvegarde(ctx);
                return bon;
            }
        }
    }
}

namespace piu_Ventes
{
    using piu_GestionStock.Metier.Vente;

    /// <summary>Prepaid cards: rows of table cpcarte.</summary>
    public class MetierCPCarte
    {
        private const string Source = "(SELECT no_cpcarte AS no_bon, code, 3 AS type, montant, solde, no_membre, no_magasin, date_emission, date_validite, quarantaine, t_lastmodif FROM cpcarte) cp";

        public class WebConnectCartePrePayeeClient : MetierBon.BonClient
        {
            public static PagedResult<WebConnectCartePrePayeeClient> Load(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, long? noMembre, string code, DateTime? derniereModifDate, bool avecSoldeSeulement, bool avecAnnules, PagerConfig pager)
                => MetierBon.BonClient.Load<WebConnectCartePrePayeeClient>(ctx, cfg.Prefix, noMembre, code, derniereModifDate, avecSoldeSeulement, avecAnnules, pager, null, null, Source);

            public static WebConnectCartePrePayeeClient Load(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, string code)
                => MetierBon.BonClient.Load<WebConnectCartePrePayeeClient>(ctx, cfg.Prefix, null, code, null, false, false, null, null, null, Source).Items.FirstOrDefault();
        }
    }
}

namespace piu_GestionStock.Metier
{
    /// <summary>Customer mailing lists: table clidiffusion, members in membre_diffusion.</summary>
    public partial class MetierCliDiffusion
    {
        public class WebConnecListDiffusionId
        {
            public long No;
            public string Libelle;
            public long NbClients;
        }

        public static List<WebConnecListDiffusionId> GetNoDiffusion(ContexteMetier ctx)
        {
            var list = new List<WebConnecListDiffusionId>();
            using (var cmd = ctx.Command("SELECT d.no_diffusion, d.libelle, (SELECT count(*) FROM membre_diffusion md JOIN membre m ON m.no_membre = md.no_membre AND m.quarantaine = 0 WHERE md.no_diffusion = d.no_diffusion) AS nb FROM clidiffusion d WHERE d.quarantaine = 0 ORDER BY d.no_diffusion"))
            using (var rd = cmd.ExecuteReader())
            {
                var r = new DataVega(rd);
                while (rd.Read()) list.Add(new WebConnecListDiffusionId { No = r.Get<long>("no_diffusion"), Libelle = r.Get<string>("libelle"), NbClients = r.Get<long>("nb") });
            }
            return list;
        }
    }
}

// Stand-in for the missing piu_Clients library: only the members this back end calls.
// A customer account is a row of table membre; its external references (per connector prefix) are in membre_refext.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RepGestionBase;
using WebServiceCore.SQL;

namespace piu_Clients
{
    public partial class MetierClient
    {
        public long? No;
        public string Civilite, Nom, Prenom, Mail, Telephone, Mobile, Adresse, CodePostal, Ville, Pays;
        public DateTime? DateNaissance;
        public long? NoMagasin;
        public bool? OptinMail, OptinSms;
        public int Quarantaine;
        public DateTime? DerniereModification;

        internal const string Colonnes = "no_membre, civilite, nom, prenom, email, telephone, mobile, adresse, code_postal, ville, pays, date_naissance, no_magasin, optin_mail, optin_sms, quarantaine, t_lastmodif";
        internal static readonly Dictionary<string, string> Tris = new Dictionary<string, string> { ["DerniereModification"] = "t_lastmodif", ["No"] = "no_membre", ["Nom"] = "nom" };

        /// <summary>The account of this number, or a new (creation) object when no row has it.</summary>
        public static MetierClient LoadFromClient(ContexteMetier ctx, long noMembre)
        {
            var m = new MetierClient();
            using (var cmd = ctx.Command("SELECT " + Colonnes + " FROM membre WHERE no_membre = {0}", noMembre))
            using (var r = cmd.ExecuteReader())
                if (r.Read()) m.Lire(new DataVega(r));
            return m;
        }

        internal void Lire(DataVega r)
        {
            No = r.Get<long>("no_membre"); Civilite = r.Get<string>("civilite"); Nom = r.Get<string>("nom"); Prenom = r.Get<string>("prenom");
            Mail = r.Get<string>("email"); Telephone = r.Get<string>("telephone"); Mobile = r.Get<string>("mobile"); Adresse = r.Get<string>("adresse");
            CodePostal = r.Get<string>("code_postal"); Ville = r.Get<string>("ville"); Pays = r.Get<string>("pays"); DateNaissance = r.Get<DateTime?>("date_naissance");
            NoMagasin = r.Get<long?>("no_magasin"); OptinMail = r.Get<bool?>("optin_mail"); OptinSms = r.Get<bool?>("optin_sms");
            Quarantaine = r.Get<int>("quarantaine"); DerniereModification = r.Get<DateTime?>("t_lastmodif");
        }

        public bool IsCreation() => No == null;
        public long GetFamilleClientNoMagasin() => NoMagasin ?? 0;
        public long? GetMembreNoMembre() => No;

        /// <summary>Inserts or updates the row.</summary>
        public void Sauvegarde(ContexteMetier ctx)
        {
            object[] v = { Civilite, Nom, Prenom, Mail, Telephone, Mobile, Adresse, CodePostal, Ville, Pays, DateNaissance, NoMagasin, OptinMail, OptinSms, Quarantaine, No ?? 0 };
            if (IsCreation())
                No = ctx.SqlGet<long>("INSERT INTO membre (civilite, nom, prenom, email, telephone, mobile, adresse, code_postal, ville, pays, date_naissance, no_magasin, optin_mail, optin_sms, quarantaine) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}::date, {11}::bigint, {12}::boolean, {13}::boolean, {14}) RETURNING no_membre", v);
            else
                ctx.SqlGet<int>("UPDATE membre SET civilite = {0}, nom = {1}, prenom = {2}, email = {3}, telephone = {4}, mobile = {5}, adresse = {6}, code_postal = {7}, ville = {8}, pays = {9}, date_naissance = {10}::date, no_magasin = {11}::bigint, optin_mail = {12}::boolean, optin_sms = {13}::boolean, quarantaine = {14}, t_lastmodif = now() WHERE no_membre = {15}", v);
        }

        /// <summary>Marks the account for deletion and empties its personal data; its cards and references go with it.</summary>
        public void Delete(ContexteMetier ctx)
        {
            Civilite = Nom = Prenom = Mail = Telephone = Mobile = Adresse = CodePostal = Ville = null;
            DateNaissance = null;
            Quarantaine = (int)RepCommon.TypeQuarantaine.Marquée_Pour_Suppression;
            Sauvegarde(ctx);
            ctx.SqlGet<int>("DELETE FROM membre_refext WHERE no_membre = {0}", No.Value);
        }

        /// <summary>External references of an account under a prefix.</summary>
        internal static List<string> RefsExt(ContexteMetier ctx, long noMembre, string prefix)
            => ctx.SqlListAsync<string>("SELECT refext FROM membre_refext WHERE no_membre = {0} AND prefix = {1} ORDER BY refext", noMembre, prefix).Result;

        /// <summary>Identifiers of an account: internal number, external references (under the connector's prefix) or e-mail.</summary>
        public class ClientId
        {
            public long? No;
            public List<string> RefsExt;
            public string Mail;

            public bool IsEmpty() => No == null && (RefsExt == null || RefsExt.All(x => string.IsNullOrWhiteSpace(x))) && string.IsNullOrWhiteSpace(Mail);

            /// <summary>The number of the account found by the first identifier given, null when it matches none.</summary>
            public long? GetNoMembre(ContexteMetier ctx, string prefix)
            {
                if (No != null)
                    return ctx.SqlGet<long?>("SELECT no_membre FROM membre WHERE no_membre = {0}", No.Value);
                if (RefsExt != null && RefsExt.Any(x => !string.IsNullOrWhiteSpace(x)))
                    return ctx.SqlGet<long?>("SELECT no_membre FROM membre_refext WHERE prefix = {0} AND refext = ANY({1}) LIMIT 1", prefix, RefsExt.ToArray());
                if (!string.IsNullOrWhiteSpace(Mail))
                    return ctx.SqlGet<long?>("SELECT no_membre FROM membre WHERE lower(email) = lower({0}) AND quarantaine = 0 ORDER BY no_membre LIMIT 1", Mail.Trim());
                return null;
            }
        }

        /// <summary>Identifiers and the account data a connector pushes; null fields change nothing.</summary>
        public class ClientFiche : ClientId
        {
            public string Civilite, Nom, Prenom, Telephone, Mobile, Adresse, CodePostal, Ville, Pays;
            public DateTime? DateNaissance;
            public bool? OptinMail, OptinSms;

            /// <summary>Creates the account (existing null, in the connector's store) or updates it with the non-null fields, then links the external references.</summary>
            protected void Ecrire(ContexteMetier ctx, MetierClient existing, string prefix, long noMagasin)
            {
                var m = existing ?? new MetierClient { NoMagasin = noMagasin };
                var no = m.No;
                JsonConvert.PopulateObject(JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), m);
                m.No = no;
                m.Sauvegarde(ctx);
                foreach (var r in RefsExt ?? new List<string>())
                    if (!string.IsNullOrWhiteSpace(r))
                        ctx.SqlGet<int>("INSERT INTO membre_refext (prefix, refext, no_membre) VALUES ({0}, {1}, {2}) ON CONFLICT (prefix, refext) DO UPDATE SET no_membre = EXCLUDED.no_membre", prefix, r.Trim(), m.No.Value);
            }
        }

        /// <summary>An account as a connector reads it, with its external references under the connector's prefix.</summary>
        public class ClientExport : ClientFiche
        {
            public long? NoMagasin;
            public int Quarantaine;
            public DateTime? DerniereModification;

            internal static PagedResult<T> Load<T>(ContexteMetier ctx, string prefix, string where, List<object> args, PagerConfig pager, bool withEmail, Action<T> complete) where T : ClientExport, new()
            {
                var page = Pages.Run(ctx, "SELECT " + Colonnes + " FROM membre WHERE " + where, args, Tris, pager, r => Lire<T>(r));
                foreach (var c in page.Items)
                {
                    c.RefsExt = MetierClient.RefsExt(ctx, c.No.Value, prefix);
                    if (!withEmail) c.Mail = null;
                    complete?.Invoke(c);
                }
                return page;
            }

            private static T Lire<T>(DataVega r) where T : ClientExport, new()
            {
                var m = new MetierClient();
                m.Lire(r);
                return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(m));
            }

            /// <summary>Conditions of a customer filter, appended to where with their values.</summary>
            internal static string Filtrer(FiltreClient f, List<object> args)
            {
                string where = "TRUE";
                if (f == null) return where;
                if (f.DepuisDerniereModification != null) { where += " AND t_lastmodif >= {" + args.Count + "}"; args.Add(f.DepuisDerniereModification.Value); }
                if (!string.IsNullOrWhiteSpace(f.Nom)) { where += " AND nom ILIKE {" + args.Count + "}"; args.Add(f.Nom.Trim() + "%"); }
                if (!string.IsNullOrWhiteSpace(f.Mail)) { where += " AND lower(email) = lower({" + args.Count + "})"; args.Add(f.Mail.Trim()); }
                return where;
            }
        }

        /// <summary>Customer filter: changed since a date, name start, e-mail.</summary>
        public class FiltreClient
        {
            public DateTime? DepuisDerniereModification { get; set; }
            public string Nom { get; set; }
            public string Mail { get; set; }
        }

        #region Dorrilix
        public class DorrilixFiltreClient : FiltreClient { }
        public class DorrilixClientId : ClientFiche { }

        public class DorrilixClientUpdateable : DorrilixClientId
        {
            public void UpdateMetierClient(ContexteMetier ctx, MetierClient existing, RepCommon.DorrilixConfig cfg) => Ecrire(ctx, existing, cfg.Prefix, cfg.NoMagasin);
        }

        public class DorrilixClient : ClientExport
        {
            public List<piu_GestionStock.Metier.Vente.MetierBon.DorrilixBonClient> Bons;

            public static PagedResult<DorrilixClient> Load(ContexteMetier ctx, RepCommon.DorrilixConfig cfg, DorrilixFiltreClient filtre, PagerConfig pager, bool withBons)
            {
                var args = new List<object>();
                return Load<DorrilixClient>(ctx, cfg.Prefix, Filtrer(filtre, args), args, pager, true, c => c.Completer(ctx, cfg, withBons));
            }

            public static DorrilixClient Load(ContexteMetier ctx, RepCommon.DorrilixConfig cfg, long noMembre)
                => Load<DorrilixClient>(ctx, cfg.Prefix, "no_membre = {0}", new List<object> { noMembre }, null, true, c => c.Completer(ctx, cfg, true)).Items.FirstOrDefault();

            private void Completer(ContexteMetier ctx, RepCommon.DorrilixConfig cfg, bool withBons)
            {
                if (withBons)
                    Bons = piu_GestionStock.Metier.Vente.MetierBon.DorrilixBonClient.Load(ctx, cfg.Prefix, No, null, null, false, false, PagerConfig.All, piu_GestionStock.Metier.Vente.MetierBon.TType_Bon.AvoirClient).Items;
            }
        }
        #endregion
        #region WebConnect
        /// <summary>Imported by the web-shop files (Ventes.cs, Media.cs); nothing of it is used.</summary>
        public static class OrderFilters { }

        /// <summary>Sales of one customer (any identifier); every sale when empty.</summary>
        public class WebConnectFiltreClientVente : WebConnectClientId { }
        public class WebConnectFiltreClient : FiltreClient
        {
            /// <summary>Also export the e-mail addresses.</summary>
            public bool? ExEmail { get; set; }
        }

        public class WebConnectClientId : ClientFiche
        {
            public long? GetNoMembre(ContexteMetier ctx, RepCommon.WebConnectConfig cfg) => GetNoMembre(ctx, cfg.Prefix);
        }

        public class WebConnectClientUpdateable : WebConnectClientId
        {
            public void UpdateMetierClient(ContexteMetier ctx, MetierClient existing, RepCommon.WebConnectConfig cfg) => Ecrire(ctx, existing, cfg.Prefix, cfg.NoMagasin);
        }

        /// <summary>A change of the points of a loyalty card: a new balance, or points to add (negative to take off).</summary>
        public class WebConnectCarteFideliteModification
        {
            public decimal? Points;
            public decimal? Ajout;

            public void Update(ContexteMetier ctx, MetierCarteClient carte)
            {
                if (Points == null && Ajout == null)
                    throw new LoadResources.LException("Précisez le nouveau nombre de points ou les points à ajouter");
                carte.Points = Points ?? carte.Points + Ajout.Value;
                ctx.SqlGet<int>("UPDATE carteclient SET points = {0}, t_lastmodif = now() WHERE no_carte = {1}", carte.Points, carte.GetCarteClientNoCarte());
            }
        }

        public class WebConnectClient : ClientExport
        {
            public List<piu_GestionStock.Metier.Vente.MetierBon.WebConnectBonClient> Bons;
            public List<MetierCarteClient> Cartes;

            public static PagedResult<WebConnectClient> Load(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, WebConnectFiltreClient filtre, PagerConfig pager, bool withBons, bool withEmail)
            {
                var args = new List<object>();
                string where = Filtrer(filtre, args);
                if (cfg.NoMagasinsClients != null && cfg.NoMagasinsClients.Count > 0) { where += " AND no_magasin = ANY({" + args.Count + "})"; args.Add(cfg.NoMagasinsClients.ToArray()); }
                return Load<WebConnectClient>(ctx, cfg.Prefix, where, args, pager, withEmail, c => c.Completer(ctx, cfg, withBons));
            }

            public static WebConnectClient Load(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, long noMembre, bool withBons)
                => Load<WebConnectClient>(ctx, cfg.Prefix, "no_membre = {0}", new List<object> { noMembre }, null, cfg.ExportClientsMail, c => c.Completer(ctx, cfg, withBons)).Items.FirstOrDefault();

            private void Completer(ContexteMetier ctx, RepCommon.WebConnectConfig cfg, bool withBons)
            {
                Cartes = MetierCarteClient.LoadFromCarteClient(ctx, null, No, null);
                if (withBons)
                    Bons = piu_GestionStock.Metier.Vente.MetierBon.WebConnectBonClient.Load(ctx, cfg, No, null, null, false, false, PagerConfig.All).Items;
            }
        }
        #endregion
    }

    /// <summary>A loyalty card of a customer: a row of table carteclient.</summary>
    public class MetierCarteClient
    {
        public long NoCarte;
        public string Code;
        public long? NoMembre, NoMagasin;
        public decimal Points;
        public DateTime? DateDebut, DateFin;
        public int Quarantaine;

        public long GetCarteClientNoCarte() => NoCarte;
        public long? GetCarteClientNoMembre() => NoMembre;

        /// <summary>Cards by number, customer, store and/or code.</summary>
        public static List<MetierCarteClient> LoadFromCarteClient(ContexteMetier ctx, long? noCarte, long? noMembre, long? noMagasin = null, string strCode = null)
        {
            var args = new List<object>();
            string where = "TRUE";
            if (noCarte != null) { where += " AND no_carte = {" + args.Count + "}"; args.Add(noCarte.Value); }
            if (noMembre != null) { where += " AND no_membre = {" + args.Count + "}"; args.Add(noMembre.Value); }
            if (noMagasin != null) { where += " AND no_magasin = {" + args.Count + "}"; args.Add(noMagasin.Value); }
            if (strCode != null) { where += " AND code = {" + args.Count + "}"; args.Add(strCode.Trim()); }
            var list = new List<MetierCarteClient>();
            using (var cmd = ctx.Command("SELECT no_carte, code, no_membre, no_magasin, points, date_debut, date_fin, quarantaine FROM carteclient WHERE " + where + " ORDER BY no_carte", args.ToArray()))
            using (var rd = cmd.ExecuteReader())
            {
                var r = new DataVega(rd);
                while (rd.Read())
                    list.Add(new MetierCarteClient { NoCarte = r.Get<long>("no_carte"), Code = r.Get<string>("code"), NoMembre = r.Get<long?>("no_membre"), NoMagasin = r.Get<long?>("no_magasin"),
                        Points = r.Get<decimal>("points"), DateDebut = r.Get<DateTime?>("date_debut"), DateFin = r.Get<DateTime?>("date_fin"), Quarantaine = r.Get<int>("quarantaine") });
            }
            return list;
        }

        /// <summary>Usable in this store on this date: not quarantined, of this store or of every store, within its dates.</summary>
        public bool IsCarteValide(long noMagasin, DateTime date)
            => Quarantaine == 0 && (NoMagasin == null || NoMagasin == 0 || NoMagasin == noMagasin) && (DateDebut == null || DateDebut.Value.Date <= date.Date) && (DateFin == null || DateFin.Value.Date >= date.Date);
    }
}

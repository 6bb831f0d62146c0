// Stand-in for the missing piu_Ventes library: only the members this back end calls.
// A reservation (click and collect) of a web channel is a row of table cdeclient (per channel prefix), its lines detcdeclient
// (reserving the store's article: article.qrev), its prepayments reglcdeclient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using piu_Clients;
using piu_Ventes.CdeClient.WebConnect;
using RepCommon;
using RepGestionBase;
using WebServiceCore.SQL;

namespace piu_Ventes.CdeClient.WebConnect
{
    public enum TEtatReservation { EnCours = 0, Prepayee = 1, Annulee = 9 }

    public class WebConnectFiltreReservation
    {
        public string Code { get; set; }
        public string RefExt { get; set; }
        public TEtatReservation? Etat { get; set; }
        public DateTime? DepuisDerniereModification { get; set; }
    }

    public class WebConnectReservationLigne
    {
        public string CodeBarre;
        public int Qte;
        /// <summary>Unit price; the store's price when not given.</summary>
        public decimal? PU;
        public string Libelle;
    }

    public class WebConnectReservationPaiement
    {
        public string Type;
        public decimal Montant;
        public string Reference;
        public DateTime? Date;
    }

    public class WebConnectReservationPaiements
    {
        public List<WebConnectReservationPaiement> Paiements;
    }

    public class WebConnectReservationCreation
    {
        public string RefExt;
        public MetierClient.WebConnectClientId Client;
        /// <summary>Store where the goods are collected; the channel's store when not given.</summary>
        public long? NoMagasin;
        public DateTime? DateRetrait;
        public List<WebConnectReservationLigne> Lignes;
    }

    public class WebConnectReservation
    {
        public string Code, RefExt;
        public TEtatReservation Etat;
        public long NoMagasin;
        public long? NoMembre;
        public List<string> RefsExtClient;
        public DateTime DateCreation;
        public DateTime? DateRetrait;
        public decimal Montant, Prepaye, ResteAPayer;
        public List<WebConnectReservationLigne> Lignes;
        public List<WebConnectReservationPaiement> Paiements;
        public DateTime DerniereModification;
    }
}

namespace piu_Ventes.CdeClient
{
    public class MetierCdeClient
    {
        private long no;
        private TEtatReservation etat;

        private static readonly Dictionary<string, string> Tris = new Dictionary<string, string> { ["DerniereModification"] = "t_lastmodif", ["Code"] = "code", ["DateCreation"] = "date_creation" };

        private static HttpErrorException Erreur(string message) => new HttpErrorException(HttpStatusCode.BadRequest, message);

        public static PagedResult<WebConnectReservation> WebConnectLoad(ContexteMetier ctx, WebConnectConfig cfg, WebConnectFiltreReservation filtre, PagerConfig pager)
        {
            var args = new List<object> { cfg.Prefix ?? "" };
            string where = "prefix = {0}";
            if (!string.IsNullOrWhiteSpace(filtre?.Code)) { where += " AND code = {" + args.Count + "}"; args.Add(filtre.Code.Trim()); }
            if (!string.IsNullOrWhiteSpace(filtre?.RefExt)) { where += " AND refext = {" + args.Count + "}"; args.Add(filtre.RefExt.Trim()); }
            if (filtre?.Etat != null) { where += " AND etat = {" + args.Count + "}"; args.Add((int)filtre.Etat.Value); }
            if (filtre?.DepuisDerniereModification != null) { where += " AND t_lastmodif >= {" + args.Count + "}"; args.Add(filtre.DepuisDerniereModification.Value); }
            var page = Pages.Run(ctx, "SELECT no_cdeclient FROM cdeclient WHERE " + where, args, Tris, pager ?? new PagerConfig { Sort = "DerniereModification" }, r => r.Get<long>("no_cdeclient"));
            return new PagedResult<WebConnectReservation>
            {
                Items = page.Items.Select(n => new MetierCdeClient { no = n }.WebConnectLoad(ctx, cfg)).ToList(),
                TotalItems = page.TotalItems, Pager = page.Pager, PagerNext = page.PagerNext, PagerPrevious = page.PagerPrevious,
            };
        }

        /// <summary>Creates the reservation and reserves each line's article in the store.</summary>
        public static MetierCdeClient WebConnectCreerReservation(ContexteMetier ctx, WebConnectConfig cfg, WebConnectReservationCreation creation)
        {
            if (creation.Lignes == null || creation.Lignes.Count == 0)
                throw Erreur("La réservation n'a aucune ligne");
            long magasin = creation.NoMagasin ?? cfg.NoMagasin;
            if (cfg.NoMagasins != null && cfg.NoMagasins.Count > 0 && !cfg.NoMagasins.Contains(magasin))
                throw new HttpErrorException(HttpStatusCode.Forbidden, "Magasin non autorisé : " + magasin);
            if (!string.IsNullOrWhiteSpace(creation.RefExt) && ctx.SqlGet<long?>("SELECT no_cdeclient FROM cdeclient WHERE prefix = {0} AND refext = {1}", cfg.Prefix ?? "", creation.RefExt.Trim()) != null)
                throw Erreur("Une réservation existe déjà avec la référence " + creation.RefExt);
            long? noMembre = null;
            if (creation.Client != null && !creation.Client.IsEmpty())
                noMembre = creation.Client.GetNoMembre(ctx, cfg) ?? throw new HttpErrorException(HttpStatusCode.NotFound, "Client introuvable");

            var lignes = new List<(long? article, WebConnectReservationLigne l)>();
            foreach (var l in creation.Lignes)
            {
                if (l.Qte <= 0) throw Erreur("Quantité incorrecte pour " + l.CodeBarre);
                long? article = null;
                decimal pva = 0;
                using (var cmd = ctx.Command("SELECT a.no_article, a.pva FROM code c JOIN critcode cc USING (no_code) JOIN article a ON a.no_critmod = cc.no_critmod AND a.no_libtaille IS NOT DISTINCT FROM cc.no_libtaille WHERE c.code = {0} AND a.no_magasin = {1} LIMIT 1", l.CodeBarre ?? "", magasin))
                using (var r = cmd.ExecuteReader())
                    if (r.Read()) { article = r.GetInt64(0); pva = r.IsDBNull(1) ? 0 : r.GetDecimal(1); }
                if (article == null) throw Erreur("Code-barres inconnu dans ce magasin : " + l.CodeBarre);
                lignes.Add((article, new WebConnectReservationLigne { CodeBarre = l.CodeBarre, Qte = l.Qte, PU = l.PU ?? pva, Libelle = l.Libelle }));
            }

            ctx.Transaction();
            try
            {
                var cde = new MetierCdeClient { no = ctx.SqlGet<long>("SELECT nextval('cdeclient_no_cdeclient_seq')") };
                ctx.SqlGet<int>("INSERT INTO cdeclient (no_cdeclient, code, prefix, refext, no_membre, no_magasin, date_retrait, montant) VALUES ({0}, {1}, {2}, {3}, {4}::bigint, {5}, {6}::date, {7})",
                    cde.no, "R" + cde.no, cfg.Prefix ?? "", creation.RefExt?.Trim(), noMembre, magasin, creation.DateRetrait, lignes.Sum(x => x.l.Qte * x.l.PU.Value));
                foreach (var (article, l) in lignes)
                {
                    ctx.SqlGet<int>("INSERT INTO detcdeclient (no_cdeclient, no_article, code_barre, libelle, qte, pu) VALUES ({0}, {1}, {2}, {3}, {4}, {5})", cde.no, article.Value, l.CodeBarre, l.Libelle, l.Qte, l.PU.Value);
                    ctx.SqlGet<int>("UPDATE article SET qrev = qrev + {0}, t_lastmodif = now() WHERE no_article = {1}", l.Qte, article.Value);
                }
                ctx.Commit();
                return cde;
            }
            catch
            {
                ctx.RollBack();
                throw;
            }
        }

        /// <summary>The channel's reservation of this code; 404 when there is none.</summary>
        public static MetierCdeClient WebConnectFetchMetierCdeCliParCode(ContexteMetier ctx, WebConnectConfig cfg, string code)
        {
            MetierCdeClient cde = null;
            using (var cmd = ctx.Command("SELECT no_cdeclient, etat FROM cdeclient WHERE prefix = {0} AND code = {1}", cfg.Prefix ?? "", code?.Trim() ?? ""))
            using (var r = cmd.ExecuteReader())
                if (r.Read()) cde = new MetierCdeClient { no = r.GetInt64(0), etat = (TEtatReservation)r.GetInt32(1) };
            return cde ?? throw new HttpErrorException(HttpStatusCode.NotFound, "Réservation introuvable : " + code);
        }

        public WebConnectReservation WebConnectLoad(ContexteMetier ctx, WebConnectConfig cfg)
        {
            WebConnectReservation res = null;
            using (var cmd = ctx.Command("SELECT code, refext, etat, no_magasin, no_membre, date_creation, date_retrait, montant, acompte, t_lastmodif FROM cdeclient WHERE no_cdeclient = {0}", no))
            using (var rd = cmd.ExecuteReader())
                if (rd.Read())
                {
                    var r = new DataVega(rd);
                    res = new WebConnectReservation
                    {
                        Code = r.Get<string>("code"), RefExt = r.Get<string>("refext"), Etat = (TEtatReservation)r.Get<int>("etat"), NoMagasin = r.Get<long>("no_magasin"), NoMembre = r.Get<long?>("no_membre"),
                        DateCreation = r.Get<DateTime>("date_creation"), DateRetrait = r.Get<DateTime?>("date_retrait"), Montant = r.Get<decimal>("montant"), Prepaye = r.Get<decimal>("acompte"), DerniereModification = r.Get<DateTime>("t_lastmodif"),
                    };
                }
            res.ResteAPayer = res.Montant - res.Prepaye;
            if (res.NoMembre != null)
                res.RefsExtClient = ctx.SqlListAsync<string>("SELECT refext FROM membre_refext WHERE no_membre = {0} AND prefix = {1} ORDER BY refext", res.NoMembre.Value, cfg.Prefix ?? "").Result;
            res.Lignes = new List<WebConnectReservationLigne>();
            using (var cmd = ctx.Command("SELECT code_barre, libelle, qte, pu FROM detcdeclient WHERE no_cdeclient = {0} ORDER BY no_detcdeclient", no))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) res.Lignes.Add(new WebConnectReservationLigne { CodeBarre = r.GetString(0), Libelle = r.IsDBNull(1) ? null : r.GetString(1), Qte = r.GetInt32(2), PU = r.GetDecimal(3) });
            res.Paiements = new List<WebConnectReservationPaiement>();
            using (var cmd = ctx.Command("SELECT type, montant, reference, date FROM reglcdeclient WHERE no_cdeclient = {0} ORDER BY no_reglcdeclient", no))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) res.Paiements.Add(new WebConnectReservationPaiement { Type = r.GetString(0), Montant = r.GetDecimal(1), Reference = r.IsDBNull(2) ? null : r.GetString(2), Date = r.GetDateTime(3) });
            return res;
        }

        /// <summary>Records prepayments; the reservation becomes prepaid once nothing is left to pay.</summary>
        public void WebConnectPrepayerReservation(ContexteMetier ctx, WebConnectConfig cfg, WebConnectReservationPaiements paiements)
        {
            if (etat == TEtatReservation.Annulee) throw Erreur("La réservation est annulée");
            var list = paiements.Paiements ?? new List<WebConnectReservationPaiement>();
            if (list.Count == 0 || list.Any(p => p.Montant <= 0 || string.IsNullOrWhiteSpace(p.Type))) throw Erreur("Chaque paiement doit avoir un type et un montant positif");
            decimal reste = ctx.SqlGet<decimal>("SELECT montant - acompte FROM cdeclient WHERE no_cdeclient = {0}", no);
            if (list.Sum(p => p.Montant) > reste) throw Erreur($"Les paiements dépassent le reste à payer ({reste:0.00})");
            ctx.Transaction();
            foreach (var p in list)
                ctx.SqlGet<int>("INSERT INTO reglcdeclient (no_cdeclient, type, montant, reference) VALUES ({0}, {1}, {2}, {3})", no, p.Type.Trim(), p.Montant, p.Reference);
            ctx.SqlGet<int>("UPDATE cdeclient SET acompte = acompte + {0}, etat = CASE WHEN acompte + {0} >= montant THEN {1} ELSE etat END, t_lastmodif = now() WHERE no_cdeclient = {2}", list.Sum(p => p.Montant), (int)TEtatReservation.Prepayee, no);
            ctx.Commit();
        }

        /// <summary>Cancels the reservation and frees its articles.</summary>
        public void WebConnectAnnuler(ContexteMetier ctx, WebConnectConfig cfg)
        {
            if (etat == TEtatReservation.Annulee) throw Erreur("La réservation est déjà annulée");
            ctx.Transaction();
            ctx.SqlGet<int>("UPDATE article a SET qrev = a.qrev - d.qte, t_lastmodif = now() FROM detcdeclient d WHERE d.no_cdeclient = {0} AND a.no_article = d.no_article", no);
            ctx.SqlGet<int>("UPDATE cdeclient SET etat = {0}, t_lastmodif = now() WHERE no_cdeclient = {1}", (int)TEtatReservation.Annulee, no);
            ctx.Commit();
            etat = TEtatReservation.Annulee;
        }
    }
}

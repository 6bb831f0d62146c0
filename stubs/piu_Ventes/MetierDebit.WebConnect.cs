// Stand-in for the missing piu_Ventes library: only the members this back end calls.
// Web sales: a sale of a web channel is a saved ticket (ligvte...) tagged "<prefix>-<external reference>";
// a cancelled sale is listed in ligvte_annulee (its cancelling ticket holds the same lines and payments, negated).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using piu_Clients;
using RepCommon;
using RepGestionBase;
using RepMetier;
using WebServiceCore.SQL;

namespace piu_Ventes
{
    public partial class MetierDebit
    {
        public class WebConnectVenteLigne
        {
            public string CodeBarre;
            public int Qte = 1;
            /// <summary>Unit price; the store's price when not given.</summary>
            public decimal? PVT;
        }

        public class WebConnectVentePaiement
        {
            /// <summary>Payment type code (table reglement: "CB", "ESP", ...; "BON" with CodeBon).</summary>
            public string Type;
            public decimal Montant;
            public string CodeBon;
        }

        public class WebConnectVenteUpdateable
        {
            public string RefExt;
            public MetierClient.WebConnectClientId Client;
            public List<WebConnectVenteLigne> Lignes;
            public List<WebConnectVentePaiement> Paiements;

            /// <summary>The sale as a ticket of today's sales day of the store; saved (with its stock out) when enregistrer.</summary>
            public MetierDebit CreateMetierDebit(ContexteMetier ctx, WebConnectConfig cfg, bool enregistrer)
            {
                if (string.IsNullOrWhiteSpace(RefExt))
                    throw new HttpErrorException(HttpStatusCode.BadRequest, "La référence extérieure de la vente est obligatoire");
                string tag = cfg.Prefix + "-" + RefExt.Trim();
                if (ctx.SqlGet<long?>("SELECT no_ligvte FROM ligvte WHERE tag = {0} LIMIT 1", tag) != null)
                    throw new HttpErrorException(HttpStatusCode.BadRequest, "Une vente existe déjà avec la référence " + RefExt);
                var journee = MetierJourneeVente.LoadEntVteAPI(ctx);
                if (journee == null || journee.IsAutoriseSaisie(ctx) != 0)
                    throw new LoadResources.LException("Aucune journée de vente ouverte aujourd'hui pour ce magasin");

                var debit = journee.CreateDebit(ctx, ctx.Session?.NoOperateur ?? 0);
                debit.SetNomLogiciel("WebConnect");
                debit.SetLigVteTag(tag);
                foreach (var l in Lignes ?? new List<WebConnectVenteLigne>())
                {
                    var d = debit.AddDetail(ctx, l.CodeBarre, TAction.Ajout) ?? throw new HttpErrorException(HttpStatusCode.BadRequest, "Code-barres inconnu : " + l.CodeBarre);
                    d.QT_Vte = l.Qte;
                    if (l.PVT != null) d.PVT = l.PVT.Value;
                }
                long? noMembre = null;
                if (Client != null && !Client.IsEmpty())
                {
                    noMembre = Client.GetNoMembre(ctx, cfg) ?? throw new HttpErrorException(HttpStatusCode.NotFound, "Client introuvable");
                    var cartes = MetierCarteClient.LoadFromCarteClient(ctx, null, noMembre);
                    var carte = cartes.FirstOrDefault(c => c.IsCarteValide(journee.NoMagasin, DateTime.Now)) ?? cartes.FirstOrDefault();
                    if (carte != null) debit.AddCarte(ctx, carte);
                }
                foreach (var p in Paiements ?? new List<WebConnectVentePaiement>())
                {
                    var r = (string.Equals(p.Type, "BON", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.CodeBon) ? debit.AddBonModReg(ctx, p.CodeBon.Trim()) : debit.AddModReg(p.Type ?? ""))
                        ?? throw new HttpErrorException(HttpStatusCode.BadRequest, "Règlement refusé : " + (p.CodeBon ?? p.Type));
                    if (p.Montant > 0 && (r.NoBon == null || p.Montant < r.Rg)) r.Rg = p.Montant;
                }
                if (enregistrer)
                {
                    var errors = new List<int>();
                    debit.CheckData(ctx, ref errors);
                    if (errors.Count > 0)
                        throw new HttpErrorException(HttpStatusCode.BadRequest, string.Join(" ; ", errors.Select(debit.DescriptionError)));
                    debit.Sauvegarde(ctx);
                    if (noMembre != null && debit.MetierCarteClient == null)
                        ctx.SqlGet<int>("UPDATE ligvte SET no_membre = {0} WHERE no_ligvte = {1}", noMembre.Value, debit.GetLigVteNoLigVte().Value);
                }
                return debit;
            }
        }

        public class WebConnectVente : WebConnectVenteUpdateable
        {
            public long? NoTicket;
            public string CodeTicket, CodeDebit;
        }

        public class WebConnectVenteId
        {
            public string RefExt, CodeTicket;
            public long NoTicket;

            /// <summary>The channel's sale of this external reference that is not cancelled, null when none.</summary>
            public MetierDebit GetMetierDebit(ContexteMetier ctx, string prefix)
            {
                long? no = ctx.SqlGet<long?>("SELECT no_ligvte FROM ligvte WHERE tag = {0} AND no_ligvte NOT IN (SELECT no_ligvte FROM ligvte_annulee) ORDER BY no_ligvte DESC LIMIT 1", prefix + "-" + RefExt?.Trim());
                return no == null ? null : LoadLigVte(ctx, no.Value, true);
            }
        }

        /// <summary>The cancelling ticket of this sale (same lines and payments, negated) in today's sales day; the sale is noted as cancelled.</summary>
        public MetierDebit Annulation(ContexteMetier ctx, string refExt)
        {
            var journee = MetierJourneeVente.LoadEntVteAPI(ctx);
            if (journee == null || journee.IsAutoriseSaisie(ctx) != 0)
                throw new LoadResources.LException("Aucune journée de vente ouverte aujourd'hui pour ce magasin");
            var a = journee.CreateDebit(ctx, noCaissier ?? ctx.Session?.NoOperateur ?? 0);
            a.SetNomLogiciel("WebConnect");
            a.MetierCarteClient = MetierCarteClient;
            foreach (var d in details)
                a.details.Add(new DetVte { Debit = a, NoArticle = d.NoArticle, CodeBarre = d.CodeBarre, Libelle = d.Libelle, QT_Vte = -d.QT_Vte, PVT = d.PVT, Statut = d.Statut, Defectueux = d.Defectueux });
            foreach (var r in reglements)
                a.reglements.Add(new ModReg { Debit = a, NoReglement = r.NoReglement, Type = r.Type, Libelle = r.Libelle, NoBon = r.NoBon, CodeBarre = r.CodeBarre, Rg = -r.Rg, RgDevise = -r.RgDevise });
            ctx.SqlGet<int>("INSERT INTO ligvte_annulee (no_ligvte) VALUES ({0})", noLigVte.Value);
            return a;
        }
    }

    /// <summary>A saved ticket as a web channel reads it.</summary>
    public class WebConnextTicket
    {
        public class Ligne { public string CodeBarre, Libelle; public int Qte; public decimal PVT, Montant; }
        public class Reglement { public string Type; public decimal Montant; public string CodeBon; }

        public long NoTicket;
        public string CodeTicket, CodeDebit, RefExt;
        public DateTime Date;
        public long NoMagasin;
        public long? NoMembre;
        public List<string> RefsExtClient;
        public decimal Montant;
        public bool Annulee;
        public List<Ligne> Lignes;
        public List<Reglement> Reglements;

        /// <summary>Tickets of the channel's stores, of one customer when the filter names one, since a date.</summary>
        public static PagedResult<WebConnextTicket> Load(ContexteMetier ctx, WebConnectConfig cfg, MetierClient.WebConnectFiltreClientVente filtre, DateTime? depuis, PagerConfig pager)
        {
            var args = new List<object>();
            string where = "TRUE";
            if (filtre != null && !filtre.IsEmpty())
            {
                long? noMembre = filtre.GetNoMembre(ctx, cfg);
                if (noMembre == null) return new PagedResult<WebConnextTicket> { Pager = pager };
                where += " AND l.no_membre = {" + args.Count + "}"; args.Add(noMembre.Value);
            }
            if (depuis != null) { where += " AND l.heure >= {" + args.Count + "}"; args.Add(depuis.Value); }
            if (cfg.NoMagasins != null && cfg.NoMagasins.Count > 0) { where += " AND e.no_magasin = ANY({" + args.Count + "})"; args.Add(cfg.NoMagasins.ToArray()); }
            var page = Pages.Run(ctx, "SELECT l.no_ligvte, l.ndebit, l.tag, l.heure, e.no_magasin, COALESCE(l.no_membre, c.no_membre) AS no_membre, l.montant, EXISTS (SELECT 1 FROM ligvte_annulee x WHERE x.no_ligvte = l.no_ligvte) AS annulee" +
                " FROM ligvte l JOIN entvte e ON e.no_entvte = l.no_entvte LEFT JOIN carteclient c ON c.no_carte = l.no_carte WHERE " + where, args,
                new Dictionary<string, string> { ["DerniereModification"] = "l.heure", ["Date"] = "l.heure", ["NoTicket"] = "l.no_ligvte" }, pager ?? new PagerConfig { Sort = "DerniereModification" },
                r =>
                {
                    string tag = r.Get<string>("tag");
                    return new WebConnextTicket
                    {
                        NoTicket = r.Get<long>("no_ligvte"), CodeTicket = ProcedureFormatage.PCode(r.Get<long>("no_ligvte")), CodeDebit = ProcedureFormatage.PCode(r.Get<long>("ndebit")),
                        RefExt = tag != null && tag.StartsWith(cfg.Prefix + "-") ? tag.Substring(cfg.Prefix.Length + 1) : tag, Date = r.Get<DateTime>("heure"), NoMagasin = r.Get<long>("no_magasin"),
                        NoMembre = r.Get<long?>("no_membre"), Montant = r.Get<decimal>("montant"), Annulee = r.Get<bool>("annulee"),
                    };
                });
            foreach (var t in page.Items)
            {
                t.Lignes = new List<Ligne>();
                using (var cmd = ctx.Command("SELECT code_barre, libelle, qt_vte, pvt, pvtttc FROM detvte WHERE no_ligvte = {0} ORDER BY no_detvte", t.NoTicket))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) t.Lignes.Add(new Ligne { CodeBarre = r.IsDBNull(0) ? null : r.GetString(0), Libelle = r.IsDBNull(1) ? null : r.GetString(1), Qte = r.GetInt32(2), PVT = r.GetDecimal(3), Montant = r.GetDecimal(4) });
                t.Reglements = new List<Reglement>();
                using (var cmd = ctx.Command("SELECT r.type_reg, m.rg, b.code FROM modreg m LEFT JOIN reglement r USING (no_reglement) LEFT JOIN bon b ON b.no_bon = m.no_bon WHERE m.no_ligvte = {0} AND m.quarantaine = 0 ORDER BY m.no_modreg", t.NoTicket))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) t.Reglements.Add(new Reglement { Type = r.IsDBNull(0) ? null : r.GetString(0), Montant = r.GetDecimal(1), CodeBon = r.IsDBNull(2) ? null : r.GetString(2) });
                if (t.NoMembre != null)
                    t.RefsExtClient = ctx.SqlListAsync<string>("SELECT refext FROM membre_refext WHERE no_membre = {0} AND prefix = {1} ORDER BY refext", t.NoMembre.Value, cfg.Prefix ?? "").Result;
            }
            return page;
        }
    }
}

// Stand-in for the missing piu_Ventes library: only the members this back end calls.
// A ticket (debit) is built in memory (lines, payments, card) and saved into ligvte, detvte and modreg.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EmbeddedHttpServer.Exceptions;
using piu_Clients;
using RepGestionBase;
using RepMetier;

namespace piu_Ventes
{
    /// <summary>The number naming an object kept in memory (ticket, line, payment).</summary>
    public class MagicNumber
    {
        private static long last = Environment.TickCount & 0xFFFFF;
        public uint Magic { get; private set; }
        public static MagicNumber New() => new MagicNumber { Magic = (uint)Interlocked.Increment(ref last) };
        public static MagicNumber CreateMagic(uint magic) => new MagicNumber { Magic = magic };
    }

    internal static class Db
    {
        /// <summary>The rows of a parameterised query ({n} = args[n]), SQL NULL as null.</summary>
        internal static List<object[]> Rows(ContexteMetier ctx, string sql, params object[] args)
        {
            var rows = new List<object[]>();
            using var cmd = ctx.Command(sql, args);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                r.GetValues(row);
                for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null;
                rows.Add(row);
            }
            return rows;
        }
    }

    public partial class MetierDebit : CMetier
    {
        #region DTOs of the web till
        public class TicketApi
        {
            public long? NoLigVte { get; set; }
            public uint? MagicTicket { get; set; }
            public long? NoDebit { get; set; }
            public DateTime? Date { get; set; }
            public long? NoCaissier { get; set; }
            public long? NoCarte { get; set; }
            public long? NoMembre { get; set; }
            public decimal Total { get; set; }
            public decimal TotalRegle { get; set; }
            public decimal ResteDu { get; set; }
            public string Signature { get; set; }
            public List<TicketApiDetail> Details { get; set; }
            public List<TicketApiReglement> Reglements { get; set; }
        }

        public class TicketApiDetail
        {
            public uint? MagicTicket { get; set; }
            public uint? MagicDetail { get; set; }
            public string CodeBarre { get; set; }
            public int? Qte { get; set; }
            public decimal? PVT { get; set; }
            public int? StatutVte { get; set; }
            public bool? Defectueux { get; set; }
            public long? NoArticle { get; set; }
            public string Libelle { get; set; }
            public decimal? Montant { get; set; }
        }

        public class TicketApiReglement
        {
            public uint? MagicTicket { get; set; }
            public uint? MagicReg { get; set; }
            public string CodeBarre { get; set; }
            public string Type { get; set; }
            public long? NoReglement { get; set; }
            public decimal? RgDevise { get; set; }
            public decimal? Rg { get; set; }
            public string Libelle { get; set; }
        }

        public class ClientApi
        {
            public uint? MagicTicket { get; set; }
            public long? NoCarte { get; set; }
            public long? NoMembre { get; set; }
        }
        #endregion

        /// <summary>A line: an article sold (or returned with a negative quantity).</summary>
        public class DetVte
        {
            internal MetierDebit Debit;
            public MagicNumber MagicNumber { get; } = MagicNumber.New();
            public long? NoArticle { get; set; }
            internal long? NoDorrilix;
            public string CodeBarre { get; set; }
            public string Libelle { get; set; }
            public int QT_Vte { get; set; } = 1;
            public decimal PVT { get; set; }
            public int Statut { get; set; }
            public bool Defectueux { get; set; }
            public decimal PVTTTC => QT_Vte * PVT;
            public void Remove() => Debit.details.Remove(this);
        }

        /// <summary>A payment of a type of table reglement (a voucher when NoBon is set).</summary>
        public class ModReg
        {
            internal MetierDebit Debit;
            public MagicNumber MagicNumber { get; } = MagicNumber.New();
            public long NoReglement { get; set; }
            public string Type { get; set; }
            public string Libelle { get; set; }
            public decimal Taux { get; set; } = 1;
            public long? NoBon { get; set; }
            public string CodeBarre { get; set; }
            public decimal Rg { get; set; }
            public decimal? RgDevise { get; set; }

            /// <summary>An amount in the payment type's currency: Rg is it at the type's rate.</summary>
            public void SetDevise(decimal? montant)
            {
                RgDevise = montant;
                Rg = Math.Round((montant ?? 0) * Taux, 2);
            }

            public void Remove() => Debit.reglements.Remove(this);
        }

        private readonly List<DetVte> details = new List<DetVte>();
        private readonly List<ModReg> reglements = new List<ModReg>();
        private List<ModReg> typesReglement = new List<ModReg>();
        private long? noLigVte, nDebit;
        private long? noCaissier;
        private DateTime? heure;
        private string nomLogiciel, tag, signature;
        private bool impressionEmail, impressionDemande;

        public MagicNumber MagicNumber { get; } = MagicNumber.New();
        public MetierJourneeVente MetierJourneeVente { get; private set; }
        public MetierCarteClient MetierCarteClient { get; private set; }

        internal MetierDebit(ContexteMetier ctx, MetierJourneeVente journee, long? caissier)
        {
            MetierJourneeVente = journee;
            noCaissier = caissier;
            foreach (var r in Db.Rows(ctx, "SELECT no_reglement, type_reg, libelle, taux FROM reglement WHERE no_reglement > {0} ORDER BY no_reglement", 0L))
                typesReglement.Add(new ModReg { NoReglement = (long)r[0], Type = (string)r[1], Libelle = (string)r[2], Taux = (decimal)r[3] });
        }

        /// <summary>The saved ticket no_ligvte, or a ticket to create when there is none.</summary>
        public static MetierDebit LoadLigVte(ContexteMetier ctx, long noLigVte, bool complet, bool lectureSeule = false)
        {
            var row = Db.Rows(ctx, "SELECT no_entvte, ndebit, heure, no_caissier, no_carte, nom_logiciel, tag, signature, impression_email, impression_demande FROM ligvte WHERE no_ligvte = {0}", noLigVte).FirstOrDefault();
            if (row == null) return new MetierDebit(ctx, null, null);
            var debit = new MetierDebit(ctx, MetierJourneeVente.Load(ctx, (long)row[0]), (long?)row[3])
            {
                noLigVte = noLigVte,
                nDebit = (long)row[1],
                heure = (DateTime)row[2],
                nomLogiciel = (string)row[5],
                tag = (string)row[6],
                signature = (string)row[7],
                impressionEmail = (bool)row[8],
                impressionDemande = (bool)row[9],
            };
            if (row[4] != null) debit.MetierCarteClient = MetierCarteClient.LoadFromCarteClient(ctx, (long)row[4], null).FirstOrDefault();
            foreach (var d in Db.Rows(ctx, "SELECT no_article, code_barre, libelle, qt_vte, pvt, statut, defectueux FROM detvte WHERE no_ligvte = {0} ORDER BY no_detvte", noLigVte))
                debit.details.Add(new DetVte { Debit = debit, NoArticle = (long?)d[0], CodeBarre = (string)d[1], Libelle = (string)d[2], QT_Vte = (int)d[3], PVT = (decimal)d[4], Statut = (int)d[5], Defectueux = (bool)d[6] });
            foreach (var m in Db.Rows(ctx, "SELECT m.no_reglement, r.type_reg, r.libelle, m.no_bon, m.rg, m.rg_devise FROM modreg m LEFT JOIN reglement r USING (no_reglement) WHERE m.no_ligvte = {0} AND m.quarantaine = 0 ORDER BY m.no_modreg", noLigVte))
                debit.reglements.Add(new ModReg { Debit = debit, NoReglement = (long)m[0], Type = (string)m[1], Libelle = (string)m[2], NoBon = (long?)m[3], Rg = (decimal)m[4], RgDevise = (decimal?)m[5] });
            return debit;
        }

        public override bool IsCreation() => noLigVte == null;
        public long? GetLigVteNoLigVte() => noLigVte;
        public long? GetLigVteNDebit() => nDebit;
        public string GetLigVteTag() => tag;
        public void SetLigVteTag(string value) => tag = value;
        public void SetNomLogiciel(string nom) => nomLogiciel = nom;
        public string GetName() => $"Ticket_{MetierJourneeVente?.DateVte:yyyyMMdd}_{nDebit}";
        public DateTime? GetHeure() => heure;
        /// <summary>The ticket's signature (field 2 of ligvte.signature).</summary>
        public string GetSignature() => signature?.Split('\t')[2];

        public List<DetVte> GetDetVtes() => details;
        public List<ModReg> GetModRegs(bool tous) => reglements;
        public DetVte GetDetVte(MagicNumber magic) => details.FirstOrDefault(d => d.MagicNumber.Magic == magic.Magic);
        public ModReg GetModReg(MagicNumber magic) => reglements.FirstOrDefault(r => r.MagicNumber.Magic == magic.Magic);
        public decimal Total => details.Sum(d => d.PVTTTC);
        public decimal TotalRegle => reglements.Sum(r => r.Rg);

        public string InfoVente() => $"Ticket {MagicNumber.Magic} caissier {noCaissier}: {details.Count} ligne(s) pour {Total:0.00}, {reglements.Count} règlement(s) pour {TotalRegle:0.00}";

        /// <summary>Adds the article of a barcode at its store price, else the unsold consignment item of that code at its price;
        /// null for an unknown barcode.</summary>
        public DetVte AddDetail(ContexteMetier ctx, string codeBarre, TAction action)
        {
            var a = Db.Rows(ctx, @"(SELECT a.no_article, TRIM(COALESCE(cm.libelle, '') || ' ' || COALESCE(lt.libelle, '')), COALESCE(a.pva, 0), NULL::bigint
FROM code c JOIN critcode cc USING (no_code) JOIN article a ON a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille
LEFT JOIN critmod cm ON cm.no_critmod = cc.no_critmod LEFT JOIN libtaille lt ON lt.no_libtaille = cc.no_libtaille
WHERE c.code = {0} AND a.no_magasin = {1} LIMIT 1)
UNION ALL (SELECT NULL, libelle, COALESCE(pvttc, 0), no_dorrilix FROM dorrilix WHERE code = {0} AND date_vente IS NULL AND quarantaine = 0)", codeBarre, MetierJourneeVente?.NoMagasin ?? Convert.ToInt64(ctx.RepNoMagasin)).FirstOrDefault();
            if (a == null) return null;
            var detail = new DetVte { Debit = this, NoArticle = (long?)a[0], NoDorrilix = (long?)a[3], CodeBarre = codeBarre, Libelle = (string)a[1], PVT = (decimal)a[2] };
            details.Add(detail);
            return detail;
        }

        private ModReg AddModReg(ModReg type)
        {
            if (type == null) return null;
            var reg = new ModReg { Debit = this, NoReglement = type.NoReglement, Type = type.Type, Libelle = type.Libelle, Taux = type.Taux, Rg = Math.Max(0, Total - TotalRegle) };
            reglements.Add(reg);
            return reg;
        }

        /// <summary>A payment of the type code (e.g. "CB"), for what is still due; null for an unknown type.</summary>
        public ModReg AddModReg(string type) => AddModReg(typesReglement.FirstOrDefault(t => string.Equals(t.Type, type, StringComparison.OrdinalIgnoreCase)));
        public ModReg AddModReg(long noReglement) => AddModReg(typesReglement.FirstOrDefault(t => t.NoReglement == noReglement));

        /// <summary>A payment by a valid voucher of table bon with a balance (type "BON"), for at most what is due;
        /// null when unknown, spent, out of date or already on the ticket.</summary>
        public ModReg AddBonModReg(ContexteMetier ctx, string codeBarre)
        {
            var bon = Db.Rows(ctx, "SELECT no_bon, solde FROM bon WHERE code = {0} AND quarantaine = 0 AND solde > 0 AND (date_validite IS NULL OR date_validite >= CURRENT_DATE)", codeBarre).FirstOrDefault();
            if (bon == null || reglements.Any(r => r.NoBon == (long)bon[0])) return null;
            var reg = AddModReg("BON");
            if (reg == null) return null;
            reg.NoBon = (long)bon[0];
            reg.CodeBarre = codeBarre;
            reg.Rg = reg.Rg > 0 ? Math.Min((decimal)bon[1], reg.Rg) : (decimal)bon[1];
            return reg;
        }

        public bool IsCarte() => MetierCarteClient != null;
        public bool IsMembre() => MetierCarteClient?.NoMembre != null;

        public void AddCarte(ContexteMetier ctx, long noCarte)
        {
            MetierCarteClient = MetierCarteClient.LoadFromCarteClient(ctx, noCarte, null).FirstOrDefault()
                ?? throw new HttpErrorException(System.Net.HttpStatusCode.NotFound, "Carte client inconnue : " + noCarte);
        }

        /// <summary>Sets the card (null takes it off).</summary>
        public void AddCarte(ContexteMetier ctx, MetierCarteClient carte) => MetierCarteClient = carte;

        /// <summary>Notes on the saved ticket that it was e-mailed.</summary>
        public void ImpressionEmail(ContexteMetier ctx, bool value)
        {
            impressionEmail = value;
            if (noLigVte != null) ctx.SqlGet<int>("UPDATE ligvte SET impression_email = {0} WHERE no_ligvte = {1}", value, noLigVte.Value);
        }

        /// <summary>Notes on the saved ticket that the customer asked for it printed.</summary>
        public void ImpressionDemandeClient(ContexteMetier ctx, bool value)
        {
            impressionDemande = value;
            if (noLigVte != null) ctx.SqlGet<int>("UPDATE ligvte SET impression_demande = {0} WHERE no_ligvte = {1}", value, noLigVte.Value);
        }

        public override void CheckData(ContexteMetier ctx, ref List<int> errors)
        {
            if (details.Count == 0) errors.Add(1);
            if (TotalRegle != Total) errors.Add(2);
            if (noCaissier == null) errors.Add(3);
        }

        public override string DescriptionError(int error) => error switch
        {
            1 => "Le ticket n'a aucune ligne",
            2 => $"Le total des règlements ({TotalRegle:0.00}) ne correspond pas au total du ticket ({Total:0.00})",
            3 => "Le ticket n'a pas de caissier",
            _ => base.DescriptionError(error),
        };

        /// <summary>Saves a new ticket: next number of its day, signature chained to the last ticket's, lines, payments, voucher balances, stock.</summary>
        public override void Sauvegarde(ContexteMetier ctx, bool commit)
        {
            if (!IsCreation()) return;
            ctx.Transaction();
            try
            {
                nDebit = ctx.SqlGet<long>("SELECT COALESCE(MAX(ndebit), 0) + 1 FROM ligvte WHERE no_entvte = {0}", MetierJourneeVente.NoEntVte);
                heure = new DateTime(DateTime.Now.Ticks / 10 * 10);
                string previous = ctx.SqlGet<string>("SELECT signature FROM ligvte WHERE signature IS NOT NULL AND no_ligvte > {0} ORDER BY no_ligvte DESC LIMIT 1", 0L)?.Split('\t')[2] ?? "";
                string data = $"{MetierJourneeVente.NoMagasin}|{nDebit}|{heure:O}|{Total:0.00}|{string.Join(";", details.Select(d => $"{d.NoArticle}x{d.QT_Vte}@{d.PVT:0.00}"))}|{previous}";
                string sign = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data))).Substring(0, 32).ToLowerInvariant();
                signature = $"1\t{heure:yyyyMMddHHmmss}\t{sign}\t{previous}";
                noLigVte = ctx.SqlGet<long>(@"INSERT INTO ligvte (no_entvte, ndebit, heure, no_caissier, no_carte, no_membre, montant, nom_logiciel, tag, impression_email, impression_demande, signature)
VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}) RETURNING no_ligvte",
                    MetierJourneeVente.NoEntVte, nDebit.Value, heure.Value, noCaissier, MetierCarteClient?.NoCarte, MetierCarteClient?.NoMembre, Total, nomLogiciel, tag, impressionEmail, impressionDemande, signature);
                foreach (var d in details)
                {
                    ctx.SqlGet<int>("INSERT INTO detvte (no_ligvte, no_article, code_barre, libelle, qt_vte, pvt, pvtttc, statut, defectueux) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8})",
                        noLigVte.Value, d.NoArticle, d.CodeBarre, d.Libelle, d.QT_Vte, d.PVT, d.PVTTTC, d.Statut, d.Defectueux);
                    if (d.NoArticle != null) ctx.SqlGet<int>("UPDATE article SET stock = stock - {0} WHERE no_article = {1}", d.QT_Vte, d.NoArticle.Value);
                    if (d.NoDorrilix != null) ctx.SqlGet<int>("UPDATE dorrilix SET date_vente = {0}, pv_vente = {1}, t_lastmodif = now() WHERE no_dorrilix = {2}", heure.Value, d.PVT, d.NoDorrilix.Value);
                }
                foreach (var r in reglements)
                {
                    ctx.SqlGet<int>("INSERT INTO modreg (no_ligvte, no_reglement, no_bon, rg, rg_devise) VALUES ({0}, {1}, {2}, {3}, {4})", noLigVte.Value, r.NoReglement, r.NoBon, r.Rg, r.RgDevise);
                    if (r.NoBon != null) ctx.SqlGet<int>("UPDATE bon SET solde = solde - {0}, t_lastmodif = now() WHERE no_bon = {1}", r.Rg, r.NoBon.Value);
                }
                ctx.Commit();
            }
            catch
            {
                ctx.RollBack();
                noLigVte = null;
                throw;
            }
        }

        public void Sauvegarde(ContexteMetier ctx) => Sauvegarde(ctx, true);

        public TicketApi GetTicketApi(ContexteMetier ctx) => new TicketApi
        {
            NoLigVte = noLigVte,
            MagicTicket = IsCreation() ? MagicNumber.Magic : null,
            NoDebit = nDebit,
            Date = heure,
            NoCaissier = noCaissier,
            NoCarte = MetierCarteClient?.NoCarte,
            NoMembre = MetierCarteClient?.NoMembre,
            Total = Total,
            TotalRegle = TotalRegle,
            ResteDu = Total - TotalRegle,
            Signature = GetSignature(),
            Details = details.Select(GetTicketApiDetail).ToList(),
            Reglements = reglements.Select(GetTicketApiReglement).ToList(),
        };

        public TicketApiDetail GetTicketApiDetail(DetVte d) => new TicketApiDetail
        {
            MagicTicket = MagicNumber.Magic, MagicDetail = d.MagicNumber.Magic, CodeBarre = d.CodeBarre, Qte = d.QT_Vte, PVT = d.PVT,
            StatutVte = d.Statut, Defectueux = d.Defectueux, NoArticle = d.NoArticle, Libelle = d.Libelle, Montant = d.PVTTTC,
        };

        public TicketApiReglement GetTicketApiReglement(ModReg r) => new TicketApiReglement
        {
            MagicTicket = MagicNumber.Magic, MagicReg = r.MagicNumber.Magic, CodeBarre = r.CodeBarre, Type = r.Type, NoReglement = r.NoReglement,
            RgDevise = r.RgDevise, Rg = r.Rg, Libelle = r.Libelle,
        };
    }
}

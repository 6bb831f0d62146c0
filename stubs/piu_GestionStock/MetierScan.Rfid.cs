// Stand-in for the missing piu_GestionStock library (bulk product edits by scan): only the members this back end calls.
// Each command is a CSV line "utility";"code";"value": the code is a barcode, EAN or GTIN of a size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using piu_GestionStock.Metier.Mouvement.Barre;
using RepDaemon.WebService2;
using RepGestionBase;
using static piu_GestionStock.Metier.Mouvement.MetierMvt;

namespace piu_GestionStock.Metier.Mouvement
{
    internal static class ScanCsv
    {
        public static string Field(string[] cde, int i) => cde.Length > i ? cde[i].Trim().Trim('"').Trim() : "";

        public static (long dispo, long critmod) Size(ContexteMetier ctx, string code) =>
            MetierBarre.Resolve(ctx, code) ?? throw new Exception("Code-barres inconnu : " + code);

        public static decimal Price(string s) =>
            decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p >= 0 ? p : throw new Exception("Prix invalide : " + s);
    }

    /// <summary>Zone (location) codes of models, variants and sizes.</summary>
    public class MetierModele
    {
        public static void ScanCommandes(ContexteMetier ctx, WebServiceSession session, string[] cde)
        {
            string util = ScanCsv.Field(cde, 0).ToLower(), code = ScanCsv.Field(cde, 1), zone = ScanCsv.Field(cde, 2);
            var size = ScanCsv.Size(ctx, code);
            switch (util)
            {
                case "zonemodele":
                    ctx.SqlGet<int>("UPDATE modele SET zonage = {0}, t_lastmodif = now() WHERE no_modele = (SELECT no_modele FROM critmod WHERE no_critmod = {1})", zone, size.critmod);
                    break;
                case "zonecritmod":
                    ctx.SqlGet<int>("UPDATE critmod SET zonage = {0}, t_lastmodif = now() WHERE no_critmod = {1}", zone, size.critmod);
                    break;
                case "zonetaille":
                    ctx.SqlGet<int>("UPDATE dispotaille SET zonage = {0} WHERE no_dispotaille = {1}", zone, size.dispo);
                    break;
            }
        }
    }

    /// <summary>Price changes: queued per session by scan, applied at close with a receipt document for the labels.</summary>
    public partial class MetierEntrer
    {
        public static void ScanCommandes(ContexteMetier ctx, WebServiceSession session, string[] cde)
        {
            string code = ScanCsv.Field(cde, 1), price = ScanCsv.Field(cde, 2);
            var size = ScanCsv.Size(ctx, code);
            ScanCsv.Price(price);
            ctx.SqlGet<int>("INSERT INTO scanjob (session, commande, code, info, no_dispotaille) VALUES ({0}, 'chgpv', {1}, {2}, {3})", session.ID, code, price, size.dispo);
        }

        /// <summary>Applies the session's queued price changes; gives the receipt written for them (none when nothing was queued).</summary>
        public static IEnumerable<long> ScanCloture(ContexteMetier ctx, WebServiceSession session, string cmd, string options)
        {
            var jobs = new List<(long dispo, decimal price)>();
            using (var c = ctx.Command("SELECT no_dispotaille, info FROM scanjob WHERE session = {0} AND commande = {1} ORDER BY no_scanjob", session.ID, cmd))
            using (var r = c.ExecuteReader())
                while (r.Read()) jobs.Add((r.GetInt64(0), ScanCsv.Price(r.GetString(1))));
            if (jobs.Count == 0) return new List<long>();
            long store = Convert.ToInt64(ctx.RepNoMagasin);
            ctx.Transaction();
            long no = ctx.SqlGet<long>("SELECT (nextval('mvt_seq') << 14) | {0}", (long)ctx.NUR);
            ctx.SqlGet<int>("INSERT INTO mvtmagasin (no_mvtmagasin, code_ent, typeent, soustypemvt, no_magasin, lien, libelle, isnotmaj) VALUES ({0}, {0}, {1}, {2}, {3}, {0}, 'Changement de prix', true)",
                no, (int)TypeRealMvt.ENTREE_DE_MARCHANDISE, (int)TypeUniversalMvt.ChangementPrix, store);
            foreach (var (dispo, price) in jobs)
            {
                ctx.SqlGet<int>("UPDATE article SET pva = {0}, t_lastmodif = now() WHERE no_dispotaille = {1}", price, dispo);
                long article = MetierBarre.Article(ctx, dispo, store);
                ctx.SqlGet<int>("INSERT INTO mvtmagasindet (no_mvtmagasin, no_article, qte, qte_cde, pva) VALUES ({0}, {1}, 1, 1, {2})", no, article, price);
            }
            ctx.SqlGet<int>("UPDATE mvtmagasin SET t_qt_cde = {0}, t_qt_mvtcde = {0} WHERE no_mvtmagasin = {1}", jobs.Count, no);
            ctx.SqlGet<int>("DELETE FROM scanjob WHERE session = {0} AND commande = {1}", session.ID, cmd);
            ctx.Commit();
            return new List<long> { no };
        }
    }

    /// <summary>Markdown prices: sets the price of the step running today in the plans of that size.</summary>
    public class MetierSolde
    {
        public static void ScanCommandes(ContexteMetier ctx, WebServiceSession session, string[] cde)
        {
            string code = ScanCsv.Field(cde, 1);
            var size = ScanCsv.Size(ctx, code);
            decimal price = ScanCsv.Price(ScanCsv.Field(cde, 2));
            int n = ctx.SqlGet<int>("WITH s AS (SELECT sp.no_soldeprix, CASE WHEN sm.date6 <= CURRENT_DATE THEN 6 WHEN sm.date5 <= CURRENT_DATE THEN 5 WHEN sm.date4 <= CURRENT_DATE THEN 4 "
                + "WHEN sm.date3 <= CURRENT_DATE THEN 3 WHEN sm.date2 <= CURRENT_DATE THEN 2 ELSE 1 END AS k FROM soldeprix sp JOIN soldemagasin sm USING(no_soldemagasin) "
                + "JOIN article a USING(no_article) WHERE a.no_dispotaille = {1} AND CURRENT_DATE BETWEEN sm.date1 AND sm.date_fin AND sp.quarantaine = 0 AND sm.quarantaine = 0), "
                + "u AS (UPDATE soldeprix sp SET pvs1 = CASE WHEN s.k = 1 THEN {0} ELSE pvs1 END, pvs2 = CASE WHEN s.k = 2 THEN {0} ELSE pvs2 END, "
                + "pvs3 = CASE WHEN s.k = 3 THEN {0} ELSE pvs3 END, pvs4 = CASE WHEN s.k = 4 THEN {0} ELSE pvs4 END, pvs5 = CASE WHEN s.k = 5 THEN {0} ELSE pvs5 END, "
                + "pvs6 = CASE WHEN s.k = 6 THEN {0} ELSE pvs6 END, t_lastmodif = now() FROM s WHERE sp.no_soldeprix = s.no_soldeprix RETURNING 1) SELECT count(*)::int FROM u",
                price, size.dispo);
            if (n == 0) throw new Exception("Aucune démarque en cours pour : " + code);
        }
    }
}

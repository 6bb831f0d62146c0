// Stand-in for the missing piu_Ventes library: only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using RepGestionBase;
using static piu_Systeme.MetaCentral;

namespace piu_Ventes
{
    public partial class MetierDebit
    {
        /// <summary>A ticket of another server sent by the central: its lines and payments.</summary>
        public class Ticket
        {
            public long? NoMagasin; public DateTime Date; public long? NoMembre; public string Tag;
            public List<Ligne> Lignes = new List<Ligne>();
            public List<Reglement> Reglements = new List<Reglement>();

            public class Ligne { public long? NoArticle; public string CodeBarre; public string Libelle; public int Qte; public decimal PvTTC; }
            public class Reglement { public string TypeReg; public decimal Montant; }

            /// <summary>Records the ticket in the store's sales day (created when absent), takes its quantities out of
            /// stock; a tag already recorded is skipped; payments must balance the lines.</summary>
            public static void Importation(ContexteMetier ctx, MetaComportement meta, Ticket t)
            {
                long store = t.NoMagasin ?? meta.NoMagasin;
                decimal total = t.Lignes.Sum(l => l.PvTTC);
                if (t.Reglements.Sum(r => r.Montant) != total)
                    throw new HttpErrorException(HttpStatusCode.BadRequest, $"Règlements ({t.Reglements.Sum(r => r.Montant)}) différents du total ({total})", false);
                if (t.Tag != null && ctx.SqlGet<long?>("SELECT no_ligvte FROM ligvte WHERE tag = {0} LIMIT 1", t.Tag) != null) return;
                ctx.Transaction();
                try
                {
                    long ent = ctx.SqlGet<long?>("SELECT no_entvte FROM entvte WHERE no_magasin = {0} AND date_vte = {1} AND quarantaine = 0 ORDER BY no_entvte LIMIT 1", store, t.Date.Date)
                        ?? ctx.SqlGet<long>("INSERT INTO entvte (no_magasin, date_vte, libelle) VALUES ({0}, {1}, (SELECT nom FROM magasin WHERE no_magasin = {0})) RETURNING no_entvte", store, t.Date.Date);
                    long lig = ctx.SqlGet<long>("INSERT INTO ligvte (no_entvte, ndebit, heure, no_membre, montant, nom_logiciel, tag) VALUES ({0}, (SELECT COALESCE(MAX(ndebit), 0) + 1 FROM ligvte WHERE no_entvte = {0}), {1}, {2}, {3}, 'Meta', {4}) RETURNING no_ligvte",
                        ent, t.Date, t.NoMembre, total, t.Tag);
                    foreach (var l in t.Lignes)
                    {
                        ctx.SqlGet<int>("INSERT INTO detvte (no_ligvte, no_article, code_barre, libelle, qt_vte, pvt, pvtttc) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {5})", lig, l.NoArticle, l.CodeBarre, l.Libelle, l.Qte, l.PvTTC);
                        if (l.NoArticle != null) ctx.SqlGet<int>("UPDATE article SET stock = stock - {0}, t_lastmodif = now() WHERE no_article = {1}", l.Qte, l.NoArticle);
                    }
                    foreach (var r in t.Reglements)
                    {
                        var no = ctx.SqlGet<long?>("SELECT no_reglement FROM reglement WHERE type_reg = {0} ORDER BY no_reglement LIMIT 1", r.TypeReg)
                            ?? throw new HttpErrorException(HttpStatusCode.BadRequest, "Mode de règlement inconnu : " + r.TypeReg, false);
                        ctx.SqlGet<int>("INSERT INTO modreg (no_ligvte, no_reglement, rg) VALUES ({0}, {1}, {2})", lig, no, r.Montant);
                    }
                    ctx.Commit();
                }
                catch { ctx.RollBack(); throw; }
            }
        }
    }
}

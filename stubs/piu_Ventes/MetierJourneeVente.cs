// Stand-in for the missing piu_Ventes library: only the members this back end calls.
// A sales day of a store (table entvte); its tickets are in ligvte.
using System;
using System.Linq;
using RepGestionBase;

namespace piu_Ventes
{
    public class MetierJourneeVente
    {
        public class JourneeApi
        {
            public long NoEntVte { get; set; }
            public long NoMagasin { get; set; }
            public DateTime DateVente { get; set; }
            public string Libelle { get; set; }
            public bool ModeEcole { get; set; }
            public bool Cloturee { get; set; }
            public bool Protegee { get; set; }
            public long NbTickets { get; set; }
            public decimal CA { get; set; }
        }

        public long NoEntVte { get; private set; }
        public long NoMagasin { get; private set; }
        public DateTime DateVte { get; private set; }
        public string Libelle { get; private set; }
        public bool ModeEcole { get; private set; }

        private const string Select = "SELECT no_entvte, no_magasin, date_vte, libelle, mode_ecole FROM entvte ";

        private static MetierJourneeVente From(object[] r) => r == null ? null : new MetierJourneeVente
        {
            NoEntVte = (long)r[0], NoMagasin = (long)r[1], DateVte = r[2] is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : (DateTime)r[2], Libelle = (string)r[3], ModeEcole = (bool)r[4],
        };

        internal static MetierJourneeVente Load(ContexteMetier ctx, long noEntVte) =>
            From(Db.Rows(ctx, Select + "WHERE no_entvte = {0}", noEntVte).FirstOrDefault());

        /// <summary>Today's sales day of the context's store, null when it is not opened.</summary>
        public static MetierJourneeVente LoadEntVteAPI(ContexteMetier ctx) =>
            From(Db.Rows(ctx, Select + "WHERE no_magasin = {0} AND date_vte = CURRENT_DATE AND quarantaine = 0 ORDER BY no_entvte DESC LIMIT 1", Convert.ToInt64(ctx.RepNoMagasin)).FirstOrDefault());

        public MetierDebit CreateDebit(ContexteMetier ctx, long caissier) => new MetierDebit(ctx, this, caissier);

        /// <summary>0 when sales may be entered, -1 when the day is closed, -2 when it is protected.</summary>
        public int IsAutoriseSaisie(ContexteMetier ctx)
        {
            var r = Db.Rows(ctx, "SELECT cloture, protege FROM entvte WHERE no_entvte = {0}", NoEntVte).FirstOrDefault();
            if (r == null || (bool)r[0]) return -1;
            return (bool)r[1] ? -2 : 0;
        }

        public JourneeApi GetJournee(ContexteMetier ctx)
        {
            var r = Db.Rows(ctx, "SELECT e.cloture, e.protege, COUNT(l.no_ligvte), COALESCE(SUM(l.montant), 0) FROM entvte e LEFT JOIN ligvte l ON l.no_entvte = e.no_entvte AND NOT l.annulation WHERE e.no_entvte = {0} GROUP BY e.cloture, e.protege", NoEntVte).First();
            return new JourneeApi
            {
                NoEntVte = NoEntVte, NoMagasin = NoMagasin, DateVente = DateVte, Libelle = Libelle, ModeEcole = ModeEcole,
                Cloturee = (bool)r[0], Protegee = (bool)r[1], NbTickets = (long)r[2], CA = (decimal)r[3],
            };
        }
    }
}

// Stand-in for the missing piu_GestionStock library (definitions, models to prepare): only the members this back end calls.
using System;
using System.Linq;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;

namespace piu_GestionStock.Metier.BaseSetup
{
    /// <summary>The user definitions (table "definitions").</summary>
    public partial class MetierDefinitions
    {
        /// <summary>When the definitions last changed. No change tracking here: they count as just changed, so lists read them again each time.</summary>
        public static DateTime? DateChange => DateTime.UtcNow;
    }
}

namespace piu_GestionStock.Metier.Mouvement.TablePrepare
{
    /// <summary>A table of models to prepare (tables "tableprepare" and "tablepreparecritmod").</summary>
    public partial class MetierTablePrepare
    {
        /// <summary>Saves the table with its models (critmod numbers) and gives its tag.</summary>
        public string Sauvegarde(ContexteMetier ctx, string code, int nbColis, string transporteur, long noFournisseur, long[] nos)
        {
            string tag = Guid.NewGuid().ToString("N");
            var inst = new Instructions();
            var no = new MagicField("no_tableprepare");
            inst.Add(new InstInsertToUpdateMagic("tableprepare", new Field[] { no, new Field("tag", tag), new Field("code", code), new Field("nbcolis", nbColis),
                new Field("transporteur", transporteur), new Field("no_fournisseur", noFournisseur), new Field("quarantaine", 0) }));
            var returns = ctx.SendToReplicateur(inst, RepPriorities.UI, JobTypes.Single);
            long noTable = Convert.ToInt64(returns.ListMagic.First().Valeur);
            var lines = new Instructions();
            foreach (long critmod in (nos ?? new long[0]).Distinct())
                lines.Add(new InstInsertToUpdateMagic("tablepreparecritmod", new[] { "no_tableprepare", "no_critmod" }, new Field("no_tableprepare", noTable), new Field("no_critmod", critmod)));
            if (lines.Count > 0) ctx.SendToReplicateur(lines, RepPriorities.UI, JobTypes.Batch);
            return tag;
        }
    }
}

// Stand-in for the missing piu_GestionStock library: only the members this back end calls.
using System.Collections.Generic;
using RepGestionBase;

namespace piu_GestionStock.Metier.BaseSetup.MetierReglement
{
    /// <summary>A payment mode (table reglement).</summary>
    public class WebConnectReglement
    {
        public long No { get; set; }
        public string Type { get; set; }
        public string Libelle { get; set; }

        public static List<WebConnectReglement> Load(ContexteMetier ctx)
        {
            var list = new List<WebConnectReglement>();
            ctx.SQLReader("SELECT no_reglement, type_reg, libelle FROM reglement ORDER BY type_reg, no_reglement", r =>
                list.Add(new WebConnectReglement { No = r.DataReader.GetInt64("no_reglement"), Type = r.DataReader.GetString("type_reg"), Libelle = r.DataReader.GetString("libelle") }));
            return list;
        }
    }
}

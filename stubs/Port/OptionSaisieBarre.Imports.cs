// Stand-in for the missing Port library (print options of a barcode entry): only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Linq;
using IOLicence;
using RepGestionBase;

namespace Port.Params
{
    /// <summary>How an entry is printed: criteria shown (0 none, 1 label, 2 code), model code and label shown, sort (0 model, 1 criterion).</summary>
    public class ParametrageEditionSaisieBarre
    {
        public int AffichageCriteres { get; set; }
        public bool AfficherCodeModele { get; set; }
        public bool AfficherLibelleModele { get; set; }
        public int TriCriteres { get; set; }
    }

    public partial class OptionSaisieBarre
    {
        /// <summary>Print options of the kind, from the settings "ParamEditionSaisie&lt;kind&gt;…".</summary>
        public ParametrageEditionSaisieBarre OptionsEdition { get; }

        public OptionSaisieBarre(List<string> parametres, Port.TypeSaisie type, UserParams up, HashSet<CSTRights> rights)
        {
            Nos = parametres.Select(p => long.TryParse(p, out var n) ? n : 0).Where(n => n != 0).ToList();
            Type = type;
            string p = "ParamEditionSaisie" + type;
            OptionsEdition = new ParametrageEditionSaisieBarre
            {
                AffichageCriteres = Math.Max(up.GetInt32(p + "Criteres"), 0),
                AfficherCodeModele = up.GetString(p + "CodeModele") != "0",
                AfficherLibelleModele = up.GetBool(p + "LibelleModele"),
                TriCriteres = Math.Max(up.GetInt32(p + "Tri"), 0)
            };
        }
    }
}

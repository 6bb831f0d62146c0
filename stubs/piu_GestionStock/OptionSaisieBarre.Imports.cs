// Stand-in for the missing piu_GestionStock library (barcode entry print options): only the members this back end calls.
using System.Collections.Generic;
using IOLicence;
using RepGestionBase;

namespace piu_GestionStock.Metier
{
    public enum TypeSaisie { Reception, Transfert, Inventaire, Commande }

    /// <summary>How an entry is printed: criteria shown (0 none, 1 label, 2 code), model code and label shown, sort (0 model, 1 criterion).</summary>
    public class ParametrageEditionSaisieBarre
    {
        public int AffichageCriteres { get; set; }
        public bool AfficherCodeModele { get; set; }
        public bool AfficherLibelleModele { get; set; }
        public int TriCriteres { get; set; }
    }

    /// <summary>The options of a barcode entry of a kind, from the settings "ParamEditionSaisie&lt;kind&gt;…".</summary>
    public class OptionSaisieBarre
    {
        public List<string> Parametres { get; }
        public ParametrageEditionSaisieBarre OptionsEdition { get; }

        public OptionSaisieBarre(List<string> parametres, TypeSaisie type, UserParams up, HashSet<CSTRights> rights)
        {
            Parametres = parametres;
            string p = "ParamEditionSaisie" + type;
            OptionsEdition = new ParametrageEditionSaisieBarre
            {
                AffichageCriteres = System.Math.Max(up.GetInt32(p + "Criteres"), 0),
                AfficherCodeModele = up.GetString(p + "CodeModele") != "0",
                AfficherLibelleModele = up.GetBool(p + "LibelleModele"),
                TriCriteres = System.Math.Max(up.GetInt32(p + "Tri"), 0)
            };
        }
    }
}

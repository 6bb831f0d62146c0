// Stand-in for the missing RepMetier library (companies): only the members this back end calls.
using System.Collections.Generic;
using RepGestionBase;

namespace RepMetier
{
    /// <summary>A company (table "societe").</summary>
    public class MetierSociete
    {
        public long No { get; private set; }
        public string Nom { get; private set; }
        public string Siret { get; private set; }
        public string Adresse { get; private set; }
        public string Ville { get; private set; }

        public static MetierSociete LoadFromSocietes(ContexteMetier ctx, string no)
        {
            MetierSociete s = null;
            ctx.SQLReader(string.Format("SELECT no_societe, nom, siret, adresse, ville FROM societe WHERE no_societe = {0}", long.Parse(no)), r =>
                s = new MetierSociete { No = r.DataReader.GetInt64("no_societe"), Nom = r.GetStr("nom"), Siret = r.GetStr("siret"), Adresse = r.GetStr("adresse"), Ville = r.GetStr("ville") });
            return s;
        }

        /// <summary>The mandatory data missing: name, SIRET, address, town.</summary>
        public ICollection<string> ListCheckData(ContexteMetier ctx)
        {
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(Nom)) missing.Add("nom");
            if (string.IsNullOrWhiteSpace(Siret)) missing.Add("siret");
            if (string.IsNullOrWhiteSpace(Adresse)) missing.Add("adresse");
            if (string.IsNullOrWhiteSpace(Ville)) missing.Add("ville");
            return missing;
        }

        public string GetSocietesNom() => Nom ?? "";
    }
}

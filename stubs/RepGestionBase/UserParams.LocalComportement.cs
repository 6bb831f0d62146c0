// Stand-in for the missing RepGestionBase and TemplateObjet libraries (shop behaviour settings): only the members this back end calls.
// Each value is a "parametres" row named after the member (e.g. "UCategorie1", "Categorie1", "PrologBase").
namespace TemplateObjet.ParamsControl
{
    /// <summary>Read access to the settings.</summary>
    public interface IParamsValues
    {
        object GetValue(string key);
        string GetString(string key);
        int GetInt32(string key);
        bool GetBool(string key);
    }

    /// <summary>How this shop uses the catalogue: categories and levels (a negative U* value = not used, with their names), barcodes.</summary>
    public class LocalComportement
    {
        public enum TypePropriete { Description = 1 }

        public class CodeBarres
        {
            private readonly IParamsValues p;
            public CodeBarres(IParamsValues p) { this.p = p; }
            /// <summary>Barcodes of type 2 are computed from the scanned code (calcodage).</summary>
            public bool PrologBase => p.GetBool("PrologBase");
        }

        private readonly IParamsValues p;
        public LocalComportement(IParamsValues p) { this.p = p; ParamCodeBarres = new CodeBarres(p); }

        public CodeBarres ParamCodeBarres { get; }
        public int UCategorie1 => p.GetInt32("UCategorie1");
        public int UCategorie2 => p.GetInt32("UCategorie2");
        public int UCategorie3 => p.GetInt32("UCategorie3");
        public int UCategorie4 => p.GetInt32("UCategorie4");
        public string Categorie1 => p.GetString("Categorie1");
        public string Categorie2 => p.GetString("Categorie2");
        public string Categorie3 => p.GetString("Categorie3");
        public string Categorie4 => p.GetString("Categorie4");
        public int UNiveau1 => p.GetInt32("UNiveau1");
        public int UNiveau2 => p.GetInt32("UNiveau2");
        public int UNiveau3 => p.GetInt32("UNiveau3");
        public int UNiveau4 => p.GetInt32("UNiveau4");
        public string Niveau1 => p.GetString("Niveau1");
        public string Niveau2 => p.GetString("Niveau2");
        public string Niveau3 => p.GetString("Niveau3");
        public string Niveau4 => p.GetString("Niveau4");
    }
}

namespace RepGestionBase
{
    public partial class UserParams : TemplateObjet.ParamsControl.IParamsValues
    {
        private TemplateObjet.ParamsControl.LocalComportement localComportement;
        public TemplateObjet.ParamsControl.LocalComportement LocalComportement => localComportement ??= new TemplateObjet.ParamsControl.LocalComportement(this);
    }
}

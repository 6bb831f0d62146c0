// Stand-in for the missing RepGestionBase and TemplateObjet libraries (shop behaviour settings): only the members this back end calls.
// Each value is a "parametres" row named after the member (e.g. "UCategorie1", "Categorie1").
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

    /// <summary>How this shop uses the catalogue: categories and levels 1-4 (a negative U* value = not used) and their names.</summary>
    public partial class LocalComportement
    {
        private readonly RepGestionBase.UserParams up;
        public int UCategorie1 => up.GetInt32("UCategorie1");
        public int UCategorie2 => up.GetInt32("UCategorie2");
        public int UCategorie3 => up.GetInt32("UCategorie3");
        public int UCategorie4 => up.GetInt32("UCategorie4");
        public string Categorie1 => up.GetString("Categorie1");
        public string Categorie2 => up.GetString("Categorie2");
        public string Categorie3 => up.GetString("Categorie3");
        public string Categorie4 => up.GetString("Categorie4");
        public int UNiveau1 => up.GetInt32("UNiveau1");
        public int UNiveau2 => up.GetInt32("UNiveau2");
        public int UNiveau3 => up.GetInt32("UNiveau3");
        public int UNiveau4 => up.GetInt32("UNiveau4");
        public string Niveau1 => up.GetString("Niveau1");
        public string Niveau2 => up.GetString("Niveau2");
        public string Niveau3 => up.GetString("Niveau3");
        public string Niveau4 => up.GetString("Niveau4");
    }
}

namespace RepGestionBase
{
    public partial class UserParams : TemplateObjet.ParamsControl.IParamsValues { }
}

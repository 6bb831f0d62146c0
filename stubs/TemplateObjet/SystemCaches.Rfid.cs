// Stand-in for the missing TemplateObjet library (shops cache): only the members this back end calls.
using System.Collections.Generic;

namespace TemplateObjet.SystemCaches
{
    public partial class Magasin
    {
        public long NoMagasin => No;
    }

    public partial class Magasins
    {
        /// <summary>With mustExist, an unknown code throws.</summary>
        public Magasin GetByCode(int code, bool mustExist) => GetByCode(code) ?? (mustExist ? throw new KeyNotFoundException("Magasin inconnu : " + code) : null);
    }
}

// Stand-in for the missing TemplateObjet library (settings types): only the members this back end calls.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RepGestionBase;

namespace TemplateObjet.ParamsControl
{
    /// <summary>The shop's local behaviour settings.</summary>
    public partial class LocalComportement
    {
        /// <summary>Kinds of a model/criterion property (settings "Params(Mod|Crit)TypeProprieteN").</summary>
        public enum TypePropriete { Texte = 0, Entier = 1, Decimal = 2, Date = 3, Booleen = 4, Liste = 5, Description = 6 }

        public class ParamCodeBarresData
        {
            /// <summary>Barcodes may be computed codes (setting "ParamCodeBarresPrologBase").</summary>
            public bool PrologBase { get; set; }
        }

        public ParamCodeBarresData ParamCodeBarres { get; set; } = new ParamCodeBarresData();

        public LocalComportement() { }
        public LocalComportement(UserParams up) { this.up = up; ParamCodeBarres.PrologBase = up.GetBool("ParamCodeBarresPrologBase"); }
    }

    /// <summary>The classification levels named in the settings "ParamsClassNameRFS0".."ParamsClassNameRFS7".</summary>
    public class PClassifications
    {
        public class Classification
        {
            public string Nom { get; set; }
        }

        public Classification[] ParametreClassification { get; set; } = new Classification[0];

        public static PClassifications GetParametreClassification(UserParams up)
            => new PClassifications
            {
                ParametreClassification = Enumerable.Range(0, 8).Select(i => up.GetString("ParamsClassNameRFS" + i)).TakeWhile(n => n != "")
                    .Select(n => new Classification { Nom = n }).ToArray()
            };
    }
}

namespace TemplateObjet.ParamsControl.TypeParametre
{
    /// <summary>Rounding bounds of prices (setting "ParamsArrondi").</summary>
    [RepGestionBase.UserParamKey("ParamsArrondi")]
    public class Arrondi
    {
        public class BorneArrondi
        {
            public decimal Borne { get; set; }
            public decimal Pas { get; set; }
        }

        public List<BorneArrondi> BorneArrondis { get; set; } = new List<BorneArrondi>();
        public static Arrondi Empty() => new Arrondi();
        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}

// Stand-in for the missing Port library (printers): only the members this back end calls.
// Same shape as the printer stand-in of till (its owner), whose file replaces this one at merge.
using RepGestionBase;

namespace Port
{
    /// <summary>Printer options stored as JSON in a setting, e.g. {"OptionPort":{"Imprimante":"caisse-1"}}.</summary>
    [UserParamKey("paramsParamsTicket", "paramsMvtImprimante", "paramsMvtImprimantep")]
    public class SerialiseurOption
    {
        public TOptionPort OptionPort { get; set; }
    }

    public partial class TOptionPort
    {
        /// <summary>The printer's name; none means the printer is not set up.</summary>
        public string Imprimante { get; set; }
        public bool IsParametrage => !string.IsNullOrEmpty(Imprimante);
    }
}

/*
 * Per-session PolarisPlus settings, read by both endpoints under the session key
 * "PolarisPlus.Cfg".
 */
using RepCommon;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.PolarisPlus.Models
{
    [Description("Configuration de l'API PolarisPlus")]
    public class PolarisPlusCfg : IAppConfig
    {
        /// <summary>
        /// Nom introduit
        /// </summary>
        [Description("Nom de l'appelant")]
        public string Nom
        {
            get;set;
        }

        /// <summary>
        /// Copied into AppBarColor by GetDescriptionSysteme.
        /// </summary>
        public string ThemePrimaryColor = "#1567a0";

        /// <summary>
        /// Joined with commas into the store filter and into every SQL IN clause, so it decides
        /// which stores appear in any result.
        /// </summary>
        [Description("Numéro interne des magasins publiés")]
        public List<long> NoMagasins = new List<long>();
    }
}

/*
 * Response of GetDescriptionSysteme: the app bar colour from the session configuration, the
 * configured stores with added currency "Total" entries, and the payment modes.
 */
using piu_GestionStock.Metier.BaseSetup.MetierMagasin;
using piu_GestionStock.Metier.BaseSetup.MetierReglement;
using RepCommon;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.PolarisPlus.Models
{
    [Description("Description de la configuration de l'API PolarisPlus")]

    public class PolarisPlusSystemDescription
    {
        [Description("Couleur de l'application")]
        public string AppBarColor = "#1567a0";

        /// <summary>
        /// Entries with a negative Code are currency totals, whose Code is minus the currency code.
        /// </summary>
        [Description("Magasins gérés par le système")]
        public List<WebConnectMagasin> Magasins = new List<WebConnectMagasin>();

        [Description("Mode de paiement gérés par le système")]
        public List<WebConnectReglement> ModesReglement = new List<WebConnectReglement>();
    }
}

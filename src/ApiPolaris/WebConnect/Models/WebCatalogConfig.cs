namespace ApiPolaris.WebConnect.Models
{
    using RepCommon;
    using System.ComponentModel;

    /// <summary>
    /// Configuration de l'app de vitrine
    /// </summary>
    [Description("Configuration de l'app catalogue")]
    public class WebCatalogConfig : IAppConfig
    {
        /// <summary>
        /// Nom de l'appelant
        /// </summary>
        [Description("Nom de l'appelant")]
        public string Nom { get; set; }

        /// <summary>
        /// Nom du catalogue à déverrouiller
        /// </summary>
        public string NomCatalogue;

        /// <summary>
        /// Ratio des images
        /// </summary>
        public float ImgRatio = 2.75F;

        /// <summary>
        /// Diminue le nombre de colonnes pour afficher des photos plus grandes
        /// </summary>
        public bool BigShow;


        /// <summary>
        /// Montre les prix dans les fiches produits
        /// </summary>
        public bool ModeGestion;

        /// <summary>
        /// Couleur principale 
        /// </summary>
        public string ThemePrimaryColor = "#FF8C00";

        /// <summary>
        /// Couleur secondaire
        /// </summary>
        public string ThemeSecondaryColor = "#FFD700";

        /// <summary>
        /// Couleur d'accentuation
        /// </summary>
        public string ThemeAccentColor = "#385F73";
    }
}

namespace ApiPolaris.WebConnect.Models
{
    using System.ComponentModel;

    /// <summary>
    /// Configuration des informations du catalogue
    /// </summary>
    [Description("Informations sur le catalogue")]
    public class InfoCatalogue
    {
        /// <summary>
        /// Nom du catalogue
        /// </summary>
        [Description("Nom du catalogue")]
        public string Nom;

        /// <summary>
        /// Ratio des images
        /// </summary>
        [Description("Ratio des images")]
        public float ImgRatio;


        /// <summary>
        /// Mode gestion
        /// </summary>
        [Description("Mode gestion activé : l'utilitaire s'adresse au personnel du magasin plutôt qu'à sa clientèle")]
        public bool ModeGestion;


        /// <summary>
        /// Vue en grand
        /// </summary>
        [Description("Diminue le nombre de colonnes à l'écran pour permettre l'affichage de photo plus grande")]
        public bool BigShow;


        /// <summary>
        /// Couleur principale 
        /// </summary>
        [Description("Couleur principale du thème")]
        public string ThemePrimaryColor;

        /// <summary>
        /// Couleur secondaire
        /// </summary>
        [Description("Couleur secondaire du thème")]
        public string ThemeSecondaryColor;

        /// <summary>
        /// Couleur d'accentuation
        /// </summary>
        [Description("Couleur d'accentuation du thème")]
        public string ThemeAccentColor;


        /// <summary>
        /// Information sur les données partagées
        /// </summary>
        [Description("Information sur les données partagées")]
        public InfoConnect Infos;
    }
}

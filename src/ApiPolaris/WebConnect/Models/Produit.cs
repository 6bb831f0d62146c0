namespace ApiPolaris.WebConnect.Models
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using TemplateObjet;
    using RepGestionBase;
    using RepGestionSQL;
    using RepMetier.CommonTypes;
    using piu_Ventes;
    using piu_GestionStock.Metier.BaseSetup;
    using AutoSql = RepGestionSQL.AutoSql;
    using MetierNiveau = piu_GestionStock.Metier.BaseSetup.MetierNiveau;
    using MetierCategorie = piu_GestionStock.Metier.BaseSetup.MetierCategorie;
    using MetierClassification = piu_GestionStock.Metier.BaseSetup.MetierClassification;
    using MetierMarque = piu_GestionStock.Metier.BaseSetup.MetierMarque;
    using MetierCollection = piu_GestionStock.Metier.BaseSetup.MetierCollection;
    using MetierSaison = piu_GestionStock.Metier.BaseSetup.MetierSaison;


    [Description("Produit Polaris.\nUn produit est décliné en plusieurs tailles, chacune ayant une référence propre stable (code barres Polaris), que vous pouvez utiliser en SKU.")]
    public class Produit : CritmodParTailles, AutoSql.IAutoSql
    {
        /// <summary>
        /// LastModif and LastChangement differ only in the critmod column: t_lastmaj here,
        /// t_lastmodif below. PostgreSQL GREATEST ignores NULL arguments, so a missing si_modele or
        /// si_critmod row does not blank the date. The result is NULL only when all four columns
        /// are NULL.
        /// </summary>
        public const string LastModif = "GREATEST({critmod}.t_lastmaj, {modele}.t_lastmodif, {si_modele}.t_lastmodif, {si_critmod}.t_lastmodif)";
        public const string LastChangement = "GREATEST({critmod}.t_lastmodif, {modele}.t_lastmodif, {si_modele}.t_lastmodif, {si_critmod}.t_lastmodif)";

        /// <summary>
        /// Numéro d'identification de la variante (numéro interne - unique)
        /// </summary>
        [AutoSql.AutoSqlAttribute("{critmod}.no_critmod", "Numéro d'identification du produit (numéro interne de la déclinaison du modèle - unique)", PK = true)]
        public long No;

        /// <summary>
        /// No du modèle de produits dont est déclinée cette variante
        /// </summary>
        [AutoSql.AutoSqlAttribute("{modele}.no_modele", "Numéro d'identification du modèle de produits, utile pour regrouper ou retrouver toutes les déclinaisons (coloris, matière, ...) d'un même modèle")]
        public long NoModele;

        /// <summary>
        /// Code du modèle
        /// </summary>
        [AutoSql.AutoSqlAttribute("{modele}.code_modele", "Code du produit")]
        public string Code;

        /// <summary>
        /// Nom de la grille de taille
        /// </summary>
        [AutoSql.AutoSqlAttribute("{grille_taille}.libelle", "Nom de la grille de taille du produit")]
        public string GrilleTaille;

        /// <summary>
        /// Code de référence du produit si fonctionnalité activée
        /// </summary>
        [AutoSql.AutoSqlAttribute("(coderefint({modele}.coderef, {critmod}.coderef)::BIGINT)", "Code numérique alternatif de référence pour la déclinaison, si fonctionnalité activée dans Polaris")]
        public long CodeRef;

        /// <summary>
        /// Code de référence du produit si fonctionnalité activée
        /// </summary>
        [AutoSql.AutoSqlAttribute("coderef({modele}.coderef, {critmod}.coderef)", "Code de référence pour la déclinaison (au format humain), si fonctionnalité activée dans Polaris")]
        public string CodeRefLib;


        /// <summary>
        /// Retourne le Nom du produit
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE(NULLIF({si_modele}.libelle, ''), {modele}.libelle)", "Nom du produit")]
        public string Libelle;

        /// <summary>
        /// Nom de la déclinaison
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE(NULLIF({si_critmod}.libelle, ''), {critmod}.libelle)", "Nom de la déclinaison")]
        public string Declinaison;


        /// <summary>
        /// Zonage du modèle
        /// </summary>
        [AutoSql.AutoSqlAttribute("{modele}.zonage", "Code zone du modèle")]
        public string ZonageModele;

        /// <summary>
        /// Zonage de la déclinaison
        /// </summary>
        [AutoSql.AutoSqlAttribute("{critmod}.zonage", "Code zone de la déclinaison")]
        public string ZonageDeclinaison;



        /// <summary>
        /// Niveau 1
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "1", Description = "Attribut de type 1")]
        public MetierNiveau.WebConnectProductNiveau Niveau1;

        /// <summary>
        /// Niveau 2
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "2", Description = "Attribut de type 2")]
        public MetierNiveau.WebConnectProductNiveau Niveau2;

        /// <summary>
        /// Niveau 3
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "3", Description = "Attribut de type 3")]
        public MetierNiveau.WebConnectProductNiveau Niveau3;

        /// <summary>
        /// Niveau 4
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "4", Description = "Attribut de type 4")]
        public MetierNiveau.WebConnectProductNiveau Niveau4;


        /// <summary>
        /// Famille, Catégorie (type 1)
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "1", Description = "Catégorie de type 1")]
        public MetierCategorie.WebConnectProductCategorie Categorie1;

        /// <summary>
        /// Sous-Famille, Catégorie (type 2)
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "2", Description = "Catégorie de type 2")]
        public MetierCategorie.WebConnectProductCategorie Categorie2;

        /// <summary>
        /// Sous-Sous-Famille, Catégorie (type 3)
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "3", Description = "Catégorie de type 3")]
        public MetierCategorie.WebConnectProductCategorie Categorie3;

        /// <summary>
        /// Sous-Sous-Sous-Famille, Catégorie (type 4)
        /// </summary>
        [AutoSql.AutoSqlAttribute(Arg1 = "4", Description = "Catégorie de type 4")]
        public MetierCategorie.WebConnectProductCategorie Categorie4;


        /// <summary>
        /// Classification
        /// </summary>
        [AutoSql.AutoSqlAttribute(null, "Information de la classification du produit")]
        public MetierClassification.WebConnectClassification Classification;


        /// <summary>
        /// Marque
        /// </summary>
        [AutoSql.AutoSqlAttribute(null, "Information de la marque du produit")]
        public MetierMarque.WebConnectMarque Marque;

        /// <summary>
        /// Collection
        /// </summary>
        [AutoSql.AutoSqlAttribute(null, "Information de la collection du produit")]
        public MetierCollection.WebConnectProductCollection Collection;

        /// <summary>
        /// Saison
        /// </summary>
        [AutoSql.AutoSqlAttribute(null, "Information de la saison du produit")]
        public MetierSaison.WebConnectSaison Saison;


        /// <summary>
        /// Code douanier
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE(NULLIF(TRIM({modele}.codedouane), ''), NULLIF(TRIM({classification}.hscode), ''))", "Code Taric (HS Code / douane)")]
        public string CodeTaric;


        /// <summary>
        /// Code pays de fabrication
        /// </summary>
        [AutoSql.AutoSqlAttribute("{pays}.iso_3166a2", "Code ISO 3166A2 du pays de fabrication")]
        public string CodePaysFabricationISOa2;

        /// <summary>
        /// Code pays de fabrication
        /// </summary>
        [AutoSql.AutoSqlAttribute("{pays}.iso_3166a3", "Code ISO 3166A3 du pays de fabrication")]
        public string CodePaysFabrication;


        /// <summary>
        /// Encombrement
        /// </summary>
        [AutoSql.AutoSqlAttribute("{modele}.encombrement", "Indice d'encombrement du produit (consultez l'administrateur du backoffice pour connaître comment il est calculé)")]
        public int Encombrement;

        /// <summary>
        /// Poids en grammes
        /// </summary>
        [AutoSql.AutoSqlAttribute("{modele}.poids", "Poids du produit, en grammes")]
        public int Poids;

        /// <summary>
        /// Volume, Dimensions: longueur, largeur, hauteur
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE({modele}.volume, '{0,0,0}')", "Dimensions du produit en millimètres [Longueur, Largeur, Hauteur]")]
        public int[] Volume;


        /// <summary>
        /// No Article de référence
        /// </summary>
        [NonSerialized]
        [AutoSql.AutoSqlAttribute("COALESCE((SELECT no_article FROM article WHERE no_critmod = {critmod}.no_critmod AND pva = COALESCE((SELECT MIN(pva) FROM article WHERE pva > 0 AND quarantaine = 0 AND no_critmod = {critmod}.no_critmod AND no_magasin = @@NoMagasin), (SELECT MIN(pva) FROM article WHERE pva > 0 AND quarantaine = 0 AND no_critmod = {critmod}.no_critmod AND no_magasin IN(@@NoMagasinsCompat)), (SELECT MIN(pva) FROM article WHERE pva > 0 AND quarantaine = 0 AND no_critmod = {critmod}.no_critmod AND no_magasin IN(@@NoMagasins))) ORDER BY no_magasin = @@NoMagasin DESC LIMIT 1), 0)")]
        public long NoArticleRef;

        /// <summary>
        /// Prix de vente TTC du produit.
        /// Le prix est défini en considérant le magasin physique où sont conservés en priorité les stocks de l'article d'identifiant NoMagasin. A défaut, le meilleur prix trouvé dans les magasins physiques est retenu. Une éventuelle promotion en cours est appliquée.
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE((SELECT MIN(CASE WHEN (CURRENT_DATE >= sm.date6) THEN sp.pvs6 ELSE CASE WHEN (CURRENT_DATE >= sm.date5) THEN sp.pvs5 ELSE CASE WHEN (CURRENT_DATE >= sm.date4) THEN sp.pvs4 ELSE CASE WHEN (CURRENT_DATE >= sm.date3) THEN sp.pvs3 ELSE CASE WHEN (CURRENT_DATE >= sm.date2) THEN sp.pvs2 ELSE sp.pvs1 END END END END END) FROM soldeprix AS sp LEFT JOIN soldemagasin AS sm ON(sp.no_soldemagasin = sm.no_soldemagasin) LEFT JOIN soldeentete AS se ON(se.no_soldeentete = sm.no_soldeentete) LEFT JOIN article AS sa ON (sa.no_article = sp.no_article) WHERE sa.no_critmod = {critmod}.no_critmod AND sp.quarantaine = 0 AND sm.no_magasin = @@NoMagasin AND sm.quarantaine = 0 AND se.quarantaine = 0 AND se.magasin = TRUE AND CURRENT_DATE BETWEEN sm.date1 AND sm.date_fin), @@PrixNormalTTC)", "Prix le plus faible, promo comprise, dans le magasin physique de référence, ou à défaut prix le plus faible dans les autres magasins physiques\nCe prix n'est pas a utiliser pour la gestion des soldes sur internet")]
        public decimal PrixTTC;

        /// <summary>
        /// Prix de vente normal TTC du produit.
        /// Le prix est défini en considérant le magasin de référence où est répertorié l'article définssant le prix d'achat. Une éventuelle promotion en cours n'est pas appliquée.
        /// </summary>
        [AutoSql.AutoSqlAttribute("(SELECT pva FROM article WHERE no_article = @@NoArticleRef)", "Prix le plus faible, hors promo, dans le magasin de référence, ou à défaut dans les autres magasins")]
        public decimal PrixNormalTTC;

        /// <summary>
        /// Taux de TVA
        /// </summary>
        [AutoSql.AutoSqlAttribute("(SELECT MAX(tt.taux) FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe) WHERE t.no_groupe_taxe = {modele}.no_groupe_taxe AND t.no_pays = (SELECT no_pays FROM magasin WHERE no_magasin = @@NoMagasin) AND NOW() BETWEEN tt.date_debut AND tt.date_fin)", "Taux de TVA du produit dans le magasin de référence")]
        public decimal TauxTVA;


        /// <summary>
        /// Eco participation hors-taxes
        /// </summary>
        [AutoSql.AutoSqlAttribute("{modele}.ecotaxeht", "Montant de l'éco-participation, hors taxe")]
        public decimal EcoParticipationHT;


        /// <summary>
        /// Devise
        /// </summary>
        [AutoSql.AutoSqlAttribute("(SELECT code_int_a FROM article LEFT JOIN magasin USING (no_magasin) LEFT JOIN monnaies USING(no_monnaies) WHERE no_article = @@NoArticleRef)", "Code international de la devise des prix annoncés")]
        public string Devise;


        /// <summary>
        /// Indique si le produit est un lot
        /// </summary>
        [AutoSql.AutoSqlAttribute("({modele}.flag&1)>0", "Vrai si le modèle représente un lot de modèles")]
        public bool EstLot;


        /// <summary>
        /// Indique si le produit est un service
        /// </summary>
        [AutoSql.AutoSqlAttribute("({modele}.flag&2)>0", "Vrai si le modèle est un service et non un produit (pas de gestion de stock)")]
        public bool EstService;


        /// <summary>
        /// Informations SEO du modèle
        /// </summary>
        [AutoSql.AutoSqlAttribute("{si_modele}.summary", "Informations SEO liées au modèle")]
        public string SeoModele;


        /// <summary>
        /// Informations SEO de la déclinaison du modèle
        /// </summary>
        [AutoSql.AutoSqlAttribute("{si_critmod}.summary", "Informations SEO liées à cette déclinaison du modèle")]
        public string SeoDeclinaison;


        /// <summary>
        /// Description complète du produit
        /// </summary>
        [AutoSql.AutoSqlAttribute("CONCAT({si_modele}.description::VARCHAR, {si_critmod}.description::VARCHAR)", "Description du produit")]
        public string Description;


        /// <summary>
        /// Numéro de photos
        /// </summary>
        [Description("Identifiant des photos associées")]
        public long[] Photos;


        /// <summary>
        /// Indique si le produit est marqué comme étant publié sur le Web
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE({si_critmod}.published, 0) <> 0", "Vrai si le produit est marqué comme étant publié sur le site Internet")]
        public bool EnLigne;

        /// <summary>
        /// Nouveauté jusqu'au
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE(sc.new_until, c.premiere_date_liv)", "Date de première mise en ligne du produit")]
        public DateTime? MisEnLigne;

        /// <summary>
        /// Date dernière modification
        /// </summary>
        [AutoSql.AutoSqlAttribute(LastModif, "Date de dernière modification des propriétés du produit")]
        public DateTime DerniereModification;

        /// <summary>
        /// Date dernière modification sensible
        /// </summary>
        [AutoSql.AutoSqlAttribute(LastChangement, "Date de dernière modification des propriétés du produit, des stocks et des prix")]
        public DateTime DerniereChangement;


        /// <summary>
        /// Indique si le produit est archivé
        /// </summary>
        [AutoSql.AutoSqlAttribute("{modele}.quarantaine + {critmod}.quarantaine", "Vrai si le produit n'est plus utilisé et sera supprimé à terme")]
        public bool Quarantaine;


        /// <summary>
        /// Nom de la variante
        /// </summary>
        [Description("Nom de la variante du produit, non triable")]
        public string NomVariante
        {
            // Computed in memory from fields already loaded. It has no SQL expression, so it
            // cannot be sorted or filtered on. For example, CodeRef 0, Code "ab12" and Declinaison
            // "bleu" give "AB12 - " followed by the styled "bleu".
            get
            {
                // Nomvariante = code (+ déclinaison ou attributs)
                System.Text.StringBuilder nomcomplet = new System.Text.StringBuilder();
                // A positive CodeRef wins over Code. When CodeRef is 0 or less, a null Code throws
                // NullReferenceException.
                nomcomplet.Append(this.CodeRef > 0 ? this.CodeRef.ToString() : this.Code.ToUpper());
                // A non-blank Declinaison suppresses all level names. The levels are used only
                // when Declinaison is null or blank.
                if (this.Declinaison != null && this.Declinaison.Trim() != "")
                {
                    nomcomplet.Append(" - ");
                    nomcomplet.Append(TemplateObjet.API.FormatString.Style(this.Declinaison));
                }
                else
                {
                    // Levels are appended in order 1 to 4, skipping any null level or blank name.
                    // With only Niveau1 and Niveau3 named, the result is the code, then " - " and
                    // level 1, then " - " and level 3.
                    if (this.Niveau1 != null && this.Niveau1.Nom != null && this.Niveau1.Nom.Trim() != "")
                    {
                        nomcomplet.Append(" - ");
                        nomcomplet.Append(TemplateObjet.API.FormatString.Style(this.Niveau1.Nom));
                    }
                    if (this.Niveau2 != null && this.Niveau2.Nom != null && this.Niveau2.Nom.Trim() != "")
                    {
                        nomcomplet.Append(" - ");
                        nomcomplet.Append(TemplateObjet.API.FormatString.Style(this.Niveau2.Nom));
                    }
                    if (this.Niveau3 != null && this.Niveau3.Nom != null && this.Niveau3.Nom.Trim() != "")
                    {
                        nomcomplet.Append(" - ");
                        nomcomplet.Append(TemplateObjet.API.FormatString.Style(this.Niveau3.Nom));
                    }
                    if (this.Niveau4 != null && this.Niveau4.Nom != null && this.Niveau4.Nom.Trim() != "")
                    {
                        nomcomplet.Append(" - ");
                        nomcomplet.Append(TemplateObjet.API.FormatString.Style(this.Niveau4.Nom));
                    }
                }
                return nomcomplet.ToString();
            }
        }


        /// <summary>
        /// Indique si le produit est en solde
        /// </summary>
        [AutoSql.AutoSqlAttribute("COALESCE((SELECT NOT(MIN(se.promotion::INTEGER)::BOOLEAN) FROM soldeentete AS se WHERE se.quarantaine = 0 AND se.magasin = TRUE AND se.no_soldeentete IN (SELECT sm.no_soldeentete FROM soldeprix AS sp LEFT JOIN soldemagasin AS sm ON (sp.no_soldemagasin = sm.no_soldemagasin) LEFT JOIN article AS sa ON (sa.no_article = sp.no_article) WHERE sa.no_critmod = {critmod}.no_critmod AND sp.quarantaine = 0 AND sm.no_magasin = @@NoMagasin AND sm.quarantaine = 0 AND CURRENT_DATE BETWEEN sm.date1 AND sm.date_fin)), FALSE)", "En solde dans le magasin de référence")]
        public bool EnSolde = true;

        /// <summary>
        /// Thèmes du produit
        /// </summary>
        [Description("Thèmes")]
        public List<ProduitTheme> Themes = new List<ProduitTheme>();

        /// <summary>
        /// Propriétés personnalisées du produit
        /// </summary>
        [Description("Propriétés")]
        public List<ProduitPropriete> Proprietes = new List<ProduitPropriete>();
    }
}

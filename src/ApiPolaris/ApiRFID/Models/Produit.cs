/*
 * Describes one product variant of a model, with most fields mapped to SQL expressions over model,
 * variant and related tables, and a per-size list inherited from CritmodParTailles. Each
 * ProduitDetailTaille holds its codes and a list of per-store ProduitDetailMagasin entries.
 * Several expressions rely on the placeholders @@NoMagasin and @@NoMagasins. PrixNormalTTC and
 * Devise read the reference article through @@NoArticleRef, and PrixTTC falls back to
 * @@PrixNormalTTC. NomVariante is computed in C# from the loaded fields.
 */
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.BaseSetup;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using RepGestionSQL.AutoSql;
using APIPolaris.StockServices.Services.API;
using TemplateObjet.API;
using APIPolaris.CommonApi;
using piu_GestionStock.Metier.BaseSetup.MetierNiveau;
using piu_GestionStock.Metier.BaseSetup.MetierCategorie;
using piu_GestionStock.Metier.BaseSetup.MetierClassification;
using piu_GestionStock.Metier.BaseSetup.MetierMarque;
using piu_GestionStock.Metier.BaseSetup.MetierCollection;
using piu_GestionStock.Metier.BaseSetup.MetierSaison;
using RepGestionSQL;
using RepCommon;

namespace ApiPolaris.ApiRFID.Models
{
	//***********************Critère/Modèle*******************************
	[Description("Produit Polaris.\nUn produit est décliné en plusieurs tailles, chacune ayant une référence propre stable (code barres Polaris), que vous pouvez utiliser en SKU.")]
	public class Produit : CritmodParTailles, IAutoSql
	{
		/// <summary>
		/// Both constants take the later of a variant timestamp and the model's t_lastmodif. They
		/// differ only in the variant column, t_lastmaj here against t_lastmodif in LastChangement,
		/// and they feed the DerniereModification and DerniereChangement attributes below.
		/// </summary>
		public const string LastModif = "GREATEST({critmod}.t_lastmaj, {modele}.t_lastmodif)";
		public const string LastChangement = "GREATEST({critmod}.t_lastmodif, {modele}.t_lastmodif)";

		[AutoSqlAttribute("{critmod}.no_critmod", "Numéro d'identification du produit (numéro interne de la déclinaison du modèle - unique)", PK = true)]
		public long No;

		[AutoSqlAttribute("{modele}.no_modele", "Numéro d'identification du modèle de produits, utile pour regrouper ou retrouver toutes les déclinaisons (coloris, matière, ...) d'un même modèle")]
		public long NoModele;

		[AutoSqlAttribute("{modele}.code_modele", "Code du produit")]
		public string Code;

		[AutoSqlAttribute("{grille_taille}.libelle", "Nom de la grille de taille du produit")]
		public string GrilleTaille;

		/// <summary>
		/// Result of the coderefint function over the model and variant coderef columns, cast to
		/// BIGINT. NomVariante prints it instead of Code when it is positive.
		/// </summary>
		[AutoSqlAttribute("coderefint({modele}.coderef, {critmod}.coderef)::BIGINT", "Code numérique alternatif de référence pour la déclinaison, si fonctionnalité activée dans Polaris")]
		public long CodeRef;

		[AutoSqlAttribute("{modele}.libelle", "Nom du produit")]
		public string Libelle;
		[AutoSqlAttribute("{critmod}.libelle", "Nom de la déclinaison")]
		public string Declinaison;

		[AutoSqlAttribute("{modele}.zonage", "Code zone du modèle")]
		public string ZonageModele;

		[AutoSqlAttribute("{critmod}.zonage", "Code zone de la déclinaison")]
		public string ZonageDeclinaison;

		/// <summary>
		/// Built in C# on each read rather than mapped by an attribute: a leading reference, then
		/// either the variant name or the non-blank attribute names, each joined with " - ".
		/// Example: CodeRef 0, Code "ab12", blank Declinaison, Niveau1 "Rouge" and Niveau3 "Coton"
		/// give "AB12 - " + Style("Rouge") + " - " + Style("Coton").
		/// </summary>
		[Description("Nom de la variante du produit, non triable")]
		public string NomVariante {
			get {
				StringBuilder sb = new StringBuilder();
				// A positive CodeRef is used as it is; otherwise Code is upper-cased, so Code must
				// be non-null whenever CodeRef is 0 or negative.
				sb.Append(CodeRef > 0 ? CodeRef.ToString() : Code.ToUpper());

				// A non-blank variant name wins, and the four attribute names are then not used at
				// all; a whitespace-only name counts as blank.
				if ((Declinaison != null) && (Declinaison.Trim() != "")) {
					sb.Append(" - ");
					sb.Append(FormatString.Style(Declinaison));
				} else {
					// Each of Niveau1 to Niveau4 is added in order only when the object, its Nom
					// and the trimmed Nom are all non-empty, so a missing level leaves no empty
					// separator.
					if ((Niveau1 != null) && (Niveau1.Nom != null) && (Niveau1.Nom.Trim() != "")) {
						sb.Append(" - ");
						sb.Append(FormatString.Style(Niveau1.Nom));
					}

					if ((Niveau2 != null) && (Niveau2.Nom != null) && (Niveau2.Nom.Trim() != "")) {
						sb.Append(" - ");
						sb.Append(FormatString.Style(Niveau2.Nom));
					}

					if ((Niveau3 != null) && (Niveau3.Nom != null) && (Niveau3.Nom.Trim() != "")) {
						sb.Append(" - ");
						sb.Append(FormatString.Style(Niveau3.Nom));
					}

					if ((Niveau4 != null) && (Niveau4.Nom != null) && (Niveau4.Nom.Trim() != "")) {
						sb.Append(" - ");
						sb.Append(FormatString.Style(Niveau4.Nom));
					}
				}

				return sb.ToString();
			}
		}
		
		/// <summary>
		/// Niveau1 to Niveau4 and Categorie1 to Categorie4 have no SQL expression; they differ only
		/// in Arg1, which carries the type number 1 to 4.
		/// </summary>
		[AutoSqlAttribute(null, null, Description = "Attribut de type 1", Arg1 = "1")]
		public ApiRFIDProductNiveau Niveau1;

		[AutoSqlAttribute(null, null, Description = "Attribut de type 2", Arg1 = "2")]
		public ApiRFIDProductNiveau Niveau2;

		[AutoSqlAttribute(null, null, Description = "Attribut de type 3", Arg1 = "3")]
		public ApiRFIDProductNiveau Niveau3;

		[AutoSqlAttribute(null, null, Description = "Attribut de type 4", Arg1 = "4")]
		public ApiRFIDProductNiveau Niveau4;

		[AutoSqlAttribute(null, null, Description = "Catégorie de type 1", Arg1 = "1")]
		public ApiRFIDProductCategorie Categorie1;

		[AutoSqlAttribute(null, null, Description = "Catégorie de type 2", Arg1 = "2")]
		public ApiRFIDProductCategorie Categorie2;

		[AutoSqlAttribute(null, null, Description = "Catégorie de type 3", Arg1 = "3")]
		public ApiRFIDProductCategorie Categorie3;

		[AutoSqlAttribute(null, null, Description = "Catégorie de type 4", Arg1 = "4")]
		public ApiRFIDProductCategorie Categorie4;

		/// <summary>
		/// Classification, Marque, Collection and Saison also have no SQL expression and, unlike
		/// the numbered attributes, no Arg1.
		/// </summary>
		[AutoSqlAttribute(null, "Information de la classification du produit")]
		public ApiRFIDClassification Classification;

		[AutoSqlAttribute(null, "Information de la marque du produit")]
		public ApiRFIDMarque Marque;

		[AutoSqlAttribute(null, "Information de la collection du produit")]
		public ApiRFIDProductCollection Collection;

		[AutoSqlAttribute(null, "Information de la saison du produit")]
		public ApiRFIDSaison Saison;

		/// <summary>
		/// The model's customs code wins when it is non-blank after trimming. A blank or NULL code
		/// falls back to the classification's hscode, and the result is NULL if both are blank.
		/// </summary>
		[AutoSqlAttribute("COALESCE(NULLIF(TRIM({modele}.codedouane), ''), NULLIF(TRIM({classification}.hscode), ''))", "Code Taric (HS Code / douane)")]
		public string CodeTaric;
        
        [AutoSqlAttribute("{pays}.iso_3166a3", "Code ISO 3166A3 du pays de fabrication")]
        public string CodePaysFabrication;

        [AutoSqlAttribute("{modele}.encombrement", "Indice d'encombrement du produit (consultez l'administrateur du backoffice pour connaître comment il est calculé)")]
		public int Encombrement;
		
		[AutoSqlAttribute("{modele}.poids", "Poids du produit, en grammes")]
		public int Poids;
		
		/// <summary>
		/// A NULL volume becomes the three-zero array, so in that case the value still has three
		/// entries instead of being null.
		/// </summary>
		[AutoSqlAttribute("COALESCE({modele}.volume, '{0,0,0}')", "Dimensions du produit en millimètres [Longueur, Largeur, Hauteur]")]
		public int[] Volume;

		[AutoSqlAttribute("COALESCE((SELECT no_article FROM article WHERE no_critmod = {critmod}.no_critmod AND pva = COALESCE((SELECT MIN(pva) FROM article WHERE pva > 0 AND quarantaine = 0 AND no_critmod = {critmod}.no_critmod AND no_magasin IN(@@NoMagasins)) ) ORDER BY no_magasin = @@NoMagasin DESC LIMIT 1), 0)", null)]
		[NonSerialized]
		public long NoArticleRef;

		[AutoSqlAttribute("COALESCE((SELECT MIN(CASE WHEN (CURRENT_DATE >= sm.date6) THEN sp.pvs6 ELSE CASE WHEN (CURRENT_DATE >= sm.date5) THEN sp.pvs5 ELSE CASE WHEN (CURRENT_DATE >= sm.date4) THEN sp.pvs4 ELSE CASE WHEN (CURRENT_DATE >= sm.date3) THEN sp.pvs3 ELSE CASE WHEN (CURRENT_DATE >= sm.date2) THEN sp.pvs2 ELSE sp.pvs1 " +
			" END END END END END) FROM soldeprix AS sp LEFT JOIN soldemagasin AS sm ON(sp.no_soldemagasin = sm.no_soldemagasin) LEFT JOIN soldeentete AS se ON(se.no_soldeentete = sm.no_soldeentete) LEFT JOIN article AS sa ON (sa.no_article = sp.no_article) " +
			"WHERE sa.no_critmod = {critmod}.no_critmod AND sp.quarantaine = 0 AND sm.no_magasin = @@NoMagasin AND sm.quarantaine = 0 AND se.quarantaine = 0 AND se.magasin = TRUE" +
			" AND CURRENT_DATE BETWEEN sm.date1 AND sm.date_fin), @@PrixNormalTTC)",
			"Prix le plus faible, promo comprise, dans le magasin physique de référence, ou à défaut prix le plus faible dans les autres magasins physiques\nCe prix n'est pas a utiliser pour la gestion des soldes sur internet")]
		public decimal PrixTTC;

		/// <summary>
		/// Reads the pva of the reference article chosen by NoArticleRef; when that number is 0 and
		/// no article carries it, the subquery yields NULL.
		/// </summary>
		[AutoSqlAttribute("(SELECT pva FROM article WHERE no_article = @@NoArticleRef)", "Prix le plus faible, hors promo, dans le magasin de référence, ou à défaut dans les autres magasins")]
		public decimal PrixNormalTTC;

		[AutoSqlAttribute("{modele}.ecotaxeht", "Montant de l'éco-participation, hors taxe")]
		public decimal EcoParticipationHT;

		/// <summary>
		/// Follows the reference article to its store, and that store to its currency, to get
		/// code_int_a.
		/// </summary>
		[AutoSqlAttribute("(SELECT code_int_a FROM article LEFT JOIN magasin USING (no_magasin) LEFT JOIN monnaies USING(no_monnaies) WHERE no_article = @@NoArticleRef)", "Code international de la devise des prix annoncés")]
		public string Devise;

		/// <summary>
		/// EstLot and EstService test bits 1 and 2 of modele.flag: flag 3 makes both true, and flag
		/// 2 makes only EstService true.
		/// </summary>
		[AutoSqlAttribute("({modele}.flag&1)>0", "Vrai si le modèle représente un lot de modèles")]
		public bool EstLot;

		[AutoSqlAttribute("({modele}.flag&2)>0", "Vrai si le modèle est un service et non un produit (pas de gestion de stock)")]
		public bool EstService;
        
        [Description("Identifiant des photos associées")]
        public long[] Photos;

		[AutoSqlAttribute(LastModif, "Date de dernière modification des propriétés du produit")]
		public DateTime DerniereModification;

		[AutoSqlAttribute(LastChangement, "Date de dernière modification des propriétés du produit, des stocks et des prix")]
		public DateTime DerniereChangement;

		[AutoSqlAttribute("{modele}.quarantaine + {critmod}.quarantaine", "Vrai si le produit n'est plus utilisé et sera supprimé à terme")]
		public bool Quarantaine;

		[AutoSqlAttribute("COALESCE(" +
			"(" +
				"SELECT NOT(MIN(se.promotion::INTEGER)::BOOLEAN)\r\n" +
				"FROM soldeentete AS se \r\n" +
				"WHERE \r\n" +
					"se.quarantaine = 0 AND se.magasin = TRUE AND \r\n" +
					"se.no_soldeentete IN (\r\n" +
						"SELECT sm.no_soldeentete \r\n" +
						"FROM soldeprix AS sp \r\n" +
							"LEFT JOIN soldemagasin AS sm ON (sp.no_soldemagasin = sm.no_soldemagasin) \r\n" +
							"LEFT JOIN article AS sa ON (sa.no_article = sp.no_article) \r\n" +
						"WHERE sa.no_critmod = {critmod}.no_critmod AND sp.quarantaine = 0 AND sm.no_magasin = @@NoMagasin AND sm.quarantaine = 0 AND CURRENT_DATE BETWEEN sm.date1 AND sm.date_fin" +
					")" +
			"), FALSE)", "En solde dans le magasin de référence")]
		public bool EnSolde = true;
		
		/// <summary>
		/// Themes and Proprietes have only a Description, so no column fills them; they start as
		/// empty lists, not null.
		/// </summary>
		[Description("Thèmes")]
		public List<ProduitTheme> Themes = new List<ProduitTheme>();

		[Description("Propriétée")]
		public List<ProduitPropriete> Proprietes = new List<ProduitPropriete>();
    }

	//***********************Critère/Modèle*******************************
	[Description("Taille pour un produit, avec information de stock")]
	public class ProduitDetailTaille
	{
		[Description("Taille")]
		public string Taille;

		[Description("Taille du fournisseur, si disponible")]
		public string TailleFour;

		[Description("Zonage à la taille si disponible")]
		public string Zonage;

		/// <summary>
		/// Refs, Eans, GTIN_P and GTIN_F are arrays, so one size can list several codes of each
		/// kind.
		/// </summary>
		[Description("Codes barres Polaris")]
		public string[] Refs;

		[Description("Codes barres Fournisseur (si existant)")]
		public string[] Eans;

		[Description("Codes GTIN Polaris (si existant)")]
		public string[] GTIN_P;

		[Description("Codes GTIN Fournisseur (si existant)")]
		public string[] GTIN_F;

		[Description("Code de lien avec Octo+, retourne le code de référence d'un ancien système ou le code de référence de Polaris (code_ref modèle, code_ref critère et code_ref taille)")]
		public string CodeLienOctop;

		[Description("Code de lien de Polaris (code_ref modèle, code_ref critère et code_ref taille) ")]
		public string CodeLien;

		/// <summary>
		/// Starts empty, so a size with no store data has an empty list rather than null.
		/// </summary>
		[Description("Details par magasin")]
		public List<ProduitDetailMagasin> Magasins = new List<ProduitDetailMagasin>();
	}

	//***********************Critère/Modèle*******************************
	[Description("Stock pour un produit et un magasin")]
	public class ProduitDetailMagasin
	{
		[Description("Magasin pour lequel ces informations sont valables")]
		public int CodeMagasin;

		[Description("Stock disponible (stock actuel - réservations/cde clients)")]
		public int Dispo;

		[Description("Stock à recevoir d'autre magasin")]
		public int ARecevoir;

		[Description("En solde ?")]
		public bool EnSolde;

		[Description("Prix actuel, meilleure promotion appliquée")]
		public decimal PrixTTC;

		[Description("Prix actuel hors promo")]
		public decimal PrixNormalTTC;

		[Description("Code international de la devise des prix exposés")]
		public string Devise;

		[Description("Prix d'achat de référence")]
		public decimal PCF;

		[Description("Dernier prix d'achat")]
		public decimal DerPA;

		[Description("PAMP")]
		public decimal PAMP;

		[Description("Dates prévisionnelles des réceptions")]
		public DateTime[] DatesLivrPrev;

		[Description("Commande en cours")]
		public int Cde;
	}

	[Description("Thème pour un produit")]
	public class ProduitTheme
	{
		/// <summary>
		/// No identifies the theme and NoGroupe its group, so several themes can share one
		/// NoGroupe.
		/// </summary>
		[Description("Identifiant du thème")]
		public long No;

		[Description("Identifiant du groupe de thèmes")]
		public long NoGroupe;

		[Description("Nom du thème")]
		public string Nom;
	}

	[Description("Proprieté pour un produit")]
	public class ProduitPropriete
	{
		[Description("Type de la proprieté : m + xx ou c + xx\nExemple : m8 ou c12")]
		public string Type;

		[Description("Proprieté")]
		public string Data;

		[Description("Nom de la proprieté")]
		public string Nom;
	}
}

using Newtonsoft.Json;
using piu_GestionStock.Metier.BaseSetup.MetierMagasin;
using RepCommon;
using RepGestionBase;
using RepGestionSQL.AutoSql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using WebServiceCore.RestApi;
using System.Data.SqlTypes;
using RepMetier.Metier.Catalog.PlanPromo;
using Critmod = RepMetier.Metier.Catalog.Redesign.Critmod;
using static RepMetier.Metier.Catalog.Redesign.Searching;
using WebServiceCore.SQL;
using RepMetier.Redesign;

namespace ApiPolaris.WebConnect.Models
{
	/// <summary>
	/// Demande d'annulation de débit
	/// </summary>
	[Description("Demande d'annulation de débit")]
	public class DemandeAnnulationDebit
	{
		#region Propriétés

		/// <summary>
		/// Référence extérieure de la vente à annuler
		/// </summary>
		[Description("Référence extérieure de la vente à annuler")]
		public string RefExt { get; set; }

		/// <summary>
		/// Référence extérieure à attribuer à l'annulation
		/// </summary>
		[Description("Référence extérieure à attribuer à l'annulation")]
		public string RefExtAnnulation { get; set; }

		/// <summary>
		/// Note d'annulation
		/// </summary>
		[Description("Note d'annulation")]
		public string Note { get; set; }

		#endregion
	}

	/// <summary>
	/// Détail de plan de promotion
	/// </summary>
	[Description("Détail de plan de promotion")]
	public class DetailPromotion : IAutoSql
	{
		#region Propriétés

		/// <summary>
		/// Code
		/// </summary>
		[AutoSqlAttribute("CONCAT(promo.no_soldeprix, '-', promo.periode)", "Numéro d'identification du détail de promotion", PK = true)]
		public string Code;

		/// <summary>
		/// Référence de la promotion
		/// </summary>
		[AutoSqlAttribute("CONCAT(promo.no_soldemagasin, '-', promo.periode)", "Promotion liée")]
		public string CodePromotion;

		/// <summary>
		/// Date de début de la promotion.
		/// </summary>
		[AutoSqlAttribute("promo.datedebut", "Date de début de l'offre")]
		public DateTime Debut;

		/// <summary>
		/// Date de fin de la promotion.
		/// </summary>
		[AutoSqlAttribute("promo.datefin", "Date de fin de l'offre")]
		public DateTime Fin;

		/// <summary>
		/// Code barres Polaris
		/// </summary>
		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 0)", "Code barres Polaris du produit concerné (eq à RefEanPolaris)")]
		public long RefProduit;

		/// <summary>
		/// Code EAN
		/// </summary>
		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 1)", "Code EAN du produit concerné, si existant")]
		public string Ean;

		/// <summary>
		/// Code barres Polaris (GTIN Polaris)
		/// </summary>
		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 14)", "GTIN Polaris du produit concerné, si existant ")]
		public string GTIN_P;

		/// <summary>
		/// Code barres Polaris (GTIN Fournisseur)
		/// </summary>
		[AutoSqlAttribute("(SELECT MIN(TRIM(code)) FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND c.type = 16)", "GTIN du produit concerné, si existant")]
		public string GTIN_F;

		/// <summary>
		/// Pourcentage de réduction
		/// </summary>
		[AutoSqlAttribute("promo.pourcentage", "Pourcentage de réduction")]
		public decimal P;

		/// <summary>
		/// Prix de vente promotionnel
		/// </summary>
		[AutoSqlAttribute("promo.pvs", "Prix de vente promotionnel, TTC")]
		public decimal PVS;

		/// <summary>
		/// Date de dernière modification
		/// </summary>
		[AutoSqlAttribute("promo.t_lastmodif", "Date de dernière modification du détail de promotion")]
		public DateTime DerniereModification;

		#endregion
	}

	/// <summary>
	/// Produits groupés par référence (un groupe = plusieurs coloris, matière, d'une même référence)
	/// </summary>
	[Description("Produits groupés par référence (un groupe = plusieurs coloris, matière, d'une même référence)")]
	public class ProduitGroupe : IAutoSql
	{
		#region Constructor

		/// <summary>
		/// Constructeur
		/// </summary>
		public ProduitGroupe()
		{

		}

		#endregion


		#region Propriétés

		/// <summary>
		/// Numéro du modèle
		/// </summary>
		[AutoSqlAttribute("{modele}.no_modele", "Numéro d'identification du modèle de produits, utile pour regrouper ou retrouver toutes les déclinaisons (coloris, matière, ...) d'un même modèle")]
		public long No;

		/// <summary>
		/// Code du produit
		/// </summary>
		[AutoSqlAttribute("MAX({modele}.code_modele)", "Code du produit")]
		public string Code;

		/// <summary>
		/// Date de dermière modification du modèle, de la déclinaison, du magasin, ou du canal de vente.
		/// </summary>
		[AutoSqlAttribute("MAX(GREATEST({critmod}.t_lastmaj, {modele}.t_lastmodif, {si_modele}.t_lastmodif, {si_critmod}.t_lastmodif))", "Date de dernière modification des propriétés du produit")]
		public DateTime DerniereModification;

		/// <summary>
		/// Produits (coloris/matière) de ce groupe
		/// </summary>
		[Description("Liste des produits de ce groupe")]
		public List<Produit> Produits = new List<Produit>();

		#endregion
	}

	/// <summary>
	/// Référence d'un produit Polaris.
	/// </summary>
	[Description("Référence d'un produit Polaris.")]
	public class RefProduitInvalide : IAutoSql
	{
		#region Propriétés

		/// <summary>
		/// Code barres Polaris.
		/// </summary>
		[AutoSqlAttribute("TRIM({code}.code)", "SKU de la taille invalidée", PK = true)]
		public string Code;

		/// <summary>
		/// Date de dernière modification du produit invalidé, date de dernière modification de la déclinaison, du modèle, de la classification, du critère
		/// </summary>
		[AutoSqlAttribute("GREATEST({critmod}.t_lastmaj, {modele}.t_lastmodif, {si_critmod}.t_lastmodif, {classification}.t_lastmodif, {article}.t_lastmodif)", "Date de dernière modification des produits invalidés")]
		public DateTime DerniereModification;

		#endregion
	}

	/// <summary>
	/// Proprieté pour un produit
	/// </summary>
	[Description("Proprieté pour un produit")]
	public class ProduitPropriete
	{
		#region Propriétés

		/// <summary>
		/// Type de la propriété
		/// </summary>
		[Description("Type de la proprieté : m + xx ou c + xx\nExemple : m8 ou c12")]
		public string Type;

		/// <summary>
		/// Donnée associée à la propriété
		/// </summary>
		[Description("Proprieté")]
		public string Data;

		/// <summary>
		/// Nom de la propriété
		/// </summary>
		[Description("Nom de la proprieté")]
		public string Nom;

		#endregion
	}

	/// <summary>
	/// Promotion
	/// </summary>
	[Description("Promotion")]
	public class Promotion : IAutoSql
	{
		#region Propriétés

		/// <summary>
		/// Code unique d'identification de la promotion
		/// </summary>
		[AutoSqlAttribute("CONCAT(promo.no_soldemagasin, '-', promo.periode)", "Code unique d'identification de la promotion", PK = true)]
		public string Code;

		/// <summary>
		/// Nom de la promotion
		/// </summary>
		[AutoSqlAttribute("promo.libelle", "Nom de l'opération")]
		public string Nom;

		/// <summary>
		/// Code du magasin impacté par la promotion
		/// </summary>
		[AutoSqlAttribute("mag.code_magasin", "Code du magasin concerné par l'opération")]
		public int CodeMagasin;

		/// <summary>
		/// Date et heure de début de la promotion
		/// </summary>
		[AutoSqlAttribute("datedebut", "Date et heure de début de la promotion")]
		public DateTime DateDebut;

		/// <summary>
		/// Date et heure de fin de la promotion
		/// </summary>
		[AutoSqlAttribute("datefin", "Date et heure de fin de la promotion")]
		public DateTime DateFin;

		/// <summary>
		/// Vrai s'il s'agit d'une solde
		/// </summary>
		[AutoSqlAttribute("NOT promo.promotion", "Vrai s'il s'agit d'une solde, faux s'il s'agit d'une promotion")]
		public bool Solde;

		/// <summary>
		/// Vrai s'il s'agit d'une promotion sur internet
		/// </summary>
		[AutoSqlAttribute("promo.internet", "Vrai s'il s'agit d'une opération concernant les sites Internet")]
		public bool SurInternet;

		/// <summary>
		/// Vrai s'il s'agit d'une promotion en magasin
		/// </summary>
		[AutoSqlAttribute("promo.magasin", "Vrai s'il s'agit d'une opération concernant les boutiques physiques")]
		public bool EnMagasin;

		/// <summary>
		/// Code d'activation de la promotion
		/// </summary>
		[AutoSqlAttribute("promo.codepromo", "Si la promotion est assujettie à la saisie d'un code")]
		public string CodeActivation;

		/// <summary>
		/// Date de dernière modification
		/// </summary>
		[AutoSqlAttribute("promo.t_lastmodif", "Date de dernière modification de la promotion")]
		public DateTime DerniereModification;

		#endregion
	}

	/// <summary>
	/// Relevé de commandes
	/// </summary>
	[Description("Relevé de commandes")]
	public class ReleveCde : IAutoSql
	{
		#region Propriétés

		/// <summary>
		/// Numéro du produit
		/// </summary>
		[AutoSqlAttribute("{article}.no_critmod", "Numéro d'identification du produit (numéro interne de la déclinaison du modèle - unique)", PK = true)]
		public long No;

		/// <summary>
		/// Date de dernière modification de la fiche
		/// </summary>
		[AutoSqlAttribute("MAX((SELECT MAX(d.t_lastmodif) FROM detcde as d WHERE d.no_article = {article}.no_article))", "Date de dernière modification de stock du produit", Aggregate = true)]
		public DateTime DerniereModification;

		/// <summary>
		/// Taille du produit
		/// </summary>
		[Description("Tailles")]
		public List<CdeDetailTaille> Tailles = new List<CdeDetailTaille>();

		#endregion
	}

	/// <summary>
	/// Taille pour un produit, avec information de commande
	/// </summary>
	[Description("Taille pour un produit, avec information de commande")]
	public class CdeDetailTaille
	{
		#region Propriétés

		/// <summary>
		/// Taille
		/// </summary>
		[Description("Taille")]
		public string Taille;

		/// <summary>
		/// Codes barres
		/// </summary>
		[Description("Codes barres Polaris")]
		public string[] Refs;

		/// <summary>
		/// Codes barres Fournisseur (si existant)
		/// </summary>
		[Description("Codes barres Fournisseur (si existant)")]
		public string[] Eans;

		/// <summary>
		/// Codes barres Polaris (GTIN, si existant)
		/// </summary>
		[Description("GTIN Polaris (si existant)")]
		public string[] GTIN_P;

		/// <summary>
		/// Codes barres fournisseur (GTIN, si existant)
		/// </summary>
		[Description("GTIN Fournisseur (si existant)")]
		public string[] GTIN_F;

		/// <summary>
		/// Détails par magasins
		/// </summary>
		[Description("Details par magasin et par magasin")]
		public List<CdeDateMagasin> MagasinsDate = new List<CdeDateMagasin>();

		#endregion
	}

	/// <summary>
	/// Stock pour un produit et un magasin
	/// </summary>
	[Description("Stock pour un produit et un magasin")]
	public class CdeDateMagasin
	{
		#region Propriétés

		/// <summary>
		/// Code du magasin
		/// </summary>
		[Description("Magasin pour lequel ces informations sont valables")]
		public int CodeMagasin;

		/// <summary>
		/// Date prévisionnelle de commande
		/// </summary>
		[Description("Dates prévisionnelles des réceptions")]
		public DateTime DatesLivrPrev;

		/// <summary>
		/// Commande en cours
		/// </summary>
		[Description("Commande en cours")]
		public int Cde;

		/// <summary>
		/// Numéro de la commande à taille
		/// </summary>
		[Description("Réference commande à taille")]
		public long No;

		#endregion
	}

	/// <summary>
	/// Relevé de stock
	/// </summary>
	[Description("Relevé de stock")]
	public class ReleveStock : CritmodParTailles, IAutoSql
	{
		#region Propriétés

		/// <summary>
		/// Numéro du produit
		/// </summary>
		[AutoSqlAttribute("{article}.no_critmod", "Numéro d'identification du produit (numéro interne de la déclinaison du modèle - unique)", PK = true)]
		public long No;

		/// <summary>
		/// Date de dernière modification de la fiche
		/// </summary>
		[AutoSqlAttribute("MAX(GREATEST({article}.t_lastmodif, {soldeprix}.t_lastmodif, {soldemagasin}.t_lastmodif))", "Date de dernière modification de stock du produit", Aggregate = true)]
		public DateTime DerniereModification;

		#endregion
	}



	/// <summary>
	/// Thème pour un produit
	/// </summary>
	[Description("Thème pour un produit")]
	public class ProduitTheme
	{
		#region Propriétés

		/// <summary>
		/// Numéro du thème
		/// </summary>
		[Description("Identifiant du thème")]
		public long No;

		/// <summary>
		/// Numéro du groupement de thèmes
		/// </summary>
		[Description("Identifiant du groupe de thèmes")]
		public long NoGroupe;

		/// <summary>
		/// Nom du thème
		/// </summary>
		[Description("Nom du thème")]
		public string Nom;

		#endregion
	}

	/// <summary>
	/// Nom du catalogue
	/// </summary>
	[Description("Nom du catalogue")]
	public class InfoUtilisation
	{
		#region Propriétés

		/// <summary>
		/// Utilisé ?
		/// </summary>
		[Description("Vrai si cette option de classification est utilisée")]
		public bool Utilisation;

		/// <summary>
		/// Nom de l'élément
		/// </summary>
		[Description("Nom du niveau ou de la catégorie")]
		public string Nom;
		#endregion
	}

	/// <summary>
	/// Propriété modèle
	/// </summary>
	[Description("Propriété de modèle/déclinaison")]
	public class InfoUtilisationPropriete
	{
		#region Propriétés

		/// <summary>
		/// Code de la propriété
		/// </summary>
		[Description("Code de la propriété")]
		public string Code;

		/// <summary>
		/// Type de la propriété
		/// </summary>
		[Description("Type de la propriété")]
		public string Type;

		/// <summary>
		/// Nom de la propriété
		/// </summary>
		[Description("Nom de la propriété")]
		public string Nom;
		#endregion
	}

	/// <summary>
	/// Information sur l'api
	/// </summary>
	[Description("Information sur l'api WebConnect")]
	public class InfoConnect
	{
		#region Propriétés

		/// <summary>
		/// Magasin
		/// </summary>
		[Description("Magasin de référence")]
		public piu_GestionStock.Metier.BaseSetup.MetierMagasin.WebConnectMagasin Magasin;

		/// <summary>
		/// Catégorie 1
		/// </summary>
		[Description("Information sur les catégories de type 1")]
		public InfoUtilisation Categorie1 = new InfoUtilisation();

		/// <summary>
		/// Catégorie 2
		/// </summary>
		[Description("Information sur les catégories de type 2")]
		public InfoUtilisation Categorie2 = new InfoUtilisation();

		/// <summary>
		/// Catégorie 3
		/// </summary>
		[Description("Information sur les catégories de type 3")]
		public InfoUtilisation Categorie3 = new InfoUtilisation();

		/// <summary>
		/// Catégorie 4
		/// </summary>
		[Description("Information sur les catégories de type 4")]
		public InfoUtilisation Categorie4 = new InfoUtilisation();

		/// <summary>
		/// Niveau 1
		/// </summary>
		[Description("Information sur les attributs de type 1")]
		public InfoUtilisation Niveau1 = new InfoUtilisation();

		/// <summary>
		/// Niveau 2
		/// </summary>
		[Description("Information sur les attributs de type 2")]
		public InfoUtilisation Niveau2 = new InfoUtilisation();

		/// <summary>
		/// Niveau 3
		/// </summary>
		[Description("Information sur les attributs de type 3")]
		public InfoUtilisation Niveau3 = new InfoUtilisation();

		/// <summary>
		/// Niveau 4
		/// </summary>
		[Description("Information sur les attributs de type 4")]
		public InfoUtilisation Niveau4 = new InfoUtilisation();

		/// <summary>
		/// Proprietes
		/// </summary>
		[Description("Propriétés des modèles et des déclinaisons")]
		public List<InfoUtilisationPropriete> Proprietes = new List<InfoUtilisationPropriete>();

		#endregion
	}

	/// <summary>
	/// Stock pour un produit et un magasin
	/// </summary>
	[Description("Stock pour un produit et un magasin")]
	public class ProduitDetailMagasin
	{
		#region Propriétés

		/// <summary>
		/// Code du magasin
		/// </summary>
		[Description("Magasin pour lequel ces informations sont valables")]
		public int CodeMagasin;

		/// <summary>
		/// Stock disponible
		/// </summary>
		[Description("Stock disponible (stock actuel - réservations/cde clients)")]
		public int Dispo;

		/// <summary>
		/// Stock à recevoir d'autre magasin
		/// </summary>
		[Description("Stock à recevoir d'autre magasin")]
		public int ARecevoir;

		/// <summary>
		/// Indique s'il est en solde
		/// </summary>
		[Description("En solde ?")]
		public bool EnSolde;

		/// <summary>
		/// Prix de vente actuel
		/// </summary>
		[Description("Prix actuel, meilleure promotion appliquée")]
		public decimal PrixTTC;

		/// <summary>
		/// Prix de vente hors promotion
		/// </summary>
		[Description("Prix actuel hors promo")]
		public decimal PrixNormalTTC;

		/// <summary>
		/// Code de la devise
		/// </summary>
		[Description("Code international de la devise des prix exposés")]
		public string Devise;

		/// <summary>
		/// Prix d'achat de référence
		/// </summary>
		[Description("Prix d'achat de référence")]
		public decimal PCF;

		/// <summary>
		/// Prix d'achat actuel
		/// </summary>
		[Description("Dernier prix d'achat")]
		public decimal DerPA;

		/// <summary>
		/// PAMP
		/// </summary>
		[Description("PAMP")]
		public decimal PAMP;

		/// <summary>
		/// Date prévisionnelle de commande
		/// </summary>
		[Description("Dates prévisionnelles des réceptions")]
		public DateTime[] DatesLivrPrev;

		/// <summary>
		/// Commande en cours
		/// </summary>
		[Description("Commande en cours")]
		public int Cde;

		#endregion
	}

	/// <summary>
	/// Taille pour un produit, avec information de stock (taille, zonage, stocks, refs, eans)
	/// </summary>
	[Description("Taille pour un produit, avec information de stock")]
	public class ProduitDetailTaille
	{
		#region Propriétés

		/// <summary>
		/// Taille
		/// </summary>
		[Description("Taille")]
		public string Taille;

		/// <summary>
		/// Taille fournisseur
		/// </summary>
		[Description("Taille du fournisseur, si disponible")]
		public string TailleFour;

		/// <summary>
		/// Zonage
		/// </summary>
		[Description("Zonage à la taille si disponible")]
		public string Zonage;

		/// <summary>
		/// Codes barres
		/// </summary>
		[Description("Codes barres Polaris")]
		public string[] Refs;

		/// <summary>
		/// Codes barres Fournisseur (si existant)
		/// </summary>
		[Description("Codes barres Fournisseur (si existant)")]
		public string[] Eans;

		/// <summary>
		/// Codes barres Polaris (GTIN, si existant)
		/// </summary>
		[Description("GTIN Polaris (si existant)")]
		public string[] GTIN_P;

		/// <summary>
		/// Codes barres fournisseur (GTIN, si existant)
		/// </summary>
		[Description("GTIN Fournisseur (si existant)")]
		public string[] GTIN_F;

		/// <summary>
		/// Détails par magasin
		/// </summary>
		[Description("Details par magasin")]
		public List<ProduitDetailMagasin> Magasins = new List<ProduitDetailMagasin>();

		#endregion
	}
}

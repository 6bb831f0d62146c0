/*
 * Models sale-plan data for one article. SoldeInfo joins model, variant, price-line, store-plan,
 * store and header columns, and carries a Demarques list of DemarqueInfo entries that has no SQL
 * mapping. SoldeInfoEntete maps the header alone.
 */
using piu_GestionStock.Metier;
using RepCommon;
using RepGestionSQL.AutoSql;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.ApiRFID.Models
{
	[Description("Information sur la solde")]
	public class SoldeInfo : IAutoSql
	{
		[AutoSqlAttribute("{modele}.code_modele", "Code du produit")]
		public string Code;

		/// <summary>
		/// Same coderefint expression as Produit.CodeRef, cast to BIGINT.
		/// </summary>
		[AutoSqlAttribute("coderefint({modele}.coderef, {critmod}.coderef)::BIGINT", "Code numérique alternatif de référence pour la déclinaison, si fonctionnalité activée dans Polaris")]
		public long CodeRef;

		/// <summary>
		/// Takes the later of the price line's and the store plan's timestamps, so a change to
		/// either one moves the date.
		/// </summary>
		[AutoSqlAttribute("greatest({soldeprix}.t_lastmodif, {soldemagasin}.t_lastmodif)", "Date de la dernière modification de la solde")]
		public DateTime DerniereModification;

		/// <summary>
		/// Id, NoMagasin, CodeMagasin and IdEntete are nullable, so each can hold NULL from its
		/// joined column.
		/// </summary>
		[AutoSqlAttribute("{soldeprix}.no_soldeprix", "GTIN Polrais du produit")]
		public long? Id { get; set; }

		[AutoSqlAttribute("{soldemagasin}.no_magasin", "Numéro de magasin")]
		public long? NoMagasin { get; set; }

		[AutoSqlAttribute("{magasin}.code_magasin", "Code du magasin")]
		public int? CodeMagasin { get; set; }

		/// <summary>
		/// Finds the type-14 code linked through critcode to the article's no_dispotaille. It is a
		/// scalar subquery without MIN, so at most one such code may match.
		/// </summary>
		[AutoSqlAttribute("(SELECT c.code FROM critcode as cc " +
						   " LEFT JOIN code as c ON(c.no_code = cc.no_code) " +
						   "WHERE c.type = 14 and cc.no_dispotaille = {article}.no_dispotaille)", "GTIN Polrais du produit")]
		public string GTIN_P { get; set; }

		[AutoSqlAttribute("{article}.stock", "Quantité en stock de la taille pour le magasin demandé")]
		public int Stock { get; set; }

		[AutoSqlAttribute("{soldeentete}.libelle", "Descriptif du plan de solde")]
		public string Libelle { get; set; }

		[AutoSqlAttribute("{soldeentete}.no_soldeentete", "ID de L'entête de solde")]
		public long? IdEntete { get; set; }

		/// <summary>
		/// Only a Description, so no column fills it; it starts as an empty list, not null.
		/// </summary>
		[Description("Liste des démarques actives")]
		public List<DemarqueInfo> Demarques = new List<DemarqueInfo>();
	}

    [Description("Information sur la démarque")]
    public class DemarqueInfo
    {
		/// <summary>
		/// Same 1-to-6 range as the six price steps pvs1 to pvs6 that Produit.PrixTTC chooses
		/// between.
		/// </summary>
		[Description("Numéro de la demande de 1 à 6")]
		public int Demarque { get; set; }
		[Description("Pourcentage de prix de vente soldé")]
		public decimal P100 { get; set; }
		[Description("Prix de vente soldé")]
		public decimal PVS { get; set; }
		[Description("Date de début de la démarque")]
		public DateTime DateDebut { get; set; }
		[Description("Date de fin de la démarque")]
        public DateTime DateFin { get; set; }
    }

    [Description("Information sur la entête de solde")]
    public class SoldeInfoEntete : IAutoSql
    {
        [AutoSqlAttribute("{soldeentete}.t_lastmodif", "Date de la dernière modification de la solde")]
        public DateTime DerniereModification;

        [AutoSqlAttribute("{soldeentete}.no_soldeentete", "ID de L'entête de solde (IdEntete)")]
        public long? Id { get; set; }

        [AutoSqlAttribute("{soldeentete}.libelle", "Descriptif du plan de solde")]
        public string Libelle { get; set; }

        /// <summary>
        /// SQL comparison that is true when the header's quarantaine equals 1.
        /// </summary>
        [AutoSqlAttribute("{soldeentete}.quarantaine = 1", "Le plan est-il désactivé")]
        public string annulation { get; set; }
    }
}

/*
 * Describes a preparation-table record from {tableprepare}, with its supplier's name from
 * {fournisseur}, and the list of articles on it. ArticleSurLaTables has only a Description and
 * starts empty. Each ArticleSurLaTable entry pairs a code from {code} with the ordered quantity
 * from {article}.
 */
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.Stock;
using RepGestionSQL;
using RepGestionSQL.AutoSql;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.ApiRFID.Models
{
    public class SurLaTable : IAutoSql
    {

		[AutoSqlAttribute("{tableprepare}.t_lastmodif", "Date de la dernière modification du code RFID")]
		public DateTime DerniereModification;

		[AutoSqlAttribute("{tableprepare}.no_tableprepare", "Id", PK = true)]
		public long No { get; set; }

		[AutoSqlAttribute("{tableprepare}.nomtable", "Numéro de table")]
		public string NomTable { get; set; }

		[AutoSqlAttribute("{tableprepare}.nbcolis", "Nombre de colis")]
		public int NbColis { get; set; }

		[AutoSqlAttribute("{tableprepare}.transporteur", "Transporteur")]
		public string Transporteur { get; set; }

		[AutoSqlAttribute("{fournisseur}.nom", "Fournisseur")]
		public string Fournisseur { get; set; }

		[AutoSqlAttribute("{tableprepare}.no_fournisseur", "Numéro du Fournisseur")]
		public string NoFournisseur { get; set; }

		[AutoSqlAttribute("{tableprepare}.dateinsert", "Date d'insertion")]
		public DateTime DateInsert { get; set; }

		/// <summary>
		/// True when the annuler flag is set or quarantaine equals 1, so either one marks the
		/// record as cancelled.
		/// </summary>
		[AutoSqlAttribute("{tableprepare}.annuler or {tableprepare}.quarantaine = 1", "Etat de la demande")]
		public bool Annuler { get; set; }

		[AutoSqlAttribute("{tableprepare}.tag", "Information de reconnaissance du bon de réception, cette information doit être insérées dans l'API /MouvementsGTIN/BarreSaisie pour les réceptions.")]
		public string Tag { get; set; }
		[Description("GTIN des articles")]
		public List<ArticleSurLaTable> ArticleSurLaTables = new List<ArticleSurLaTable>();
	}
	/// <summary>
	/// Has no primary-key field, unlike SurLaTable, whose No is the key.
	/// </summary>
	public class ArticleSurLaTable
	{
        /// <summary>
        /// The article's GTIN and ordered quantity, the columns Stocks.GetSurLaTable reads.
        /// </summary>
        [AutoSqlAttribute("{code}.code", "GTIN de l'article")]
        public string GTIN_P;
		[AutoSqlAttribute("{article}.cde", "Quantité commandée")]
		public int QteCde;
	}
}

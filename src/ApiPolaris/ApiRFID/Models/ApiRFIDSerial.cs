/*
 * Holds one RFID serial-number record. The gtin, serialrfid, nur, no_magasin and t_lastmodif
 * fields each take a {serialrfid} column through AutoSqlAttribute. CodeMagasin, EPC and EPCHex
 * carry only a Description, so no SQL expression stands behind them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using APIPolaris.CommonApi.Exceptions;
using APIPolaris.MyAttributes;
using APIPolaris.StockServices.Services.API;
using piu_GestionStock;
using piu_GestionStock.Metier;
using piu_Systeme;
using RepGestionSQL.AutoSql;

namespace ApiPolaris.ApiRFID.Models
{
	[Description("Numéro de série maximum imprimer par nur")]
	public class ApiRFIDSerial : IAutoSql
	{
		[AutoSqlAttribute("{serialrfid}.gtin", "GTIN du code RFID")]
		public string gtin;

		[AutoSqlAttribute("{serialrfid}.serialrfid", "Compteur sur 38 bits. Attention : il contient le NUR sur les 14 derniers bits ou 14 bits de poids fort.")]
		public long serialrfid;

		[AutoSqlAttribute("{serialrfid}.nur", "Numéro du NUR où les numéros de série ont été générés")]
		public int nur;

		[AutoSqlAttribute("{serialrfid}.no_magasin", "Magasin de génération")]
		public long no_magasin;

		[Description("Code du Magasin de génération")]
		public int CodeMagasin;

		/// <summary>
		/// EPC is a byte list and EPCHex is a hexadecimal string, going by their descriptions;
		/// neither is filled from a mapped column.
		/// </summary>
		[Description("EPC RFID")]
		public List<byte> EPC;

		[Description("EPC RFID en chaine Hexadécimale")]
		public string EPCHex;
		[AutoSqlAttribute("{serialrfid}.t_lastmodif", "Date de la dernière modification du code RFID")]
		public DateTime DerniereModification;
	}
}

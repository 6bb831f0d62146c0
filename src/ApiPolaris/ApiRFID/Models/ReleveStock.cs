/*
 * Stock reading per product: No is the variant number and primary key, and the per-size list comes
 * from CritmodParTailles.
 */
using piu_GestionStock.Metier;
using RepGestionSQL.AutoSql;
using System;
using System.ComponentModel;

namespace ApiPolaris.ApiRFID.Models
{
	//***********************Critère/Modèle*******************************
	[Description("Relevé de stock")]
	public class ReleveStock : CritmodParTailles, IAutoSql
	{
		[AutoSqlAttribute("{article}.no_critmod", "Numéro d'identification du produit (numéro interne de la déclinaison du modèle - unique)", PK = true)]
		public long No;
		
		/// <summary>
		/// Aggregate MAX over the product's rows, each row taking the latest of its three
		/// timestamps; rows at 10:00 and 11:00 give 11:00.
		/// </summary>
		[AutoSqlAttribute("MAX(GREATEST({article}.t_lastmodif, {soldeprix}.t_lastmodif, {soldemagasin}.t_lastmodif))", "Date de dernière modification de stock du produit", Aggregate = true)]
		public DateTime DerniereModification;
	}
}

/*
 * Plain data for a minifiche category: a query with its where clause and id alias, plus the fields
 * to show. Each field can carry a condition, a media type and an optional group query.
 */
using System.Collections.Generic;
using TemplateObjet;

namespace ApiPolaris.CommonApi.Models
{
	/// <summary>
	/// Représentation en C# d'une catégorie de minifiche de RepRAIN
	/// </summary>
	public class CategorieMiniFiche
	{
		public string Categorie { get; set; }
		
		public string Libelle { get; set; }
		
		public string Requete { get; set; }
		
		public string Where { get; set; }
		
		public string AliasNo { get; set; }
		
		public List<ChampMiniFiche> Champs = new List<ChampMiniFiche>();
		
	}

	public class ChampMiniFiche : iCondition
	{
		public string Alias { get; set; }

		public string AliasFormat { get; set; }
		
		public string Titre { get; set; }
		
		public string Condition { get; set; }

		public bool ForceAffichage { get; set; }

		public int TypeMedia { get; set; }

		public GroupsChampMiniFiche Groups { get; set; }

		public bool IgnoreLeParamtrageAffichage { get; set; }

		/// <summary>
		/// Both fields start at -1 and are internal, so only code in this assembly sets them.
		/// </summary>
		internal int index = -1;
		internal int indexFormat = -1;
	}

	/// <summary>
	/// Each field can have one secondary query, with its own where clause and aliases for label,
	/// data, format and reference.
	/// </summary>
	public class GroupsChampMiniFiche
	{ 
		public string Requete { get; set; }

		public string Where { get; set; }

		public string AliasLibelle { get; set; }

		public string AliasData { get; set; }

		public string AliasFormat { get; set; }

		public bool IsDiffOnly { get; set; }

		public string AliasReference { get; set; }
	}

}

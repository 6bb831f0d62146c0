/*
 * Plain data for a search category, serializable through SerializableXml, holding its query, where
 * clauses, barcode and id aliases, and fields. iCondition is the shared contract for a Condition
 * string, implemented here by ChampRecherche and elsewhere by ColonneBrowse and ChampMiniFiche.
 */
using System.Collections.Generic;
using TemplateObjet;

namespace ApiPolaris.CommonApi.Models
{
	public class CategorieRecherche : SerializableXml<CategorieRecherche>
	{
		public string Categorie { get; set; }
		
		public string Libelle { get; set; }
		
		public string Requete { get; set; }
		
		public string Where { get; set; }
		
		public string SousWhere { get; set; }
		
		public string AliasCodeBarre { get; set; }
		
		public string AliasNo { get; set; }
		
		public List<ChampRecherche> Champs = new List<ChampRecherche>();
	}

	public class ChampRecherche : iCondition
	{
		public string Alias { get; set; }
		
		public string ClassEx { get; set; }

		public string Condition { get; set; }
	}

	public interface iCondition
	{
		string Condition { get; set; }
	}
}

/*
 * Describes a browse category, read and written through SerializableXml, with its columns,
 * filters, base query and default sort, plus helpers for sorting, paging and display.
 * BuildSortColumns checks a client sort string against the columns and returns alias/direction
 * pairs, and GetColumnsSQL maps each alias to its SQL. CreateCursorTag reads those same aliases,
 * in the same order, from a data reader row into a Base64 tag, and GetFieldValueFromCursorTag
 * decodes that tag back into strings. GetColonnePages builds the display columns separately,
 * taking user visibility and order from a signed list and resolving titles through ReformatTitre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TemplateObjet;

namespace ApiPolaris.CommonApi.Models
{
	
	/// <summary>
	/// The three lists are public fields that start empty, so a bare instance has no columns and
	/// every alias lookup falls through to AliasNo.
	/// </summary>
	public class CategorieBrowse : SerializableXml<CategorieBrowse>
	{		
		public List<ColonneBrowse> Colonnes = new List<ColonneBrowse>();
		
		public List<FiltreBrowse> Filtres = new List<FiltreBrowse>();
		
		public List<FiltreStatique> FiltresStatique = new List<FiltreStatique>();

		
		public string GUID { get; set; }
		
		public string Libelle { get; set; }
		
		public string Requete { get; set; }
		
		public string WhereRecherche { get; set; }
		
		public string WhereSousRecherche { get; set; }
		
		/// <summary>
		/// AliasNo and SqlNo act as one extra sortable column outside Colonnes: ColumnsAliasExists
		/// accepts AliasNo, and GetColumnsSQL maps it to SqlNo.
		/// </summary>
		public string AliasNo { get; set; }
		
		public string SqlNo { get; set; }
		
		public string TriDefaut { get; set; }
		
		/// <summary>
		/// Si non null, nombre de page/enregistrements chargés par défaut 
		/// Situation type : liste de commande client à afficher par défaut sur les 10 dernières, puis un BP de chargement 25 par 25
		/// </summary>
		public int? nbPage { get; set; }
		

		
		/// <summary>
		/// A null sorter gives an empty list. Otherwise each comma-separated part is trimmed and
		/// empty parts are skipped. A leading + keeps the base direction, a leading - flips it, and
		/// a sens below zero reverses the base. For example, "-date, nom" with sens -1 gives (date,
		/// ASC) and (nom, DESC). The same alias listed twice is added twice, and an unknown alias
		/// throws.
		/// </summary>
		internal List<KeyValuePair<string, string>> BuildSortColumns(string sorter, int sens)
		{
			List<KeyValuePair<string, string>> sortedColumns = new List<KeyValuePair<string, string>>();

			if (sorter != null)
			{
				foreach (string colonne in sorter.Split(','))
				{
					string s = colonne.Trim();
					
					if (s != "")
					{
						string direction = sens >= 0 ? "ASC" : "DESC";

						// Indexing s[0] is valid because empty parts were skipped above. A lone
						// "+" or "-" becomes an empty alias after the sign is removed.
						if (s[0] =='+' || s[0] == '-')
						{
							if (s[0] == '-') direction = sens >= 0 ? "DESC" : "ASC";

							s = s.Substring(1);
						}

						if (ColumnsAliasExists(s))
						{
							sortedColumns.Add(new System.Collections.Generic.KeyValuePair<string, string>(s, direction));
						}
						else
						{
							throw new Exception($"Tri impossible sur {s} : propriété inconnue");
						}
					}

				}
			}

			return sortedColumns;
		}
		
		/// <summary>
		/// The first column whose Alias matches decides, and later columns with the same alias are
		/// never checked. That column is sortable only when its Sql is not empty. AliasNo is tried
		/// only when no column matches.
		/// </summary>
		private bool ColumnsAliasExists(string colonne)
		{
			foreach (ColonneBrowse cb in Colonnes)
			{
				if (cb.Alias == colonne)
				{
					//un tri n'existera pas si la seule référence de cette colonne est via la propriété Options
					return cb.Sql != "";
				}
			}

			if (colonne == AliasNo) return true;

			return false;
		}
				
		/// <summary>
		/// Uses the same lookup order as ColumnsAliasExists but returns Sql as it is, even when
		/// empty. An alias found nowhere throws the same message as BuildSortColumns.
		/// </summary>
		internal string GetColumnsSQL(string colonne)
		{
			foreach (ColonneBrowse cb in Colonnes)
			{
				if (cb.Alias == colonne) return cb.Sql;
			}

			if (colonne == AliasNo) return SqlNo;

			throw new Exception($"Tri impossible sur {colonne} : propriété inconnue");
		}

		/// <summary>
		/// Reverses CreateCursorTag: Base64 decode, read as UTF-8, then parse as a JSON string
		/// array. Values come back as strings in sort-column order, with null for database nulls.
		/// Malformed Base64 throws from Convert.
		/// </summary>
		internal string[] GetFieldValueFromCursorTag(string cursorTag)
		{
			return Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(Encoding.UTF8.GetString(Convert.FromBase64String(cursorTag)));
		}

		/// <summary>
		/// Reads each sort column from the current reader row in list order, so each position in
		/// the tag's array matches sortedColumns.
		/// </summary>
		internal string CreateCursorTag(List<KeyValuePair<string, string>> sortedColumns, System.Data.IDataReader r)
		{
			List<string> fieldvalues = new List<string>();

			foreach (KeyValuePair<string, string> param in sortedColumns)
			{
				object value = TemplateObjet.API.ExtDataReader.GetValue(r, param.Key);

				if (value is DBNull || value == null)
				{
					fieldvalues.Add(null);
				}
				else if (value is decimal || value is float || value is double)
				{
					// Invariant culture keeps the decimal separator as a dot and every decimal, so
					// 1234.567 is stored as "1234.567" whatever the server culture.
					fieldvalues.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value));
				}
				else if (value is DateTime)
				{
					// The round-trip "o" format writes the full date, time and kind, so the text
					// parses back to the same value.
					fieldvalues.Add(((DateTime)value).ToString("o"));
				}
				else
				{
					fieldvalues.Add(value.ToString());
				}

			}

			// For sort columns (date, nom), the tag is the Base64 of a two-element JSON array.
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(fieldvalues)));
		}
		
		/// <summary>
		/// A leading - in ordre marks that column hidden for the user, while + or no sign marks it
		/// shown. Only columns with an Index of zero or more are kept. They are numbered 0, 1, 2 in
		/// Colonnes order before any reordering, and their titles are resolved through
		/// ReformatTitre.
		/// </summary>
		public List<PageColonne> GetColonnePages(RepGestionBase.ContexteReplicateur ctx, string ordre, Int64 nomagasin)
		{
			//D'abord parcourir les ordres uniquement pour supprimer les signes + et -
			string[] ordres = (ordre).Split(',');

			bool[] ordreBool = new bool[ordres.Length];
			// An empty ordre skips sign parsing here and the reordering at the end.
			if (ordre.Length > 0)
			{
				for (int i = 0; i < ordres.Length; i++)
				{

					if (ordres[i].Length > 0 && ordres[i][0] == (Char)'+')
					{
						ordreBool[i] = true;
						ordres[i] = ordres[i].Substring(1);
					}
					else if (ordres[i].Length > 0 && ordres[i][0] == (Char)'-')
					{
						ordreBool[i] = false;
						ordres[i] = ordres[i].Substring(1);
					}
					else
					{
						ordreBool[i] = true;
					}
				}
			}

			List<PageColonne> PageColonnes = new List<PageColonne>();

			int index =0;

			foreach (ColonneBrowse colonne in Colonnes)
			{
                if (colonne.Index >= 0)
                {
                    PageColonne pc = new PageColonne(colonne);

					string op = pc.Option;
					
                    // ReformatTitre can change the option, so it goes by ref through a local and
                    // is written back; C# cannot pass a property by ref.
                    pc.Titre = CategorieBrowse.ReformatTitre(ctx, colonne.Titre, ref op, nomagasin);

					pc.Option = op;
					pc.Index = index++;
                    // If the alias is found in ordre, ActifUser becomes Visible and the sign from
                    // ordre. If not, it becomes Visible and the column's own ActifUser. A column
                    // with Visible false is therefore never active.
                    int ordreIndex = Array.IndexOf(ordres, colonne.Alias);

                    if (ordreIndex < 0 || ordreIndex >= ordreBool.Length)
                    {
                        pc.ActifUser = colonne.Visible && pc.ActifUser;
                    }
                    else
                    {
                        pc.ActifUser = colonne.Visible && ordreBool[ordreIndex];
                    }

                    PageColonnes.Add(pc);

                }
            }

			if (ordre.Length > 0)
			{
				// Columns missing from ordre get -1, so they come first and keep their Colonnes
				// order, because OrderBy is stable. Index is not renumbered. For example, ordre
				// "-b,a" over columns a, b, c gives c, b, a, with b inactive.
				PageColonnes = PageColonnes.OrderBy(x => Array.IndexOf(ordres, x.Alias)).ToList();
			}

            return PageColonnes;

		}

		/// <summary>
		/// Null titles, titles of two characters or fewer, and titles not starting with %% come
		/// back unchanged. Otherwise the rest of the title names a user parameter. An exception
		/// outside the classification branch is logged, and the title is returned as changed so
		/// far.
		/// </summary>
		public static string ReformatTitre(RepGestionBase.ContexteReplicateur ctx, string Titre, ref string Option, Int64 nomagasin)
		{
			if (Titre != null && Titre.Length > 2)
			{
				try
				{
					if (Titre.Substring(0, 2) == "%%")
					{
						Titre = Titre.Substring(2, Titre.Length - 2);

						// With no suffix, the last classification name is returned; a digit from 0
						// to 7 picks that entry. Any other text, or an index past the array,
						// returns the title without %% through the catch.
						if (Titre.IndexOf("ParamsClassNameRFS") >= 0)
						{
							//Propriété Fonction
							try
							{
								TemplateObjet.ParamsControl.PClassifications Parametres = TemplateObjet.ParamsControl.PClassifications.GetParametreClassification(ctx.UserParams);
								switch (Titre)
								{
									case "ParamsClassNameRFS": return Parametres.ParametreClassification[Parametres.ParametreClassification.Length - 1].Nom;
									case "ParamsClassNameRFS0": return Parametres.ParametreClassification[0].Nom;
									case "ParamsClassNameRFS1": return Parametres.ParametreClassification[1].Nom;
									case "ParamsClassNameRFS2": return Parametres.ParametreClassification[2].Nom;
									case "ParamsClassNameRFS3": return Parametres.ParametreClassification[3].Nom;
									case "ParamsClassNameRFS4": return Parametres.ParametreClassification[4].Nom;
									case "ParamsClassNameRFS5": return Parametres.ParametreClassification[5].Nom;
									case "ParamsClassNameRFS6": return Parametres.ParametreClassification[6].Nom;
									case "ParamsClassNameRFS7": return Parametres.ParametreClassification[7].Nom;
									default: return Titre;
								}
							}
							catch
							{
								return Titre;
							}
						}
						else if (Titre.IndexOf("Propriete") >= 0)
						{
							//Pour propriété la valeur 

							if (Titre[Titre.Length - 1] > '9' || Titre[Titre.Length - 1] < '0') Titre = Titre + nomagasin.ToString();

							// A title without a trailing digit now has nomagasin appended. For
							// example, "ProprieteName" with store 3 reads "ProprieteName3", and
							// "ProprieteType3" equal to 1 sets Option to Checked.
							if (ctx.UserParams.GetInt32(Titre.Replace("Name", "Type")) == 1)
							{
								Option = "Checked";
							}

							return ctx.UserParams.GetString(Titre);
						}
						else
						{
							return ctx.UserParams.GetString(Titre);
						}

					}
				}
				catch (Exception ex)
				{
					// Logged rather than rethrown, so a missing parameter leaves the column with a
					// partly changed title instead of failing the whole page.
					ctx.Logs.Warning(ex);
				}
			}

			

			return Titre;
		}



	}

	

	/// <summary>
	/// One column definition. Alias links it to sort strings and reader fields, Sql is what
	/// GetColumnsSQL returns, and an Index below zero keeps it out of GetColonnePages.
	/// </summary>
	public class ColonneBrowse : iCondition
	{
		public string Titre { get; set; }
		
		public bool isTriable { get; set; }
		
		public string Alias { get; set; }
		
		public string ClassEx { get; set; }
		
		public int Index { get; set; }

		public bool Visible { get; set; } = true;

		public string Condition { get; set; }

		/// <summary>
		/// An empty Sql makes the alias unsortable in ColumnsAliasExists even though the column
		/// exists.
		/// </summary>
		public string Sql { get; set; }

		public string Format { get; set; }

		public string Option { get; set; }

		public bool ActifUser { get; set; } = true;
	}

	public class FiltreBrowse
	{
		public string Libelle { get; set; }
		
		public string SQL { get; set; }

		public string GUID { get; set; }
	}
	
	public class FiltreStatique
	{
		public string Remplacer { get; set; }
		
		public string Filtre { get; set; }
		
		public string QueryFiltre { get; set; }
	}

	/// <summary>
	/// Display copy of ColonneBrowse without Condition or Sql. GetColonnePages then overwrites
	/// Titre, Option, Index and ActifUser on each copy.
	/// </summary>
	public class PageColonne
	{
		public string Titre { get; set; }
		
		public bool isTriable { get; set; }
		
		public string Alias { get; set; }
		
		public string ClassEx { get; set; }
		
		public int Index { get; set; }

		public bool Visible { get; set; } = true;

		public string Format { get; set; }

		public string Option { get; set; }

		public bool ActifUser { get; set; } = true;

		public PageColonne()
		{

		}
		public PageColonne(ColonneBrowse colonneBrowse)
		{
			Titre = colonneBrowse.Titre;
			isTriable = colonneBrowse.isTriable;
			Alias = colonneBrowse.Alias;
			ClassEx = colonneBrowse.ClassEx;
			Index = colonneBrowse.Index;
			Format = colonneBrowse.Format;
			Visible = colonneBrowse.Visible;
			Option = colonneBrowse.Option;
			ActifUser = colonneBrowse.ActifUser;
		}

	}
}

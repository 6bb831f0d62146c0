/*
 * Serves the REST endpoints behind list ("browse") screens. It builds a table of browse
 * definitions from embedded XML resources, overridden by database definitions, and turns a JSON
 * filter into selections on a filter component. It also stores and reads per-profile or default
 * column options, quarantines records, exports a browse to a CSV file sent by mail, and answers
 * parameter lookups. The definition table is cached in the shared DicCategorieBrowse field, which
 * initDicCategorieBrowse refreshes and which DeleteTable and PostBrowseExport read afterwards.
 * Database writes go through SendToReplicateur as queued instructions.
 */
using Filters;
using Filters.Extractor;
using Filters.Extractor.Filters;
using System;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Utils;
using piu_GestionStock.Metier.GestionStock.DAO;
using piu_GestionStock.Metier.GestionStock.DTOs;
using piu_Referencier.Metier.ClickAndBuy;
using RepCommon;
using RepCommon.Constantes;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using TemplateObjet;
using TemplateObjet.SystemCaches;
using WebServiceCore.ConnectorsMagic;
using TemplateObjet.ParamsControl;
using IOLicence;
using LoadResources;
using WebServiceCore.RestApi;
using piu_GestionStock.Metier.BaseSetup;
using TemplateObjet.ParamsControl.TypeParametre;
using Newtonsoft.Json;
using WebServiceCore.ApiSmartsaisie;
using piu_GestionStock.Metier.Catalogues;
using System.Drawing;
using WebPush;
using System.Text;
using piu_Referencier.Metier.ImpressionEtiquettes;
using ApiPolaris.CommonApi.Models;
using piu_GestionStock.Metier.BaseSetup.CommonApi.Models;
using WebServiceCore.SQL;
using RepGestionBase.Replication.Fields;
using WebServiceCore.Connectors.DAO;
using piu_Systeme.IMail;

namespace ApiPolaris.CommonApi
{
	public partial class Query : IRestAPI
	{
		/// <summary>
		/// Builds the browse definitions keyed by lower-cased GUID in two passes: embedded
		/// resources first, then database rows. A later definition with the same GUID replaces the
		/// earlier one, so database definitions override built-in ones.
		/// </summary>
		public static Dictionary<string, CategorieBrowse> GetCategorieBrowse(ContexteMetier ContexteMetier)
		{
			Dictionary<string, CategorieBrowse> TableBrowse = new Dictionary<string, CategorieBrowse>();
			Assembly assembly = Assembly.GetExecutingAssembly();

			foreach (string resourceName in assembly.GetManifestResourceNames())
			{
				// Only resources whose name contains ".CategorieBrowse." after its first character
				// and also contains ".xml" are read as definitions.
				if (resourceName.IndexOf(".CategorieBrowse.") > 0 && resourceName.IndexOf(".xml") > 0)
				{
					try
					{
						using (Stream cxmlStream = assembly.GetManifestResourceStream(resourceName))
						{
							XmlSerializer serializer = new XmlSerializer(typeof(CategorieBrowse));
							CategorieBrowse categorie = serializer.Deserialize(cxmlStream) as CategorieBrowse;
							// GUIDs are lower-cased so that lookups elsewhere, which also
							// lower-case, match whatever case the XML used.
							categorie.GUID = categorie.GUID.ToLower();
							if (TableBrowse.ContainsKey(categorie.GUID))
								TableBrowse[categorie.GUID] = categorie;
							else
								TableBrowse.Add(categorie.GUID, categorie);
						}
					}
					catch (Exception ex)
					{
						// A resource that fails to deserialize is logged and skipped, and the rest
						// still load.
						ContexteMetier.Logs.Warning(ex, "Impossible de lire " + resourceName);
					}
				}
			}

			// Reads definitions that have no profile or belong to the current profile.
			// Profile-less rows sort as 0, so rows of a positive profile number come after them
			// and win in the dictionary. Within a group, the most recently modified row is read
			// last and wins.
			ContexteMetier.SQLReader(string.Format("SELECT def FROM definitions WHERE category = {0} and (no_profil is null or no_profil = {1}) ORDER BY Coalesce(no_profil, 0), t_lastmodif",
				128,
				ContexteMetier.UserParams.No_Profil),
				delegate (SQLReaderResult data)
				{
					try
					{
						CategorieBrowse categorie = SerializableXml<CategorieBrowse>.LoadFromXML(data.DataReader.GetString(0));
						categorie.GUID = categorie.GUID.ToLower();
						if (TableBrowse.ContainsKey(categorie.GUID))
							TableBrowse[categorie.GUID] = categorie;
						else
							TableBrowse.Add(categorie.GUID, categorie);
					}
					catch (Exception ex)
					{
						// A bad database definition is logged and skipped without stopping the
						// reader.
						ContexteMetier.Logs.Warning(ex, "GetCategorieBrowse");
					}
				});

			return TableBrowse;
		}

		/// <summary>
		/// Creates a filter from the external filter string, hides quarantined data, attaches the
		/// XML filter, and then applies the JSON selections on top.
		/// </summary>
		private UserFilterComponent GetFiltrecompent(ContexteMetier ContexteMetier, string filtre, string filtreXML, string filtreExterieur = "")
		{
			UserFilterComponent fltAffiche = ContexteMetier.CreateFilter(filtreExterieur);
			fltAffiche.IncludeQuarantineDatas = QuarantineState.NotQuarantaines;
			fltAffiche.XMLFilter = filtreXML;
			AppliqueFiltre(ContexteMetier, filtre, fltAffiche);
			return fltAffiche;
		}

		/// <summary>
		/// Applies a JSON object of filter selections. Each key is first reset with ExcludeAll,
		/// then rebuilt from its value. Input that does not start with '{' after stripping double
		/// quotes, or that fails to parse, leaves the filter unchanged.
		/// </summary>
		private void AppliqueFiltre(ContexteMetier ctx, string filtre, UserFilterComponent filtrecompent)
		{
			filtre = filtre.Trim('"');
			if (filtre != "" && filtre[0] == '{')
			{
				Dictionary<string, object> dicFiltre = null;
				try
				{
					dicFiltre = SerializableJSON<Dictionary<string, object>>.LoadFromJSON(filtre);
				}
				catch
				{
					// Unparsable JSON is treated as no filter rather than an error.
					dicFiltre = null;
				}
				if (dicFiltre != null && dicFiltre.Count > 0)
				{
					foreach (var item in dicFiltre)
					{
						// Resetting the key first makes the request replace any prior selection
						// instead of adding to it.
						filtrecompent.ExcludeAll(item.Key);
						if (item.Key.IndexOf("Date.") == 0)
						{
							// A "Date." value is an object whose "mode" entry must name a
							// FilterDateData member. DatePersoDebut, DatePersoFin and AnneeX are
							// optional.
							var datafltr = (Dictionary<string, object>)item.Value;
							((DateFilter)filtrecompent.RAWFilter[item.Key]).Date.Mode = (FilterDateData)Enum.Parse(typeof(FilterDateData), datafltr["mode"].ToString());
							if (datafltr.ContainsKey("DatePersoDebut"))
								((DateFilter)filtrecompent.RAWFilter[item.Key]).Date.DatePersoDebut = Convert.ToDateTime(datafltr["DatePersoDebut"]);
							if (datafltr.ContainsKey("DatePersoFin"))
								((DateFilter)filtrecompent.RAWFilter[item.Key]).Date.DatePersoFin = Convert.ToDateTime(datafltr["DatePersoFin"]);
							// The week start wraps into DayOfWeek's 0–6 range. For example,
							// JourDebutSemaine 1 gives (7+1)%7 = 1, which is Monday, and 7 gives
							// 0, which is Sunday.
							if (datafltr.ContainsKey("AnneeX"))
								((DateFilter)filtrecompent.RAWFilter[item.Key]).Date.AnneeX = Convert.ToInt32(datafltr["AnneeX"]);
							((DateFilter)filtrecompent.RAWFilter[item.Key]).Date.PremierJourDeLaSemaine = (DayOfWeek)((7 + ctx.UserParams.GetInt32("JourDebutSemaine")) % 7);
						}
						else if (item.Key.IndexOf("Dynamique.") == 0)
						{
							// A key such as "Dynamique.a.b.c" splits into four parts, and parts 1
							// to 3 address the dynamic filter. Keys with fewer than four parts
							// only get the reset above.
							var datafltr = item.Key.Split('.');
							if (datafltr.Length >= 4)
							{
								filtrecompent.ExcludeAll(datafltr[1], datafltr[2], datafltr[3]);
								foreach (var valeur in (ArrayList)item.Value)
								{
									// Null entries in the value array are skipped, so they never
									// add an inclusion.
									if (valeur != null)
									{
										filtrecompent.Include(datafltr[1], datafltr[2], datafltr[3], valeur == null ? null : valeur.ToString());
									}
								}
							}
						}
						else
						{
							// Any other key is a plain list of values, each included by its string
							// form.
							foreach (var valeur in (ArrayList)item.Value)
							{
								if (valeur != null)
								{
									filtrecompent.Include(item.Key, valeur == null ? null : valeur.ToString());
								}
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Turns user search text into a lower-case SQL LIKE pattern. Quotes are doubled, and
		/// literal % and _ are backslash-escaped before ? and * become _ and %, so that the new
		/// wildcards are not escaped too. For example, "Ab*c?" becomes "ab%c_" and "50%" becomes
		/// "50\%".
		/// </summary>
		private static string fitreDeRecherche(string recherche)
		{
			return recherche.Trim().Replace("'", "''").Replace("%", "\\%").Replace("_", "\\_").Replace("?", "_").Replace("*", "%").ToLower();
		}

		#region options

		/// <summary>
		/// Fixe les paramètres utilisateur. Typiquement :  les colonnes et l'ordre des colonnes
		/// </summary>
		/// <param name="ContexteMetier">ctx</param>
		/// <param name="session">session</param>
		/// <param name="GUID">GUID du browse</param>
		/// <param name="options">Ordre</param>
		/// <param name="defaut">profil en court ou défaut</param>
		/// <returns>return vrais si tous c'est bien passé</returns>
		[RestApiAttribute, RestApiDoc("Fixe les paramètres utilisateur. Typiquement :  les colonnes et l'ordre des colonnes")]
		[return: RestApiDoc("return vrais si tous c'est bien passé")]
		public bool PutOptions(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("GUID du browse")] string GUID, [RestApiDoc("Ordre")] string options, [RestApiDoc("profil en court ou défaut")]bool defaut = false)
		{
			try
			{
				// GUIDs are stored lower-cased to match the keys used by GetOptions and the browse
				// table.
				GUID = GUID?.ToLower();
				if (!defaut)
				{
					// The session's own cached options are updated in both branches, so saving a
					// default also changes the current user's view.
					ctx.UserParams.addGuid(GUID, options);
					// Insert-or-update of the userguid row for the session's profile, queued as an
					// essential unique job.
					ctx.SendToReplicateur(new InstInsertToUpdateMagic("userguid", new Field[]
                    {
                        new Field("no_profil", session.NoProfil),
                        new Field("guid", GUID),
                        new Field("option", options) ,
                        }), RepPriorities.Essentiel, JobTypes.Uniq, null, false);
				}
				else
				{
					ctx.UserParams.addGuid(GUID, options);
					// The default row is written with the literal "%nil%" in place of a profile
					// number.
					ctx.SendToReplicateur(new InstInsertToUpdateMagic("userguid", new Field[]
                    {
                        new Field("no_profil", "%nil%"),
                        new Field("guid", GUID),
                        new Field("option", options) ,
                        }), RepPriorities.Essentiel, JobTypes.Uniq, null, false);
				}
			}
			catch (Exception ex)
			{
				// Any failure, in the cache or in queuing, is logged and reported as false rather
				// than thrown.
				ctx.Logs.Warning(ex, "PutOptions");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Lit les paramètres utilisateur. Typiquement :  les colonnes et l'ordre des colonnes
		/// </summary>
		/// <param name="ContexteMetier">ctx</param>
		/// <param name="session">session</param>
		/// <param name="GUID">GUID du browse</param>
		/// <param name="defaut">profil en court ou défault</param>
		/// <returns>return une chaine</returns>
		[RestApiAttribute(AllowedConcurrentRequestsByToken = 0), RestApiDoc("Lit les paramètres utilisateur. Typiquement :  les colonnes et l'ordre des colonnes")]
		[return: RestApiDoc("return une chaine")]
		public string GetOptions(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("GUID du browse")] string GUID, [RestApiDoc("profil en court ou défault")] bool defaut = false)
		{
			GUID = GUID?.ToLower();
			if (!defaut)
				return ctx.UserParams.getGuid(GUID);
			// Defaults are read straight from the row with no profile, with quotes in the GUID
			// doubled for the SQL literal. A missing row yields an empty string.
			return (string)ctx.SQLReader(string.Format("SELECT option FROM userguid WHERE no_profil is null and guid = '{0}'", GUID?.Replace("'", "''"))) ?? "";
		}
		#endregion

		#region geretables

		private void initDicCategorieBrowse(ContexteReplicateur ctx)
		{
			// Reloads the shared browse table when it was never built or was built before the last
			// recorded change to business definitions.
			if (DicCategorieBrowse == null || (DateChangeBrowse ?? DateTime.UtcNow) < (MetierDefinitions.DateChange ?? DateTime.UtcNow))
			{
				DicCategorieBrowse = GetCategorieBrowse(ctx);
				DateChangeBrowse = DateTime.UtcNow;
			}
		}


		/// <summary>
		/// Mise en quarantaine d'un(es) enregistre(s)
		/// </summary>
		/// <param name="ContexteMetier">ctx</param>
		/// <param name="session">session</param>
		/// <param name="GUID">GUID du browse ou nom de la table</param>
		/// <param name="nos">no à quarantainer</param>
		/// <returns>return une chaine</returns>
		[RestApiAttribute, RestApiDoc("Mise en quarantaine d'un(es) enregistre(s)")]
		[return: RestApiDoc("return une chaine")]
		public void DeleteTable(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("GUID")] string GUID, [RestApiDoc("liste des objets à supprimer"), RestApiParam(Location = ParamLocation.Parms)] long[] nos)
		{
			initDicCategorieBrowse(ctx);
			// A value starting with '{' is a browse GUID, whose definition names the table to
			// quarantine in. Any other value is taken as the table name itself.
			if (GUID.IndexOf('{') == 0)
			{
				GUID = GUID.ToLower();
				if (DicCategorieBrowse.ContainsKey(GUID))
				{
					CategorieBrowse items = DicCategorieBrowse[GUID];
					string nomtable = items.TableDelete;
					// A definition without TableDelete quarantines nothing.
					if (nomtable != null && nomtable != "")
					{
						Instructions inst = new Instructions();
						foreach (long no in nos)
						{
							InstructionQuarantaine msg = new InstructionQuarantaine(nomtable, no.ToString(), TypeQuarantaine.QuarantaineTest);
							inst.Add(msg);
							// Instructions are sent in batches once a batch exceeds 100, so each
							// full batch carries 101. The remainder goes in the final send.
							if (inst.Count > 100)
							{
								ctx.SendToReplicateur(inst, RepPriorities.Essentiel, JobTypes.Uniq, null, false, false);
								inst = new Instructions();
							}
						}
						if (inst.Count > 0)
							ctx.SendToReplicateur(inst, RepPriorities.Essentiel, JobTypes.Uniq, null, false, false);
					}
				}
				else
				{
					// An unknown GUID is only logged, and the caller gets no error.
					ctx.Logs.Warning("DeleteTable : GUID {0} non trouvé", GUID);
				}
			}
			else
			{
				// Same batching as the GUID branch, applied to the trimmed table name.
				string nomtable = GUID.Trim();
				if (nomtable != null && nomtable != "")
				{
					Instructions inst = new Instructions();
					foreach (long no in nos)
					{
						InstructionQuarantaine msg = new InstructionQuarantaine(nomtable, no.ToString(), TypeQuarantaine.QuarantaineTest);
						inst.Add(msg);
						if (inst.Count > 100)
						{
							ctx.SendToReplicateur(inst, RepPriorities.Essentiel, JobTypes.Uniq, null, false, false);
							inst = new Instructions();
						}
					}
					if (inst.Count > 0)
						ctx.SendToReplicateur(inst, RepPriorities.Essentiel, JobTypes.Uniq, null, false, false);
				}
			}
		}
		#endregion

		#region export browse
		/// <summary>
		/// Exportation
		/// </summary>
		/// <param name="ContexteMetier">ctx</param>
		/// <param name="session">session</param>
		/// <param name="optionBrowse">Option du browse pour l'exportation</param>
		/// <returns>Retournes vraies si le système n'a détecté aucune erreur</returns>
		[RestApiAttribute(AllowedConcurrentRequestsByToken = 0), RestApiDoc("Exportation")]
		[return: RestApiDoc("Retournes vraies si le système n'a détecté aucune erreur")]
		public bool PostBrowseExport(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Option du browse pour l'exportation"), RestApiParam(Location = ParamLocation.Parms)] OptionBrowse optionBrowse)
		{
			if (optionBrowse.pager == null)
				optionBrowse.pager = new PagerConfig();
			//un max quand meme 
			optionBrowse.pager.Nb = 10000;
			optionBrowse.pager.TI = false;
			initDicCategorieBrowse(ctx);
			// Only browses whose definition is marked Exportable can be exported. An unknown GUID
			// returns false too.
			if (!DicCategorieBrowse.TryGetValue(optionBrowse.GUID.ToLower(), out var catExport) || !catExport.Exportable)
				return false;

			var Data = GetBrowse(ctx, session, optionBrowse.GUID, optionBrowse.rechercher, optionBrowse.no_lien, -1, optionBrowse.FiltreGUID, optionBrowse.FiltreParams, optionBrowse.NoMagasin, optionBrowse.Option, optionBrowse.pager);
			// An empty result sends no mail and returns false.
			if (Data.Items.Count == 0)
				return false;
			string nomDuBrowse = DicCategorieBrowse[optionBrowse.GUID.ToLower()].Libelle;

			List<string> fileNames = new List<string>();
			List<string> curTempFile = new List<string>();
			try
			{
				string sep = ctx.UserParams.GetString("SepOptionsListes");
				string paramscote = ctx.UserParams.GetString("Paramscote");
				string paramsspemillier = ctx.UserParams.GetString("Paramsspemillier"); // espace 202F pour les non entiers (inséparable)
				// An empty thousands separator is replaced by a space, since String.Replace
				// rejects an empty search string.
				if (paramsspemillier == "")
					paramsspemillier = " "; //espace normal 

				string paramsspedecimal = ctx.UserParams.GetString("Paramsspedecimal");

				// The CSV is written to a temporary file and attached under a readable name built
				// from the browse label and the local time.
				string tmpFile = Path.GetTempFileName();
				string filename = $"{nomDuBrowse}-{DateTime.Now:yyyy-MM-dd HH-mm-ss}.CSV";
				fileNames.Add(filename);
				curTempFile.Add(tmpFile);
				using (StreamWriter file = new StreamWriter(tmpFile, false, System.Text.UTF8Encoding.UTF8))
				{
					// Header and rows use the same visible, user-active, indexed column test, so
					// the columns stay aligned.
					foreach (var col in Data.Colonnes)
						if (col.Visible && col.ActifUser && col.Index.HasValue)
						{
							file.Write(paramscote + Filtre(col.Titre, paramscote) + paramscote);
							file.Write(sep);
						}
					file.WriteLine();
					for (int j = 0; j < Data.Items.Count; j++)
					{
						foreach (var col in Data.Colonnes)
							if (col.Visible)
							{
								if (col.Index.HasValue && col.ActifUser)
								{
									switch (col.Format)
									{
										case "decimal0":
										case "entierautovisible":
										case "entier":
										case "decimal":
										case "coef":
											// Numbers are written unquoted. Narrow no-break spaces
											// and the thousands separator are removed, and '.'
											// becomes the decimal separator. For example, "1
											// 234.50" with separator "," becomes "1234,50".
											file.Write(Filtre(Data.Items[j].Datas[col.Index.Value].Replace("\u202f", "").Replace(paramsspemillier, "").Replace(".", paramsspedecimal), paramscote));
											break;
										default:
											// Non-numeric values are wrapped in the quote
											// character, with inner quotes doubled.
											file.Write(paramscote); ;
											file.Write(Filtre(Data.Items[j].Datas[col.Index.Value], paramscote)); ;
											file.Write(paramscote);
											break;
									}
									file.Write(sep);
								}
							}
						file.WriteLine();
					}
				}

				if (fileNames.Count > 0)
				{
					UMessage newMsg = new UMessage();
					newMsg.Subject = "Export CSV de " + nomDuBrowse;
					newMsg.BigBody = UMessage.ConvertHtmlMsg("Voici les documents exportés.");
					newMsg.SenderName = "Systeme";

					// The export goes by mail to the requesting user rather than in the HTTP
					// response.
					newMsg.AddRecipient(ctx.UserParams.Username);

					for (int i = 0; i < fileNames.Count; i++)
					{
						newMsg.AddAttachment(UMessageAttachment.CreateFromFile(curTempFile[i], fileNames[i]));
					}

					newMsg.Send(ctx);
				}
			}
			finally
			{
				// Temporary files are deleted even when writing or sending fails.
				foreach (string filesdel in curTempFile)
				{
					File.Delete(filesdel);
				}
			}


			return true;
		}

		/// <summary>
		/// Escapes a CSV field by doubling each quote character. The quote must not be empty, as
		/// String.Replace rejects an empty search string.
		/// </summary>
		internal string Filtre(string donnee, string cote)
		{
			return donnee.Replace(cote, cote + cote);
		}
		#endregion

		#region params
		/// <summary>
		/// Rechercher des paramètres
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="request"></param>
		/// <param name="paramsKeys">Clés des paramètres</param>
		/// <returns>Liste des identifiants de paramètres séparés par des virgules</returns>
		[RestApiAttribute, RestApiDoc("Rechercher des paramètres")]
		[return: RestApiDoc("Liste des identifiants de paramètres séparés par des virgules")]
		public List<Param> GetParams(ContexteReplicateur ctx, HttpRequest request, [RestApiDoc("Clés des paramètres")] string paramsKeys)
		{
			// Without a session, only names listed in publicArgs are answered. That check uses the
			// raw name before trimming.
			WebServiceSession session = request.Session as WebServiceSession;
			List<Param> lis = new List<Param>();
			var PC = PClassifications.GetParametreClassification(ctx.UserParams);
			// Keys are comma separated. A null list is treated as one empty key.
			string[] nomParams = (paramsKeys ?? "").Split(',');
			foreach (var nomParam in nomParams)
			{
				if (session != null || publicArgs.Contains(nomParam))
				{
					var key = nomParam.Trim();
					object valeur = null;
					switch (key)
					{
						case "ParamsArrondi":
							var arrondi = (Arrondi)ctx.UserParams.GetValue("ParamsArrondi");
							// A rounding setting with no bounds is replaced by Arrondi.Empty()
							// before serialization.
							if (arrondi.BorneArrondis.Count == 0)
								arrondi = Arrondi.Empty();
							valeur = arrondi.ToJson();
							break;
						case "certificatnf525":
							// Builds a version string from the loaded package, appending "RC" for
							// beta builds, followed by category and certificate.
							valeur = LoadPack.StringFormat("Version {0} {1} Certificat {2}{3}",
									LoadPack.ProductVersionToString(),
									LoadPack.Beta ? "RC" : "",
									LoadPack.Categorie,
									LoadPack.Certificat);
							break;
						case "pathcertificat":
							valeur = "https://files.example/polaris/CERTIF_5250054-9.pdf";
							break;
						case "paramsclassnamerfs":
							try
							{
								// Gives the name of the deepest classification level. An empty
								// list makes the index -1 fail, so the fixed fallback name is
								// used.
								valeur = PC.ParametreClassification[PC.ParametreClassification.Length - 1].Nom;
							}
							catch
							{
								valeur = "Sous-Famille";
							}
							break;
						case "paramsclassnamerfs0":
							// Each numbered key gives the name of that classification level, or
							// echoes the key when the level does not exist.
							if (PC.ParametreClassification.Length > 0)
								valeur = PC.ParametreClassification[0].Nom;
							else
								valeur = "paramsclassnamerfs0";
							break;
						case "paramsclassnamerfs1":
							if (PC.ParametreClassification.Length > 1)
								valeur = PC.ParametreClassification[1].Nom;
							else
								valeur = "paramsclassnamerfs1";
							break;
						case "paramsclassnamerfs2":
							if (PC.ParametreClassification.Length > 2)
								valeur = PC.ParametreClassification[2].Nom;
							else
								valeur = "paramsclassnamerfs2";
							break;
						case "paramsclassnamerfs3":
							if (PC.ParametreClassification.Length > 3)
								valeur = PC.ParametreClassification[3].Nom;
							else
								valeur = "paramsclassnamerfs3";
							break;
						case "paramsclassnamerfs4":
							if (PC.ParametreClassification.Length > 4)
								valeur = PC.ParametreClassification[4].Nom;
							else
								valeur = "paramsclassnamerfs4";
							break;
						case "paramsclassnamerfs5":
							if (PC.ParametreClassification.Length > 5)
								valeur = PC.ParametreClassification[5].Nom;
							else
								valeur = "paramsclassnamerfs5";
							break;
						case "paramsclassnamerfs6":
							if (PC.ParametreClassification.Length > 6)
								valeur = PC.ParametreClassification[6].Nom;
							else
								valeur = "paramsclassnamerfs6";
							break;
						case "paramsclassnamerfs7":
							if (PC.ParametreClassification.Length > 7)
								valeur = PC.ParametreClassification[7].Nom;
							else
								valeur = "paramsclassnamerfs7";
							break;
						case "paramsnbclassnamerfs":
							valeur = PC.ParametreClassification.Length;
							break;
						case "magasinencours":
							valeur = ctx.UserParams.No_Magasin;
							break;
						case "nur":
							valeur = ctx.NUR;
							break;
						case "magasinencourslibelle":
							var magasin = ctx.UserParams.SystemCache.Magasins.GetByNo(ctx.UserParams.No_Magasin);
							if (magasin != null)
							{
								valeur = ProcedureFormatage.PMagasin(ctx.UserParams, null, magasin.OrdreMagasin, magasin.Code, magasin.Nom, magasin.Ville, magasin.NomSociete);
							}
							else
							{
								valeur = "Magasin inconnu";
							}
							break;
						case "profiltoken":
							valeur = ctx.UserParams.ProfilToken?.ToString().ToLower();
							break;
						case "istlr":
							valeur = ctx.IsTLR.ToString();
							break;
						case "parampropietes":
							valeur = GetPropiete(ctx);
							break;
						default:
							if (key.IndexOf("session:") >= 0)
							{
								// Keys containing "session:" are read from session data.
								valeur = session.GetData<string>(key, null);
							}
							else if (key.IndexOf("droit:") >= 0)
							{
								CSTRights? droit = null;
								try
								{
									// The text after "droit:" is parsed case-insensitively as a
									// CSTRights member. An unknown name yields false instead of an
									// error.
									droit = (CSTRights)Enum.Parse(typeof(CSTRights), key.Substring("droit:".Length, key.Length - "droit:".Length), true);
									valeur = ctx.Rights.Contains(droit.Value);
								}
								catch
								{
									valeur = false;
								}
							}
							else
							{
								// Any other key is looked up in the user parameters.
								valeur = ctx.UserParams.GetValue(key);
							}
							break;
					}
					// Keys that resolve to null are left out, so the list can be shorter than the
					// requested keys.
					if (valeur != null)
					{
						lis.Add(new Param() { ParamsKey = key, Value = valeur });
					}
				}
			}
			return lis;
		}

		/// <summary>
		/// Recherche d'un paramètre
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="request"></param>
		/// <param name="paramsKey">Clé du paramètre</param>
		/// <returns>Le paramètre</returns>
		[RestApiAttribute, RestApiDoc("Recherche d'un paramètre")]
		[return: RestApiDoc("Le paramètre")]
		public Param GetParam(ContexteReplicateur ctx, HttpRequest request, [RestApiDoc("Clé du paramètre")]string paramsKey)
		{
			// Returns the first resolved parameter from GetParams, or null when none resolves.
			foreach (var param in GetParams(ctx, request, paramsKey))
			{
				return param;
			}
			return null;
		}
		#endregion
	}
}

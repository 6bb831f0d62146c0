/*
 * Serves three REST calls and one helper of the partial Query class. PostPrint renders the pages
 * named in a list of URLs, either to PDF files that are mailed to the user or straight to a named
 * printer, and hands managed reports to Render. PostTask sets treatment flags on tasks. GetFiche
 * builds a product sheet: lines from a category's configured SQL, optional sub-groups from
 * per-field queries, then the list of sizes and criteria. Category definitions are kept in the
 * static DicCategorieMiniFiches and rebuilt when MetierDefinitions.DateChange is newer than
 * DateChangeFiche.
 */
#pragma warning disable CA1806

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using ApiPolaris.CommonApi.Models;
using CustomReports;
using EmbeddedHttpServer.Utils;
using Filters;
using Filters.Extractor.Filters;
using Filters.Fields;
using LoadResources;
using ManagedReports;
using ManagedReports.Elements;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using ModelesObjet;
using ModelesObjet.Defs;
using NetworkLayer.Comm;
using NetworkLayer.NWCmd.Cmd;
using NetworkLayer.NWCmd.CmdConsultation;
using piu_GestionStock.Metier;
using piu_GestionStock.Metier.BaseSetup;
using piu_GestionStock.Metier.BaseSetup.CommonApi.Models;
using piu_Systeme.IMail;
using Port;
using Port.Params;
using RepClient.Phone;
using RepClient.Sync.ImportDatas;
using RepClient.TSync;
using RepClient.TSync.DataProvider;
using RepClient.TSync.DataTypes;
using RepClient.TSync.Export;
using RepClient.TSync.Import;
using RepClient.TSync.Scanne;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Metier;
using RepGestionBase.Utilitaire;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionBase.Utilitaire.ReportsUtils;
using RepGestionBase.Utilitaire.WebServicing;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using TemplateObjet.SystemCaches;
using VReport;
using VReport.Constantes;
using VReport.Formaters;
using VReport.ReportDatas;
using VReport.Renderer;
using WebServiceCore.RestApi;

namespace ApiPolaris.CommonApi
{
	public partial class Query : IRestAPI
	{
		#region Service

		[RestApi]
		[RestApiDoc("Imprime une URL")]
		[return: RestApiDoc("Retournes vraies si le système n'a détecté aucune erreur")]
		public bool PostPrint(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("URLs à imprimer, séparer par une virgule")][RestApiParam(Location = ParamLocation.Data)] string URL)
		{
			// The printer name comes from the "paramimprimantenameticketrevp" setting, then from
			// "paramimprimantenameticketrev", and falls back to "pdf". Any name containing "pdf"
			// in any case means the output is rendered to files and mailed instead of printed.
			string imprimante = ctx.UserParams.GetString("paramimprimantenameticketrevp");
			if (imprimante == null || imprimante == "")
				imprimante = ctx.UserParams.GetString("paramimprimantenameticketrev");
			if (imprimante == null || imprimante == "")
				imprimante = "pdf";


			// Reused for every URL. It is cleared and refilled with the URL's second-to-last
			// segment, which is passed as the argument to custom reports.
			List<string> param = new List<string>();


			// Uses the culture of the operating system install, not that of the request thread.
			CultureInfo culture = CultureInfo.InstalledUICulture;

			// Entries are trimmed but empty entries are kept. Each URL must have at least three
			// segments separated by '/' or '\\', because the first three form the page key.
			foreach (string adrdemand in URL.Split(',', StringSplitOptions.TrimEntries))
			{
				// Each URL gets a fresh filter built from the user's XML filter. It is restricted
				// to QuarantineState.Exclusif and its XML text is cleared before any page-specific
				// include is added.
				UserFilterComponent filter = ctx.CreateFilter(ctx.UserParams.XmlFilter);
				filter.IncludeQuarantineDatas = QuarantineState.Exclusif;
				filter.XMLFilter = "";
				// Example: "compagnon/#/view-transfert/12;34/" splits into compagnon, #,
				// view-transfert, 12;34 and an empty last item. adresse is then
				// "compagnon/#/view-transfert" and chaineD[Length-2] is "12;34".
				string[] chaineD = adrdemand.Split('/', '\\');

				string adresse = chaineD[0] + "/" + chaineD[1] + "/" + chaineD[2];
				param.Clear();
				param.Add(chaineD[chaineD.Length - 2]); // N° télaide
				List<string> file = new List<string>();
				List<string> filenames = new List<string>();
				// Only the lowercased copy is used for matching. adresse keeps its original case
				// for file names and for the report setting lookup.
				string page = adresse.ToLower();
				try
				{
					switch (page)
					{
						// The transfer segment is split on ';' into barcode parameters. These feed
						// OptionSaisieBarre and are also passed as report arguments to the
						// "TRANSFERT_TICKET_DEFAUT" report, rendered with "BROUILLON".
						case "compagnon/#/view-transfert":
							List<string> paramBarre = new List<string>();
							paramBarre.AddRange(chaineD[chaineD.Length - 2].Split(';'));
							OptionSaisieBarre optionBarre = new OptionSaisieBarre(paramBarre, TypeSaisie.Transfert, ctx.UserParams, ctx.Rights);
							CustomReports.CustomReport transfertReport = new CustomReports.CustomReport(ctx, "TRANSFERT_TICKET_DEFAUT");
							CustomReportOptions optionsBarre = new CustomReportOptions();
							_SetParamsBar(optionBarre.OptionsEdition, ref optionsBarre);
							CustomReportFormater transfert = transfertReport.BuildAndRender(ctx, null, optionsBarre, null, false, "BROUILLON", paramBarre.ToArray());

							if (imprimante.ToLower().IndexOf("pdf") >= 0)
							{
								// The temp path is added to file before rendering, so the finally
								// block deletes it even when the PDF render throws.
								string pathTransfert = Path.GetTempFileName();
								PDF pdfTransfert = new VReport.Renderer.PDF(transfert);
								file.Add(pathTransfert);
								filenames.Add(string.Format("{0} - {1} - {2}.pdf", transfert.GetSubName(), adresse, DateTime.Now.Ticks));

								pdfTransfert.Render(ctx.ProgressTraitment, ctx.UserParams, pathTransfert);
							}
							else
							{
								transfert.Print(imprimante);
							}
							break;
						case "showroom/#/view-eclatement":
						case "showroom/#/view-reeclatement":
						case "compagnon/#/view-command": // Commande calibre
						case "compagnon/#/view-command-ent":
							// Only the eclatement pages narrow the filter, to the single TmpModele
							// value taken from the URL. The two command pages keep the user's
							// filter.
							if (page == "showroom/#/view-eclatement" || page == "showroom/#/view-reeclatement")
							{
								filter.ExcludeAll("TmpModele");
								filter.Include("TmpModele", chaineD[chaineD.Length - 2]);
							}

							// The report is named by a user setting whose key is derived from
							// adresse. When that setting is empty, adresse itself is used as the
							// definition name.
							string reportName = ctx.UserParams.GetString(CustomReport.GetParamName(adresse));
							if (reportName == "")
								reportName = adresse;
							MetierDefinitions definition = MetierDefinitions.LoadFromDefinitions(ctx, reportName);

							if (definition == null || definition.GetDefinitionsNoDefinitions() == null)
							{
								throw new Exception(LoadPack.Translate(@"Le rapport ou l'analyse souhaité n'a pas été trouvé, n'aurait-il pas été effacé ?"));
							}

							// MiseEnPage definitions go through a managed report and Render.
							// CustomReport definitions are built with param and rendered like the
							// transfer ticket. Any other category produces nothing for this URL.
							switch (definition.GetDefinitionsCategory())
							{
								case MetierDefinitions.Category.MiseEnPage:
									VReportFormater f = new VReport.Formaters.PrintableFormater();
									ManagedReport.StepsCompute(ctx.ProgressTraitment, culture, f);
									ManagedReport mainReport = definition.CreateReport(ctx);

									if (mainReport == null)
									{
										throw new Exception(LoadPack.Translate(@"L'analyse souhaitée n'a pas été trouvée, n'aurait-elle pas été effacée ?"));
									}

									try
									{
										string xmlFilter = filter.XMLFilter;
										mainReport.SetFilters(filter);
										mainReport.RenderCulture = culture;

										// A MultiMoneyReportException is only logged, so that URL
										// yields no file. Any other failure, including one from
										// Render, is rethrown wrapped as a calculation error.
										try
										{
											string path = Render(ctx, mainReport, (PrintableFormater)f, null, imprimante);
											// Render returns an empty string when it printed
											// directly or computed no data. Only real paths are
											// attached.
											if (path != "")
											{
												file.Add(path);
												filenames.Add(string.Format("{0} - {1}.pdf", adresse, DateTime.Now.Ticks));
											}
										}
										catch (MultiMoneyReportException)
										{
											ctx.Logs.Info(LoadPack.Translate(@"L'analyse nécessite un envoi par monnaie"));
										}
									}
									catch (Exception e)
									{
										throw new Exception(LoadPack.Translate(@"Erreur lors du calcul de l'analyse"), e);
									}
									break;
								case MetierDefinitions.Category.CustomReport:

									CustomReport report = new CustomReport(ctx, definition.GetDefinitionsUID());
									var rep = report.BuildAndRender(ctx, null, null, null, false, "BROUILLON", param.ToArray());

									if (imprimante.ToLower().IndexOf("pdf") >= 0)
									{
										string path = Path.GetTempFileName();
										PDF pdf = new VReport.Renderer.PDF(rep);
										file.Add(path);
										filenames.Add(string.Format("{0} - {1} - {2}.pdf", rep.GetSubName(), adresse, DateTime.Now.Ticks));

										pdf.Render(ctx.ProgressTraitment, ctx.UserParams, path);
									}
									else
									{
										rep.Print(imprimante);
									}
									break;
							}
							break;

						default:
							continue;
					}
					// Sends one mail per URL to the current user. It is addressed by Username, and
					// file and filenames are index-aligned so each temp file gets its display
					// name.
					if (file.Count > 0)
					{
						UMessage mail = new UMessage();
						mail.Subject = "Auto impression PDF";
						mail.BigBody = UMessage.ConvertHtmlMsg("Voici les documents imprimés.");
						mail.SenderName = "Systeme";
						mail.AddRecipient(ctx.UserParams.Username);
						for (int i = 0; i < file.Count; i++)
						{
							mail.AddAttachment(UMessageAttachment.CreateFromFile(file[i], filenames[i]));
						}
						mail.Send(ctx);
					}
				}
				// Suppression de fichiers temporaires
				finally
				{
					// Runs after a mail, after an exception and after the default branch's
					// continue. No temp file outlives its URL.
					foreach (string f in file)
					{
						File.Delete(f);
					}
				}

				// A transfer URL ends the call, so any URLs listed after it are not processed.
				if (page == "compagnon/#/view-transfert")
					return true;
			}
			// Returns true when every URL has been handled; failures reach the caller only as
			// exceptions.
			return true;
		}

		/// <summary>
		/// Copies the four barcode-entry display options into the report options under the keys
		/// "crit", "code_modele", "lib_modele" and "tri". The enum values are stored as ints.
		/// </summary>
		private void _SetParamsBar(ParametrageEditionSaisieBarre ParamsBar, ref CustomReportOptions Opts)
		{
			Opts.Set("crit", (int)ParamsBar.AffichageCriteres);
			Opts.Set("code_modele", ParamsBar.AfficherCodeModele);
			Opts.Set("lib_modele", ParamsBar.AfficherLibelleModele);
			Opts.Set("tri", (int)ParamsBar.TriCriteres);
		}

		/// <summary>
		/// Computes the report into the formater, then forces print mode. In PDF mode it writes a
		/// file under a daemon temp name: Option 0 writes PDF, Option 1 writes CSV, and any other
		/// value writes nothing but still returns the path. Otherwise it prints to the named
		/// printer and returns an empty string.
		/// </summary>
		private string Render(ContexteReplicateur ctx, ManagedReport report, PrintableFormater pf, object monnaie, string imprimante, int Option = 0)
		{
			ManagedReport.MngReportArgs args = new ManagedReport.MngReportArgs(pf);
			// The report args are published as the progress context before Compute runs.
			ctx.ProgressTraitment.ContextData = args;

			VReport.ReportDatas.DataSet ds = report.Compute(ctx, args, ctx.ProgressTraitment.Stats);
			if (ds == null)
				return "";
			// Clears the preview, export and email bits and sets the printing bit, so the dataset
			// is rendered as a print job whatever options the report had.
			ds.Report.Options &= ~(ReportOptions.Apercu | ReportOptions.Export | ReportOptions.Email);
			ds.Report.Options |= ReportOptions.Impression;

			if (imprimante.ToLower().IndexOf("pdf") >= 0)
			{
				string path = ctx.Daemon.GetNewTmpFilename();

				try
				{
					switch (Option)
					{
						case 1:
							new VReport.Formaters.CSVFormater(path, ctx.UserParams).Render(pf);
							break;
						case 0:
							new PDF(pf).Render(ctx.ProgressTraitment, ctx.UserParams, path);
							break;
					}
				}
				catch (Exception e)
				{
					throw new Exception(LoadPack.Translate(@"Erreur lors du rendu de l'analyse"), e);
				}
				return path;
			}

			// Only reached for a real printer name; the empty return tells PostPrint there is
			// nothing to attach.
			PrintDocument doc = new PrintDocument(pf);
			doc.WindowsDocument.PrinterSettings.PrinterName = imprimante;
			doc.WindowsDocument.Print();

			return "";
		}

		/// <summary>
		/// Handles a comma-separated list of task numbers, skipping blanks after trimming. niveau 2
		/// sets Traite2 and any other value sets Traite. Each task is saved on its own, so an error
		/// mid-list leaves the earlier tasks already saved.
		/// </summary>
		[RestApi]
		[RestApiDoc("Modifie flag de traitement des tasks")]
		[return: RestApiDoc("Retournes vraies si le système n'a détecté aucune erreur")]
		public bool PostTask(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Numéros de tasks, séparer par une virgule")][RestApiParam(Location = ParamLocation.Data)] string noTasks, [RestApiDoc("traité")] bool flag, [RestApiDoc("Niveau de de flag")] int niveau = 1)
		{
			foreach (var noT in noTasks.Split(','))
			{
				string noTask = noT.Trim();
				if (noTask == "")
					continue;
				MetierTask task = MetierTask.LoadFromTask(ctx, noTask);
				if (niveau == 2)
					task.Traite2 = flag;
				else
					task.Traite = flag;
				task.DateModif = DateTime.Now;
				task.Sauvegarde(ctx);
			}
			return true;
		}

		/// <summary>
		/// Reads the WebConnect configuration that must already be stored in the session under
		/// "WebConnect.Cfg".
		/// </summary>
		protected WebConnectConfig GetCfg(WebServiceSession session)
		{
			return session.GetMandatoryData<WebConnectConfig>("WebConnect.Cfg");
		}

		/// <summary>
		/// UTC time when DicCategorieMiniFiches was last rebuilt. Being static, it is shared by all
		/// requests.
		/// </summary>
		private static DateTime? DateChangeFiche { get; set; } = null;

		#endregion

		[RestApi(AllowedConcurrentRequestsByToken = 0)]
		[RestApiDoc("Rechercher les informations sous forme me fiche")]
		[return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
		public InfoMiniFStock GetFiche(ContexteReplicateur ctx, WebServiceSession session,
			[RestApiDoc("Catégorie de la fiche demandé")] string categorie,
			[RestApiDoc("Code barre du produit")] string codeBarre = null,
			[RestApiDoc("Clé interne de l'article")] long? NoArticle = null,
			[RestApiDoc("Clé interne de la taille")] long? NoDispoTaille = null,
			[RestApiDoc(@"Clé de référence du magasin.
Le magasin du réplicateur est utilisé par défaut.")] long? NoMagasin = null,
			[RestApiDoc("Retourne les informations de recherche")] bool actifSelection = false
		)
		{

			// on prépare l'envoi de réponse.
			InfoMiniFStock info = new InfoMiniFStock();

			// Without an explicit store, the replicator's own store number is used.
			if (NoMagasin == null)
				NoMagasin = Convert.ToInt64(ctx.RepNoMagasin);

			// The barcode is trimmed, stripped of leading zeros and has its quotes doubled,
			// because it is inlined into SQL text. Example: " 00A'1 " becomes "A''1".
			if (codeBarre == null)
				codeBarre = "";
			else
				codeBarre = codeBarre.Trim().TrimStart('0').Replace("'", "''");

			// With PrologBase, a type-2 code equal to calcodage of the barcode replaces it,
			// re-escaped. When none is found, the normalized barcode is kept.
			if (ctx.UserParams.LocalComportement.ParamCodeBarres.PrologBase)
			{
				string code = (string)ctx.SQLReader($"SELECT code FROM code as c WHERE (c.type = 2 and c.code = calcodage('{codeBarre}'))");

				if (code != null && code != "")
					codeBarre = code.Replace("'", "''");
			}

			if (NoArticle == null)
				NoArticle = 0;

			if (NoDispoTaille == null)
				NoDispoTaille = 0;

			// With no barcode, article or size key there is nothing to look up, so an empty sheet
			// is returned before any query runs.
			if (codeBarre == "" && NoArticle == 0 && NoDispoTaille == 0)
				return info;


			// Vérification de la connection
			if (ctx.SqlConnection.State != ConnectionState.Open)
				throw new Exception("pas de connection");
			try
			{
				#region Mini Fiche

				// Store numbers of the receiving stores of the session's profile. The list goes
				// into the queries as an IN list and its count as nbMag.
				List<long> magSource = new List<long>();
				foreach (Magasin m in ctx.UserParams.SystemCache.Profils.GetByNo(session.NoProfil, true).GetMagasinsRecepteur(ctx.UserParams.SystemCache.Magasins))
				{
					magSource.Add(m.No);
				}

				// Rebuilds the category cache when it is empty or older than the last definition
				// change. A null on either side is replaced by the current time, so a null
				// DateChange makes any earlier DateChangeFiche trigger a rebuild on each call.
				if (DicCategorieMiniFiches == null || (DateChangeFiche ?? DateTime.UtcNow) < (MetierDefinitions.DateChange ?? DateTime.UtcNow))
				{
					DicCategorieMiniFiches = GetCategorieMiniFiches(ctx);
					DateChangeFiche = DateTime.UtcNow;
				}
				// An unknown category yields no lines, but sizes and criteria are still computed
				// below.
				if (DicCategorieMiniFiches.ContainsKey(categorie))
				{
					List<string> order = new List<string>();
					// Display settings keyed by field alias, with order keeping insertion order.
					// useAffichage collects every alias met, and both are written back only when
					// at least one line is found.
					Dictionary<string, InfoAffichage> dicAffichage = GetParametreAffichage(ctx, order);
					HashSet<string> useAffichage = new HashSet<string>();
					int nbMag = magSource.Count;

					CategorieMiniFiche cat = DicCategorieMiniFiches[categorie];

					bool oneRead = false;


					#region info de la réponse

					List<IMFSLine> listline = new List<IMFSLine>();
					List<KeyValuePair<IMFSLine, ChampMiniFiche>> listousgroupe = new List<KeyValuePair<IMFSLine, ChampMiniFiche>>();


					// cat.Where is formatted first with {0} store, {1} barcode, {2} article, {3}
					// size key, {4} receiving-store IN list and {5} their count. The result
					// becomes {0} of cat.Requete, which receives the same six values as {1} to
					// {6}.
					ctx.SQLReader(string.Format(cat.Requete, string.Format(cat.Where, NoMagasin, codeBarre, NoArticle, NoDispoTaille, StringSQL.GenerationIN(magSource), nbMag), NoMagasin, codeBarre, NoArticle, NoDispoTaille, StringSQL.GenerationIN(magSource), nbMag), 12, 50, 50, (result) =>
					{
						oneRead = true;

						// The "Format" display entry is registered, inactive, on the first row
						// only.
						if (!dicAffichage.ContainsKey("Format"))
						{
							dicAffichage.Add("Format", new InfoAffichage() { Actif = false, Titre = "Format commande" });
							order.Add("Format");
						}

						// libelle, no_article and code are read without checks. The other columns
						// are optional and are read only when their ordinal is not negative.
						int indexLibelle = result.DataReader.GetOrdinal("libelle");
						int indexComp = result.DataReader.GetOrdinal("complement");
						int indexCde = result.DataReader.GetOrdinal("cde");
						int indexPrix = result.DataReader.GetOrdinal("prix");
						int indexPrixAchat = result.DataReader.GetOrdinal("prix_achat");
						int indexDernierePrixAchat = result.DataReader.GetOrdinal("prix_dernier_achat");
						int indexDateDernierePrixAchat = result.DataReader.GetOrdinal("prix_date_dernier_achat");
						int indexPrixDernierFAchat = result.DataReader.GetOrdinal("prix_dernier_fac_achat");
						int indexDernierPrixFAchat = result.DataReader.GetOrdinal("prix_date_der_fac_achat");
						int indexPrixMemoire = result.DataReader.GetOrdinal("prix_memoire");
						int indexDateMemoire = result.DataReader.GetOrdinal("date_memoire");
						int indexPrixPromo = result.DataReader.GetOrdinal("prix_promo");
						int indexNoArticle = result.DataReader.GetOrdinal("no_article");
						int indexRef = result.DataReader.GetOrdinal("code");

						IMFSLine l1 = new IMFSLine();

						l1.No_article = result.DataReader.GetInt64(indexNoArticle);
						l1.reference = result.DataReader.GetString(indexRef);
						// The label always ends with a space and the complement is prefixed by
						// another, so "Chemise" and "bleu" give "Chemise  bleu".
						l1.titre = result.DataReader.GetString(indexLibelle) + " ";

						if (indexComp >= 0)
						{
							if (!result.DataReader.IsDBNull(indexComp))
								l1.titre += " " + result.DataReader.GetString(indexComp);
						}


						if (indexCde >= 0)
						{
							if (result.DataReader.IsDBNull(indexCde))
								l1.commande = null;
							else
								l1.commande = result.DataReader.GetInt64(indexCde);
						}

						// Tarifs
						if (indexPrix >= 0)
						{
							if (result.DataReader.IsDBNull(indexPrix))
								l1.prix = null;
							else
								l1.prix = result.DataReader.GetDecimal(indexPrix);
						}

						if (indexPrixAchat >= 0)
						{
							if (result.DataReader.IsDBNull(indexPrixAchat))
								l1.prix_achat = null;
							else
								l1.prix_achat = result.DataReader.GetDecimal(indexPrixAchat);
						}

						if (indexDernierePrixAchat >= 0)
						{
							if (result.DataReader.IsDBNull(indexDernierePrixAchat))
								l1.prix_dernier_achat = null;
							else
								l1.prix_dernier_achat = result.DataReader.GetDecimal(indexDernierePrixAchat);
						}

						if (indexDateDernierePrixAchat >= 0)
						{
							if (result.DataReader.IsDBNull(indexDateDernierePrixAchat))
								l1.date_dernieres_prix_achat = null;
							else
								l1.date_dernieres_prix_achat = result.DataReader.GetDateTime(indexDateDernierePrixAchat);
						}

						if (indexPrixDernierFAchat >= 0)
						{
							if (result.DataReader.IsDBNull(indexPrixDernierFAchat))
								l1.prix_dern_fac_achat = null;
							else
								l1.prix_dern_fac_achat = result.DataReader.GetDecimal(indexPrixDernierFAchat);
						}

						if (indexDernierPrixFAchat >= 0)
						{
							if (result.DataReader.IsDBNull(indexDernierPrixFAchat))
								l1.date_der_fac_achat = null;
							else
								l1.date_der_fac_achat = result.DataReader.GetDateTime(indexDernierPrixFAchat);
						}

						if (indexPrixMemoire >= 0)
						{
							if (result.DataReader.IsDBNull(indexPrixMemoire))
								l1.prix_memoire = null;
							else
								l1.prix_memoire = result.DataReader.GetDecimal(indexPrixMemoire);
						}

						if (indexDateMemoire >= 0)
						{
							if (result.DataReader.IsDBNull(indexDateMemoire))
								l1.date_memoire = null;
							else
								l1.date_memoire = result.DataReader.GetDateTime(indexDateMemoire);
						}

						if (indexPrixPromo >= 0)
						{
							if (result.DataReader.IsDBNull(indexPrixPromo))
								l1.prix_promo = null;
							else
								l1.prix_promo = result.DataReader.GetDecimal(indexPrixPromo);
						}

						listline.Add(l1);
						// First pass over the fields: a displayed field may set the line format. A
						// non-reference field grouped as Eclatement reads its Valeurs columns as
						// decimals into a single group. It replaces l1.Groups, so the last such
						// field wins, and a read error logs and leaves the values empty.
						foreach (ChampMiniFiche d in cat.Champs)
						{
							bool display = isAffichage(ctx, d, dicAffichage, useAffichage, order);
							if (display)
							{
								_FormatGeneral(l1, d, result);
							}

							if (!d.Reference && d.Groups == GroupChampMiniFiche.Eclatement)
							{
								IMFSGroup group = new IMFSGroup();
								group.alias = d.Alias;
								group.content = new IMFSGroupContent();
								group.content.values = new List<decimal?>(d.Valeurs.Length);
								group.content.type = d.ConfigValeurs.TypeResult;
								try
								{
									for (int i = 0; i < d.Valeurs.Length; i++)
									{
										if (result.DataReader.IsDBNull(d.Valeurs[i]))
										{
											group.content.values.Add(null);
										}
										else
										{
											group.content.values.Add(result.DataReader.GetDecimal(d.Valeurs[i]));
										}
									}
								}
								catch (Exception e)
								{
									ctx.Logs.Error(e);
									group.content.values = new List<decimal?>();
								}

								l1.Groups = new IMFSGroups();
								l1.Groups.lines = new[] { group };
							}
						}

						// Reference fields are queued for their own group query whether or not
						// they are displayed. When displayed, they also set the format and copy
						// column indexData as the line's sort data.
						foreach (ChampMiniFiche d in cat.Champs)
						{
							if (d.Reference)
							{
								bool display = isAffichage(ctx, d, dicAffichage, useAffichage, order);
								if (display)
								{
									_FormatGeneral(l1, d, result);
									if (d.indexData >= 0)
										l1.data = result.DataReader[d.indexData].ToString();
								}
								listousgroupe.Add(new KeyValuePair<IMFSLine, ChampMiniFiche>(l1, d));
							}
						}

					});

					// Each queued line and field pair runs the field's group query with the same
					// placeholder scheme, producing one group per row. oneRead is reset so the
					// first row resolves the column ordinals.
					foreach (var item in listousgroupe)
					{
						oneRead = false;
						int indexLibelle = -1, indexData = -1, indexFormat = -1, indexReference = -1;

						bool donneesDif = false;
						string oldData = null;

						List<IMFSGroup> listIMFSGroup = new List<IMFSGroup>();

						ctx.SQLReader(string.Format(item.Value.Groups.Requete, string.Format(item.Value.Groups.Where, NoMagasin, codeBarre, NoArticle, NoDispoTaille, StringSQL.GenerationIN(magSource), nbMag), NoMagasin, codeBarre, NoArticle, NoDispoTaille, StringSQL.GenerationIN(magSource), nbMag), (result) =>
						{
							IMFSGroup group = new IMFSGroup();
							group.content = new IMFSGroupContent();

							listIMFSGroup.Add(group);

							// Only the first group receives the alias. The "data" and "format"
							// columns are optional: a failed lookup is logged and leaves the index
							// at -1.
							if (!oneRead) // Pré_lecture
							{
								oneRead = true;
								if (item.Value.Groups.indexGroup >= 0)
									group.alias = result.DataReader.GetString(item.Value.Groups.indexGroup);
								indexLibelle = result.DataReader.GetOrdinal(item.Value.Groups.LibeleAffichage);
								try
								{
									indexData = result.DataReader.GetOrdinal("data");
								}
								catch (Exception e)
								{
									ctx.Logs.Info(e);
								}
								try
								{
									indexFormat = result.DataReader.GetOrdinal("format");
								}
								catch (Exception e)
								{
									ctx.Logs.Info(e);
								}
							}
							// Capacity is the value count plus one; a field with no Valeurs gets a
							// single null value.
							group.content.values = new List<decimal?>(item.Value.Valeurs.Length + 1);

							// donneesDif becomes true as soon as a row's data differs from the previous row's
							donneesDif |= indexData == -1 ? false :
								(oldData != null && (oldData != "" && !result.DataReader.IsDBNull(indexData) && oldData != result.DataReader.GetString(indexData)));
							// oldData keeps the last non-null data value. Rows with data "A", "A",
							// "B" leave donneesDif false through the second row and true from the
							// third. An empty oldData never counts as a difference.
							if (indexData >= 0 && !result.DataReader.IsDBNull(indexData))
								oldData = result.DataReader.GetString(indexData);

							if (indexLibelle >= 0)
							{
								if (result.DataReader.IsDBNull(indexLibelle))
									group.titre = null;
								else
									group.titre = result.DataReader.GetString(indexLibelle);
							}

							group.content.type = item.Value.ConfigValeurs.TypeResult;

							if (item.Value.Valeurs.Length > 0)
							{
								for (int i = 0; i < item.Value.Valeurs.Length; i++)
								{
									if (result.DataReader.IsDBNull(item.Value.Valeurs[i]))
									{
										group.content.values.Add(null);
									}
									else
									{
										group.content.values.Add(result.DataReader.GetDecimal(item.Value.Valeurs[i]));
									}
								}
							}
							else
							{
								group.content.values.Add(null);
							}
							// Once rows differ, this row and all later ones get no value and no
							// format, while earlier groups keep theirs.
							if (donneesDif)
								group.value = null;
							else
							{
								if (indexFormat >= 0)
									group.content.format = result.DataReader.GetString(indexFormat);
								else
									group.content.format = item.Value.ConfigValeurs.Format;
								if (indexData >= 0)
								{
									if (result.DataReader.IsDBNull(indexData))
										group.value = null;
									else
									{
										group.value = result.DataReader.GetString(indexData);
									}
								}
							}
						});

						// Groups are attached when rows differ or the field does not ask for
						// differences only. Otherwise a line without data is dropped from the
						// result unless the field forces its display.
						if (donneesDif || !item.Value.Groups.IsDiffOnly)
						{
							item.Key.Groups = new IMFSGroups();
							item.Key.Groups.lines = listIMFSGroup.ToArray();
						}
						else if (item.Key.data == "" || item.Key.data == null)
						{
							if (!item.Value.ForceAffichage)
								listline.Remove(item.Key);
						}
					}

					// Lines with null data come first, ordered by reference among themselves; the
					// rest follow ordered by data. Example: data null/ref "B", null/ref "A", "X"
					// sorts as A, B, X.
					listline.Sort((f, s) =>
					{
						if (f.data == s.data && f.data == null)
							return f.reference.CompareTo(s.reference);

						if (f.data == null)
							return -1;
						if (s.data == null)
							return 1;
						return f.data.CompareTo(s.data);
					});


					info.infoLines = listline.ToArray();

					#endregion
					// Display settings are saved only when the sheet has lines.
					if (info.infoLines != null && info.infoLines.Length > 0)
					{
						SetParametreAffichage(ctx, dicAffichage, useAffichage, order);
					}
				}

				#endregion

				// With actifSelection set, only the search lines are returned, without sizes or
				// criteria.
				if (!actifSelection)
				{
					#region taille
					List<tailleDispo> tailles = new List<tailleDispo>();
					// Lists the size labels of the product's model, excluding '.', '?' and empty
					// labels. {0} becomes the union of the critmod keys reached from the article,
					// the size key and the barcode. The text ends with an open "no_modele IN("
					// that where closes.
					string reqTailleBase = "SELECT distinct lt.libelle, lt.no_libtaille, (SELECT COALESCE(code, '') FROM code LEST JOIN critcode as cc USING(no_code) WHERE cc.no_libtaille = lt.no_libtaille and cc.no_critmod IN({0})  and type != 2 ORDER BY type desc limit 1),  (SELECT COALESCE(no_dispotaille, 0) FROM critcode as cc WHERE cc.no_libtaille = lt.no_libtaille and cc.no_critmod IN({0})  limit 1) FROM libtaille as lt LEFT JOIN dispotaille as dp USING(no_libtaille) LEFT JOIN critmod USING(no_critmod)" +
						"WHERE lt.quarantaine = 0 and lt.libelle != '.' and lt.libelle != '?' and lt.libelle != '' and dp.no_dispotaille is not null " +
						" and no_modele IN(";
					reqTailleBase = string.Format(reqTailleBase,
						"SELECT no_critmod FROM article WHERE no_article = " + NoArticle + " UNION " +
						"SELECT no_critmod FROM dispotaille WHERE no_dispotaille = " + NoDispoTaille + " UNION " +
						" SELECT no_critmod FROM code LEFT JOIN critcode USING(no_code) WHERE code = '" + codeBarre + "'"
						);

					// The model is picked from the barcode first, then the article, then the size
					// key. Each branch carries the closing parenthesis for the IN clause.
					string where = "";
					if (codeBarre != "")
					{
						where = "SELECT no_modele FROM code LEFT JOIN critcode USING(no_code) LEFT JOIN critmod USING(no_critmod) WHERE code = '" + codeBarre + "')";
					}
					else if (NoArticle != 0)
					{
						where = "SELECT no_modele FROM article LEFT JOIN critmod USING(no_critmod) WHERE no_article = " + NoArticle + ")";
					}
					else if (NoDispoTaille != 0)
					{
						where = "SELECT no_modele FROM dispotaille LEFT JOIN critmod USING(no_critmod) WHERE no_dispotaille = " + NoDispoTaille + ")";
					}

					ctx.SQLReader((reqTailleBase + where), (result) =>
					{
						tailles.Add(new tailleDispo()
						{
							libelle = result.DataReader.GetString(0),
							no_libtaille = result.DataReader.GetInt64(1),
							reference = result.DataReader.GetString(2),
							no_dispotaile = result.DataReader.GetInt64(3)
						});
					}
					);
					// Sizes are sorted by label.
					tailles.Sort((v1, v2) => v1.libelle.CompareTo(v2.libelle));
					info.TailleDispo = tailles;
					#endregion


					#region Criteres

					// Expression used as the level1 criterion column, both in the select list and
					// in the ordering.
					string col = GetNiveau(ctx);

					List<infocritere> infoCriteres = new List<infocritere>();

					// st is the best of three stock states: 3 for stock in the requested store, 2
					// for stock in another receiving store, 1 for a pending order in the receiving
					// stores. It is 0 when none apply.
					string reqCritBase = "SELECT distinct " + col + " AS level1, lt.libelle, d.no_dispotaille, (SELECT min(code) FROM code LEFT JOIN critcode as cc using(no_code) WHERE cc.no_dispotaille = d.no_dispotaille ) AS code, c.no_critmod, " +
						"COALESCE((SELECT max(type) FROM (" +
						$"(SELECT 3 as type FROM article as a WHERE a.no_magasin = {NoMagasin} and a.no_libtaille = d.no_libtaille and a.no_critmod = d.no_critmod and a.stock > 0 limit 1) UNION " +
						$"(SELECT 2 as type FROM article as a WHERE a.no_magasin IN({StringSQL.GenerationIN(magSource)}) and a.no_magasin != {NoMagasin} and a.no_libtaille = d.no_libtaille and a.no_critmod = d.no_critmod and a.stock > 0 limit 1) UNION " +
						$"(SELECT 1  as type FROM article as a WHERE a.no_magasin IN({StringSQL.GenerationIN(magSource)}) and a.no_libtaille = d.no_libtaille and a.no_critmod = d.no_critmod and a.cde > 0 limit 1)) as st) , 0) AS st " +
						"FROM critmod as c " +
						"LEFT JOIN niveau1 as n1 USING(no_niveau1) LEFT JOIN niveau2 as n2 USING(no_niveau2) LEFT JOIN niveau3 as n3 USING(no_niveau3) LEFT JOIN niveau4 as n4 USING(no_niveau4) " +
						"LEFT JOIN dispotaille as d USING(no_critmod) LEFT JOIN libtaille as lt USING(no_libtaille) " +
						"WHERE lt.quarantaine = 0 and lt.libelle != '.' and lt.libelle != '?' and lt.libelle != '' and no_modele IN(";

					ctx.SQLReader(reqCritBase + where + " ORDER BY " + col + ", lt.libelle ", (result) =>
					{
						int n = result.DataReader.GetOrdinal("level1");
						int m = result.DataReader.GetOrdinal("libelle");
						int d = result.DataReader.GetOrdinal("no_dispotaille");
						int c = result.DataReader.GetOrdinal("code");
						int cm = result.DataReader.GetOrdinal("no_critmod");
						int s = result.DataReader.GetOrdinal("st");

						infocritere infcritere = new infocritere();
						infcritere.critere = result.DataReader.GetString(n);
						infcritere.libelle = result.DataReader.GetString(m);
						infcritere.no_critmod = result.DataReader.GetInt64(cm);
						infcritere.status = result.DataReader.GetInt64(s);
						infoCriteres.Add(infcritere);
					});

					info.InfoCriteres = infoCriteres;
					#endregion
				}
			}
			catch (Exception e)
			{
				ctx.Logs.Error(e);
			}
			return info;
		}

		/// <summary>
		/// A field failing its condition is hidden and leaves the settings untouched. Otherwise its
		/// alias is registered, defaulting to active only when the field ignores display settings,
		/// its title is refreshed and the alias is recorded as used. It shows when it ignores the
		/// settings or its entry is active.
		/// </summary>
		private bool isAffichage(ContexteReplicateur ctx, ChampMiniFiche d, Dictionary<string, InfoAffichage> dicAffichage, HashSet<string> useAffichage, List<string> order)
		{
			bool display = true;

			display &= IsCondition(ctx, d);
			if (!display)
				return false;
			if (!dicAffichage.ContainsKey(d.Alias))
			{
				dicAffichage.Add(d.Alias, new InfoAffichage() { Actif = d.IgnoreLeParamtrageAffichage, Titre = d.Titre });
				order.Add(d.Alias);
			}
			else
			{
				dicAffichage[d.Alias].Titre = d.Titre;
			}
			display &= d.IgnoreLeParamtrageAffichage || dicAffichage[d.Alias].Actif;

			if (!useAffichage.Contains(d.Alias))
				useAffichage.Add(d.Alias);

			return display;
		}

		/// <summary>
		/// Only a field with a format column sets the line format, so later fields overwrite
		/// earlier ones.
		/// </summary>
		private void _FormatGeneral(IMFSLine l1, ChampMiniFiche d, SQLReaderResult data)
		{
			if (d.indexFormat >= 0)
			{
				l1.format = data.DataReader.GetString(d.indexFormat);
			}
		}
	}
}

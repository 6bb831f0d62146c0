using EmbeddedHttpServer;
using EmbeddedHttpServer.Exceptions;
using piu_GestionStock.Metier.BaseSetup.CommonApi.Models;
using static piu_Referencier.Importateur.IModeleNew;
using TemplateObjet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WebServiceCore.RestApi;
using RepCommon;
using WebServiceCore.SQL;
using System.Security.Principal;
using RepDaemon;
using System.Net.Mail;
using ManagedReports;
using ManagedReports.PadEditorWindow;
using System.Runtime.Serialization.Formatters;
using NetworkLayer.Metier;
using RepGestionSQL;
using piu_GestionStock.Metier.Controles.Services.General;
using AutreTemplates.Ventes;
using RepCommon.Commun;
using RepGestionBase.Configuration.ClassProp;
using TemplateObjet.XmlObjet;
using RepGestionBase;
using LoadResources;
using piu_Referencier.Metier.Articles;
using piu_Systeme.Metier.MotPasse;
using RepGestionBase.Configuration;
using piu_Ventes.Metier.Reunion;
using ApiPolaris.CommonApi.Models;
using TemplateObjet.API;
using EmbeddedHttpServer.Sessions;
using piu_GestionStock.Metier.BaseSetup.Fournisseurs;
using piu_GestionStock.Metier.Mouvement.Barre;
using RepGestionBase.ConfigurationStandard;
using RepGestionBase.Browse;
using piu_Ventes.Metier.Publipostage;
using PlugIns;
using RepGestionBase.ServerSideScript;
using piu_GestionStock.Metier.BaseSetup;
using piu_GestionStock.Metier.IServices;
using piu_GestionStock.Metier.BaseSetup.Clients;
using WebServiceCore.RestApi.Filters;
using piu_GestionStock.Metier.Controles.ReglementAutomatique;
using System.Linq.Expressions;
using piu_Referencier.Metier.Liens.Fonctions;
using AutreTemplates.GestionStock.BaseSetup.Articles.GammeCouleurTaille;
using piu_Referencier.Importateur;
using piu_Referencier.Importateur.IModeleNew11;
using piu_Referencier.Importateur.ImportDynamique;
using System.Web;
using System.Data.SqlClient;
using piu_GestionStock.Metier.Articles.Modeles;

namespace ApiPolaris.CommonApi
{
	public partial class Query : IRestAPI
	{
#if LEGACY_BROWSE_READERS // older GetBrowse/GetFiche readers, used nowhere (their other partial half is absent)
		private sealed partial class BrowseLecteur {
			internal void LireLigne (SQLReaderResult  data) {
				try {
				int a = done;
				done = a + 1;
				if (a < todo) {
				Pageligne b = new Pageligne();
				List<string>  c = new List <string> ();
				StructureModele i;
				bool m;
				int r, s, x, y;
				// Each structure column adds a fixed run of cells: code, the enabled levels and
				// categories, criterion, model, season, then the enabled properties. The count
				// must match the column headers built from the same user parameters.
				foreach ( ClassJson  e in cat.ClassJsons ) {
					if (e.Type == "IModeleNew.StructureModele") {
						i = SerializableJSON <StructureModele >.LoadFromJSON (data.DataReader.GetString(data.DataReader.GetOrdinal( e.Alias)));
						c.Add(i.Code_Modele?.ToUpper ());
						// A level or category is shown unless its user parameter is -1. Disabled
						// ones add no cell at all, so they must not be written as "".
						for (r = 1; r <= 4; r++) {
							if (ctx.UserParams.GetInt32("ParamsClassUseNiv" + r.ToString ()) != -1) {
								if (r == 1) {
									c.Add(FormatString.StylePrenom(i.Niveau1.LibellePolaris ?? ""));
								} else if (r == 2) {
									c.Add(FormatString.StylePrenom(i.Niveau2.LibellePolaris ?? ""));
								} else if (r == 3) {
									c.Add(FormatString.StylePrenom(i.Niveau3.LibellePolaris ?? ""));
								} else if (r == 4) {
									c.Add(FormatString.StylePrenom(i.Niveau4.LibellePolaris ?? ""));
								}
							}
						}
						for (s = 1; s <= 4; s++) {
							if (ctx.UserParams.GetInt32("ParamsClassUseCat" + s.ToString ()) != -1) {
								if (s == 1) {
									c.Add(FormatString.StylePrenom(i.Categorie1.LibellePolaris ?? ""));
								} else if (s == 2) {
									c.Add(FormatString.StylePrenom(i.Categorie2.LibellePolaris ?? ""));
								} else if (s == 3) {
									c.Add(FormatString.StylePrenom(i.Categorie3.LibellePolaris ?? ""));
								} else if (s == 4) {
									c.Add(FormatString.StylePrenom(i.Categorie4.LibellePolaris ?? ""));
								}
							}
						}
						c.Add(i.LibelleCritere ?? "");
						c.Add(i.LibelleModele ?? "");
						c.Add(FormatString.StylePrenom(i.Saison.LibellePolaris ?? ""));
						// m picks the parameter prefix: false reads the "ParamsCrit…" keys for the
						// 40 criterion properties, true reads the "ParamsMod…" keys for the 60
						// model properties.
						m = false;
						if (i.ProprieteCritmod == null) {
							i.ProprieteCritmod = new string[ 0 ];
						}
						for (x = 1; x <= 40; x++) {
							if (ctx.UserParams.GetInt32("Params" + (m ? "Mod" : "Crit") + "UsePropriete" + x.ToString ()) != -1) {
								// Type 7 properties are multi-line text. Both CRLF and LF become
								// <br/>. CRLF is replaced first so it does not give two breaks.
								if (ctx.UserParams.GetInt32("Params" + (m ? "Mod" : "Crit") + "TypePropriete" + x.ToString ()) == 7) {
									// Arrays shorter than the enabled property number are padded
									// with "" so later cells keep their position.
									if (i.ProprieteCritmod.Length >= x) {
										c.Add((i.ProprieteCritmod[x - 1] ?? "").Replace("\r\n", "<br/>").Replace("\n", "<br/>"));
									} else {
										c.Add("");
									}
								} else {
									if (i.ProprieteCritmod.Length >= x) {
										c.Add(i.ProprieteCritmod[x - 1] ?? "");
									} else {
										c.Add("");
									}
								}
							}
						}
						m = true;
						if (i.ProprieteModele == null) {
							i.ProprieteModele = new string[ 0 ];
						}
						for (y = 1; y <= 60; y++) {
							if (ctx.UserParams.GetInt32("Params" + (m ? "Mod" : "Crit") + "UsePropriete" + y.ToString ()) != -1) {
								if (ctx.UserParams.GetInt32("Params" + (m ? "Mod" : "Crit") + "TypePropriete" + y.ToString ()) == 7) {
									if (i.ProprieteModele.Length >= y) {
										c.Add((i.ProprieteModele[y - 1] ?? "").Replace("\r\n", "<br/>").Replace("\n", "<br/>"));
									} else {
										c.Add("");
									}
								} else {
									if (i.ProprieteModele.Length >= y) {
										c.Add(i.ProprieteModele[y - 1] ?? "");
									} else {
										c.Add("");
									}
								}
							}
						}
					}else {
					  ctx.Logs.Warning("ClassJson non supporté : " + e.Type );
					}
				}
				// Ordinals and visibility are resolved on the first row only and stored on the
				// shared column objects, which every later row reuses.
				if (oneRead == false) {
					oneRead = true;
					try {
						if ((cat.AliasNo != null) && cat.AliasNo != "") {
							aliasno = data.DataReader.GetOrdinal(cat.AliasNo);
						}
					}catch ( Exception  ex2 ) {
						ctx.Logs.Warning("GetBrowse AliasNo : " + ex2.Message );
					}
					// Any column whose alias is missing, or whose condition check throws, pushes
					// -2 into autreChamp and logs a warning. The row loop still continues.
					foreach ( ColonneBrowse  e in catcolonne ) {
						if (e.IndexAlias == -1) {
							try {
								e.IndexAlias = data.DataReader.GetOrdinal(e.Alias);
							}catch ( Exception  ex3 ) {
								autreChamp.Add(-2);
								ctx.Logs.Warning("GetBrowse1 " + e.Alias + " : " + ex3.Message );
							}
						}
						try {
							// A column whose condition fails gets IndexAlias -1, so it is skipped
							// on every row even though its field was found.
							if (query.IsCondition(ctx, e) == false) {
								e.IndexAlias = -1;
							}
						}catch ( Exception  ex4 ) {
							autreChamp.Add(-2);
							ctx.Logs.Warning("GetBrowse " + e.Alias + " : " + ex4.Message );
						}
						// Index numbers only the visible columns, consecutively from cptindex.
						if (e.IndexAlias >= 0) {
							e.Index = cptindex;
							cptindex = cptindex + 1;
						}
					}
				}
				if (aliasno >= 0) {
					b.No = data.DataReader.GetString(aliasno);
				}
				foreach ( ColonneBrowse  e in catcolonne ) {
					if (e.IndexAlias >= 0) {
						// When no format is set, it is inferred once from the first non-blank
						// value's type and kept for all later rows.
						if (((e.Format == null) || e.Format == "") && !data.DataReader.IsDBNull(e.IndexAlias.Value)) {
							object value = data.DataReader.GetValue(e.IndexAlias.Value);
							if ((value is short) || (value is int)) {
								e.Format = "entier";
							}else if (value is long) {
								e.Format = "normal";
							}else if ((value is decimal) || (value is double) || (value is float)) {
								e.Format = "decimal";
							}else {
								e.Format = "string";
							}
						}
						try {
							// NULL always yields "", whatever the format.
							if (data.DataReader.IsDBNull(e.IndexAlias.Value)) {
								c.Add("");
							}else {
								string pf= e.Format;
								if (pf == "variation") {
										decimal sp= data.DataReader.GetDecimal(e.IndexAlias.Value);
										// A variation of zero shows "~". Positive values get an
										// explicit "+". With current-culture percent formatting,
										// 0.125 gives "+12.50 %" (exact form depends on culture).
										if (sp == decimal.Zero) {
											c.Add("~");
										} else {
											c.Add((((sp) > (decimal.Zero)) ? ("+") : ("")) + string.Format("{0:p}", sp));
										}
								}else if (pf == "%") {
										c.Add(string.Format("{0:p}", data.DataReader.GetDecimal(e.IndexAlias.Value)));
								}else if (pf == "decimal0") {
										decimal sq= data.DataReader.GetDecimal(e.IndexAlias.Value);
										// For decimal0, entier, decimal and coef, a zero value
										// shows as an empty cell rather than 0.
										if (sq == decimal.Zero) {
											c.Add("");
										} else {
											c.Add(string.Format("{0:n0}", sq));
										}
								}else if (pf == "entierautovisible" || pf == "entier") {
										long to= data.DataReader.GetInt64(e.IndexAlias.Value);
										if (to == 0) {
											c.Add("");
										} else {
											c.Add(string.Format("{0:n0}", to));
										}
								}else if (pf == "decimal") {
										decimal tt= data.DataReader.GetDecimal(e.IndexAlias.Value);
										if (tt == decimal.Zero) {
											c.Add("");
										} else {
											c.Add(string.Format("{0:n2}", tt));
										}
								}else if (pf == "coef") {
										decimal @add= data.DataReader.GetDecimal(e.IndexAlias.Value);
										if (@add == decimal.Zero) {
											c.Add("");
										} else {
											c.Add(string.Format("{0:n4}", @add));
										}
								}else if (pf == "date") {
										// The value is read as a string first, and only strings
										// longer than 9 characters are treated as a full date.
										// Shorter ones show blank.
										string akg= data.DataReader.GetString(e.IndexAlias.Value);
										if ((akg != null) && (akg.Length) > 9) {
											c.Add(data.DataReader.GetDateTime(e.IndexAlias.Value).ToString("d"));
										} else {
											c.Add("");
										}
								}else if (pf == "lower") {
										c.Add(data.DataReader.GetString(e.IndexAlias.Value)?.ToLower());
								}else if (pf == "initcap") {
										c.Add(FormatString.StylePrenom(data.DataReader.GetString(e.IndexAlias.Value) ?? ""));
								}else if (pf == "firstcap") {
										c.Add(FormatString.UcFirst(data.DataReader.GetString(e.IndexAlias.Value) ?? ""));
								}else if (pf == "upper") {
										c.Add(data.DataReader.GetString(e.IndexAlias.Value)?.ToUpper());
								}else if (pf == "vardate") {
										string ake= data.DataReader.GetString(e.IndexAlias.Value);
										if ((ake != null) && (ake.Length) > 9) {
											c.Add(StringSQL.FromSQLDateTime(ake).ToString("yyyy-MM-dd"));
										} else {
											c.Add("");
										}
								}else if (pf == "datetime" || pf == "time") {
										string akh= data.DataReader.GetString(e.IndexAlias.Value);
										if ((akh != null) && (akh.Length) > 9) {
											c.Add(data.DataReader.GetDateTime(e.IndexAlias.Value).ToString("o"));
										} else {
											c.Add("");
										}
								}else if (pf == "majlimitesessionbarreent") {
										// A closed bar session always shows "-1", whatever the
										// column value. Here the session number comes from the
										// row's No.
										if ((b.No != null) && MetierBarre.GetBarreClotureTermine(Convert.ToInt64(b.No))) {
											c.Add("-1");
										} else {
											string aki= data.DataReader.GetString(e.IndexAlias.Value)?.Trim();
											c.Add(aki);
										}
								}else if (pf == "majlimitesessionnobarreent") {
										// This variant takes the session number from the
										// no_barreent column, so the row needs no No. A NULL there
										// skips the closure check.
										int no = data.DataReader.GetOrdinal("no_barreent");
										long? on = null;
										if (!data.DataReader.IsDBNull(no)) on = data.DataReader.GetInt64(no);
										if (on.HasValue && MetierBarre.GetBarreClotureTermine(on.Value)) {
											c.Add("-1");
										} else {
											string akj= data.DataReader.GetString(e.IndexAlias.Value)?.Trim();
											c.Add(akj);
										}
								}else if (pf == "crontask") {
										// A NULL entry name is looked up as "none". An unknown
										// task shows the translated "Inconnue".
										PluginCronTache tache= PluginManager.DefaultManager.SearchCronTaskByEntryName(data.DataReader.GetString(e.IndexAlias.Value)??"none");
										if (tache != null) {
											c.Add(tache.Name);
										}else {
											c.Add(LoadPack.Translate("Inconnue"));
										}
								}else if (pf == "string" || pf == "normal") {
										string akk= data.DataReader.GetString(e.IndexAlias.Value)?.Trim();
										c.Add(akk);
								}else {
										// DicEnum is shared, so lookups and inserts are locked. A
										// type that cannot be found is cached as null, so the
										// assembly search runs only once per format.
										lock (DicEnum) {
										if (e.Format == null) {
												string akn= data.DataReader.GetString(e.IndexAlias.Value)?.Trim();
												c.Add(akn);
										} else {
										if (!DicEnum.ContainsKey(e.Format)) {
												// Lookup order: Type.GetType ignoring case, then the
												// calling assembly ignoring case, then each
												// referenced assembly with case-sensitive matching,
												// stopping at the first hit.
												Type ako= Type.GetType(e.Format, false, true);
												if (ako == null) {
													ako = Assembly.GetCallingAssembly().GetType(e.Format, false, true);
													if (ako == null) {
														AssemblyName[] akp= Assembly.GetCallingAssembly().GetReferencedAssemblies();
														a = 0;
														while (a <akp.Length ) {
															Assembly akq= Assembly.Load(akp[a]);
															if (akq != null) {
																ako = akq.GetType(e.Format, false, false);
																if (ako != null) {
																	break;
																}
															}
															a = a + 1;
														}
													}
												}
												DicEnum.Add(e.Format, ako);
										}
										if (DicEnum[e.Format] != null) {
												// Only the text before the first '-' of the enum
												// description is shown.
												c.Add(EnumDescription.ReturnDescription(EnumDescription.ReturnDescription(DicEnum[e.Format], data.DataReader.GetInt32(e.IndexAlias.Value))).Split(new char[]{'-'})[ 0 ]);
										}else {
												string akr= data.DataReader.GetString(e.IndexAlias.Value)?.Trim();
												c.Add(akr);
										}
										}
										}
								}
							}
						}catch ( Exception ex4 ) {
							ctx.Logs.Warning(tempquery );
							ctx.Logs.Warning("Colonne " + e.Alias + " : " + ex4.Message );
							// A failing column still adds "" so the remaining cells stay aligned
							// with their headers.
							c.Add("");
						}
					}
				}
				b.Datas = c.ToArray();
				result.Items.Add(b);
				// On the first row of a page reached through a cursor, a backward cursor is built
				// from that row's sort values.
				if (done == 1) {
					if ((pager.From != null) && (pager.From != "")) {
						result.PagerPrevious = pager.Clone();
						result.PagerPrevious.From = cat.CreateCursorTag(sortedColumns, data.DataReader, ColonnesAdd, c);
					}
				}
				// The cursor of the last kept row becomes the next-page start, published only if
				// another row arrives.
				if (done == todo) {
					tag = cat.CreateCursorTag(sortedColumns, data.DataReader, ColonnesAdd, c);
				}
				}else {
				result.PagerNext = pager.Clone();
					result.PagerNext.From = tag;
				}
				}catch ( Exception ex5 ) {
				ctx.Logs.Warning("GetBrowse " + ex5.Message );
				ctx.Logs.Warning(tempquery );
				}
			}
			/// <summary>
			/// Reads the single totals row. Each field is formatted like its column, but zero is
			/// not blanked.
			/// </summary>
			internal void LireTotaux (SQLReaderResult  datatotal) {
				for (int a = 0; a < datatotal.DataReader.FieldCount; a++) {
				string b= datatotal.DataReader.GetName(a);
				string c= datatotal.DataReader.GetValue(a)?.ToString();
				// d marks numeric or date totals. Only those can be dropped as zero, and finding
				// one ends the column scan.
				bool d= false;
				foreach ( ColonneBrowse  e in catcolonne ) {
					if ((e.IndexAlias >= 0) && (e.Alias == b)) {
							switch (e.Format) {
							case "variation":
								decimal f= datatotal.DataReader.GetDecimal(a);
								if (f == decimal.Zero) {
									c = "~";
								} else {
									c = ((f > decimal.Zero) ? ("+") : ("")) + string.Format("{0:p}", f );
								}
								break;
							case "%":
								c = string.Format("{0:p}",datatotal.DataReader.GetDecimal(a));
								break;
							case "decimal":
								d = true;
								c = string.Format("{0:n2}", datatotal.DataReader.GetDecimal(a));
								break;
							case "coef":
								d = true;
								c = string.Format("{0:n4}", datatotal.DataReader.GetDecimal(a));
								break;
							case "decimal0":
								d = true;
								c = string.Format("{0:n0}", datatotal.DataReader.GetDecimal(a));
								break;
							case "entierautovisible":
								// entierautovisible hides the whole column when its total is 0, so
								// the totals query must run before visibility is used.
								d = true;
								long g= datatotal.DataReader.GetInt64(a);
								if (g == 0) {
									e.Visible = false;
								} else {
									e.Visible = true;
								}
								c = string.Format("{0:n0}", g);
								break;
							case "entier":
								d = true;
								c = string.Format("{0:n0}", datatotal.DataReader.GetInt64(a));
								break;
							case "date":
								d = true;
								c = string.Format("{0:d}", datatotal.DataReader.GetDateTime(a));
								break;
							}
					}
					if (d) {
						break;
					}
				}
				// Numeric totals rendering exactly "0" or "0.00" are omitted. Text totals are
				// always kept.
				if (!d || (c != "0" && c != "0.00")) {
					result.Totals.Add(datatotal.DataReader.GetName(a), new ColonneTotal ()
					{Alias = b, Valeur = c});
				}
				}
			}
		}

		/// <summary>
		/// Holds the state for reading one product sheet row by row.
		/// </summary>
		private sealed class MiniFicheLecteur {
			public InfoMiniFStock infoMiniFStock;
			public Query query;
			public ContexteReplicateur ctx;
			public bool oneRead;
			public CategorieMiniFiche cat;
			public Dictionary<string, InfoAffichage> dicAffichage;
			public HashSet<string> useAffichage;
			public List<string> order;
			public Dictionary<IMFSLine, ChampMiniFiche> listousgroupe;
			public List<IMFSLine> listline;

			internal void LireLigne (SQLReaderResult data) {
				string titre;
				if (!oneRead) {
					// The first row fixes the sheet's noDispoTaille and resolves every field's
					// ordinals.
					infoMiniFStock.noDispoTaille = data.DataReader.GetInt64(data.DataReader.GetOrdinal(cat.AliasNo));
					oneRead = true;
					foreach (ChampMiniFiche champ in cat.Champs) {
						try {
							if (query.isAffichage(ctx, champ, dicAffichage, useAffichage, order)) {
								champ.index = data.DataReader.GetOrdinal(champ.Alias);
								if (champ.AliasFormat != null && champ.AliasFormat != "") {
									champ.indexFormat = data.DataReader.GetOrdinal(champ.AliasFormat);
								} else {
									champ.indexFormat = -1;
								}
							} else {
								// index -1 means the field is hidden by display settings, and -2
								// means its column was missing. Both are skipped below.
								champ.index = -1;
								champ.indexFormat = -1;
							}
						} catch (Exception ex) {
							champ.index = -2;
							champ.indexFormat = -1;
							ctx.Logs.Warning("GetFiche " + champ.Alias + " : " + ex.Message);
						}
					}
				}
				titre = "";
				foreach (ChampMiniFiche champ in cat.Champs) {
					if (champ.index < 0) {
						continue;
					}
					// TypeMedia 0 is text, 1 is a photo number list. Any other value adds nothing.
					if (champ.TypeMedia == 0) {
						string valeur = data.DataReader.GetString(champ.index);
						IMFSLine ligne = null;
						// Empty text fields appear only when they have groups or ForceAffichage is
						// set. Titles are reformatted through the shared titre.
						if ((valeur != null && valeur != "") || champ.Groups != null) {
							ligne = new IMFSLine(champ.Alias, CategorieBrowse.ReformatTitre(ctx, champ.Titre, ref titre, 0L), valeur?.Trim(), "");
						} else if (champ.ForceAffichage) {
							ligne = new IMFSLine(champ.Alias, CategorieBrowse.ReformatTitre(ctx, champ.Titre, ref titre, 0L), "", "");
						}
						if (ligne != null) {
							query._FormatGeneral(ligne, champ, data);
							if (champ.Groups != null) {
								// Lines with groups are remembered so their grouped values can be
								// read afterwards.
								listousgroupe.Add(ligne, champ);
							}
							listline.Add(ligne);
						}
					} else if (champ.TypeMedia == 1) {
						long[] photos = data.DataReader.GetValue(champ.index) as long[];
						if (photos != null && photos.Length != 0) {
							IMFSLine ligne = new IMFSLine(champ.Alias, CategorieBrowse.ReformatTitre(ctx, champ.Titre, ref titre, 0L), "", "img");
							List<string> docs = new List<string>();
							foreach (long noPhoto in photos) {
								// Each photo number becomes a medium-size photo URL. The group is
								// opened by default.
								docs.Add("/api/Files/Media/Photo?noPhoto=" + noPhoto.ToString() + "&photoSize=m");
							}
							ligne.Groups = new IMFSGroups();
							ligne.Groups.docs = docs.ToArray();
							ligne.Groups.open = true;
							listline.Add(ligne);
						}
					}
				}
			}

			/// <summary>
			/// Sorts lines by their position in order. An alias not in order gives -1, so it sorts
			/// before all listed ones.
			/// </summary>
			internal int ComparerOrdre (IMFSLine x, IMFSLine y) {
				return order.IndexOf(x.alias).CompareTo(order.IndexOf(y.alias));
			}
		}

		/// <summary>
		/// Reads the grouped values of one sheet line and notes whether they differ from row to
		/// row.
		/// </summary>
		private sealed class GroupeLecteur {
			public KeyValuePair<IMFSLine, ChampMiniFiche> d;
			public int indexLibelle;
			public int indexData;
			public int indexFormat;
			public int indexReference;
			public string oldData;
			public bool donneesDif;
			public List<IMFSGroup> listIMFSGroup;
			public MiniFicheLecteur miniFiche;

			internal void LireGroupe (SQLReaderResult data) {
				// This shares the oneRead flag of the sheet reader, so the caller must reset it
				// before reading groups.
				if (!miniFiche.oneRead) {
					indexLibelle = data.DataReader.GetOrdinal(d.Value.Groups.AliasLibelle);
					indexData = data.DataReader.GetOrdinal(d.Value.Groups.AliasData);
					indexFormat = data.DataReader.GetOrdinal(d.Value.Groups.AliasFormat);
					if (d.Value.Groups.AliasReference != null && d.Value.Groups.AliasReference != "") {
						indexReference = data.DataReader.GetOrdinal(d.Value.Groups.AliasReference);
					}
					miniFiche.oneRead = true;
				}
				// indexReference must start negative when no reference alias is set, otherwise a
				// stale ordinal would be read.
				string reference = indexReference >= 0 ? data.DataReader.GetString(indexReference) : "";
				IMFSGroup groupe = new IMFSGroup(data.DataReader.GetString(indexLibelle), data.DataReader.GetString(indexData), data.DataReader.GetString(indexFormat), reference);
				// donneesDif becomes true as soon as any row's data differs from the previous row.
				// The first row never sets it.
				if (oldData != null && oldData != groupe.data) {
					donneesDif = true;
				}
				oldData = groupe.data;
				listIMFSGroup.Add(groupe);
			}
		}

#endif
		private sealed class TailleLecteur {
			public List<tailleDispo> tailles;
			public List<infocritere> infoCriteres;

			/// <summary>
			/// The columns are read by fixed position: size label, label number, code, availability
			/// number. The size label is upper-cased.
			/// </summary>
			internal void LireTaille (SQLReaderResult data) {
				tailles.Add(new tailleDispo()
				{
					LibTaille = data.DataReader.GetString(0).ToUpper(),
					NoLibTaille = data.DataReader.GetInt64(1),
					Code = data.DataReader.GetString(2),
					NoDispoTaille = data.DataReader.GetInt64(3)
				});
			}

			/// <summary>
			/// Fixed positions: level, size label, availability number, code, criterion number,
			/// stock level. The level is title-cased and the code trimmed.
			/// </summary>
			internal void LireCritere (SQLReaderResult data) {
				infocritere critere = new infocritere()
				{
					niveau = FormatString.StylePrenom(data.DataReader.GetString(0)),
					libTaille = data.DataReader.GetString(1).ToUpper(),
					noDispoTaille = data.DataReader.GetInt64(2),
					code = data.DataReader.GetString(3).Trim(),
					noCritmod = data.DataReader.GetInt64(4),
					niveauStock = data.DataReader.GetInt32(5)
				};
				infoCriteres.Add(critere);
			}
		}
	}

	/// <summary>
	/// Sent as 409 Conflict when a newer request with the given GUID replaces this one.
	/// </summary>
	public class BrowseObsoleteException : HttpErrorException
	{
		public BrowseObsoleteException(string GUID):base(HttpStatusCode.Conflict, "Requête de navigation obsolète, remplacée par une demande plus récente ("+GUID+")", true)
		{ }
	}
}
namespace ApiPolaris.CommonApi.Models
{
	class infoEclatement {
		public long NoCritmod { get; set; }
		public long NoMagasin { get; set; }
		public IModeleNew.GroupRef Fournisseur { get; set; }
		public IModeleNew.GroupRef Collection { get; set; }
		public string Tag { get; set; }
	}
	public class InfoSante
	{
		public int Index;
		public string Cause;
		public string Informations;
		public TypeSante TSante;
		public string Lien;
		public string Target = "_self";
		public InfoSante()
		{
		}
		
		public InfoSante(int index, string cause, string informations, TypeSante tSante, string lien = "", string target = "_self") : this()
		{
			Index = index;
			Cause = cause;
			Informations = informations;
			TSante = tSante;
			Lien = lien;
			Target = target;
		}
	}
	
	/// <summary>
	/// Options génériques pour toutes les listes
	/// </summary>
	public class OptionBrowse
	{
		[RestApiDoc("GUID de la liste")]
		public string GUID;
		[RestApiDoc("Lien de table")]
		public long? no_lien;
		/// <summary>
		/// -1 turns off the totals query.
		/// </summary>
		[RestApiDoc("Numéro interne (-1 pour désactivé les totaux)")]
		public long? no;
		[RestApiDoc("Recherche")]
		public string rechercher = "";
		[RestApiDoc("Lien avec un autre magasin")]
		public long? NoMagasin;
		[RestApiDoc("option de lien supplémentaire")]
		public string Option;
		[RestApiDoc("PagerConfig")]
		public WebServiceCore.SQL.PagerConfig pager;
		[RestApiDoc("GUID du filtre")]
		public string FiltreGUID = "";
		[RestApiDoc("Paramètre sur les filtres")]
		public string FiltreParams = "";
	}
}

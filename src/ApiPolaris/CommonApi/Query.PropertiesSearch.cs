/*
 * Describes the product and criterion properties as JSON, runs a free-text search across
 * configurable search categories, records selections and builds a SQL expression that joins level
 * labels. GetRecherche keeps its category definitions in a static dictionary that every call
 * shares. GetCategorieRecherches fills it from embedded XML resources and then from rows in the
 * definitions table. It is reloaded when the stored load time is earlier than
 * MetierDefinitions.DateChange. For each requested type the category's WHERE template is filled
 * with the search terms, its static filter placeholders are replaced and the query runs with a row
 * limit. IsCondition decides which category fields are read and which become result columns.
 */
using ApiPolaris.CommonApi.Models;
using piu_GestionStock.Metier.BaseSetup.CommonApi.Models;
using piu_GestionStock.Metier.BaseSetup.Produit.LimitationSearch;
using Filters;
using Newtonsoft.Json;
using RepCommon;
using RepDaemon.Http;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionSQL;
using RepGestionSQL.Meta;
using RepGestionSQL.SelectProject;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using TemplateObjet;
using WebServiceCore.RestApi;
using piu_GestionStock.Metier.BaseSetup;
using WebServiceCore;

namespace ApiPolaris.CommonApi
{
    public partial class Query : IRestAPI
    {
        /// <summary>
        /// Builds an ordered list of property descriptors and returns it as JSON. The order is:
        /// fixed model and criterion fields, six parcel grids, bulk, indices and dimensions, 4
        /// levels, 4 categories, 40 criterion properties, then 60 model properties. Where MaxTaille
        /// comes from the schema, it is the declared size of the matching column.
        /// </summary>
        private string GetPropiete(ContexteMetier ctx)
        {
            #region des constances
            // Schema descriptions of the modele and critmod tables. The fixed entries below read
            // their column sizes from these.
            InfoTable tModele = ctx.Pool.BaseSchema.ReturnObject("modele");
            InfoTable tCritmod = ctx.Pool.BaseSchema.ReturnObject("critmod");
            InfoTable niveau1 = ctx.Pool.BaseSchema.ReturnObject("niveau1");
            InfoTable niveau2 = ctx.Pool.BaseSchema.ReturnObject("niveau2");
            InfoTable niveau3 = ctx.Pool.BaseSchema.ReturnObject("niveau3");
            InfoTable niveau4 = ctx.Pool.BaseSchema.ReturnObject("niveau4");
            // The level loop reads this list by index i-1, so niveau1 to niveau4 must stay in this
            // order.
            List<InfoTable> infoTableNiveau = new List<InfoTable>();
            infoTableNiveau.Add(niveau1);
            infoTableNiveau.Add(niveau2);
            infoTableNiveau.Add(niveau3);
            infoTableNiveau.Add(niveau4);
            InfoTable categorie1 = ctx.Pool.BaseSchema.ReturnObject("categorie1");
            InfoTable categorie2 = ctx.Pool.BaseSchema.ReturnObject("categorie2");
            InfoTable categorie3 = ctx.Pool.BaseSchema.ReturnObject("categorie3");
            InfoTable categorie4 = ctx.Pool.BaseSchema.ReturnObject("categorie4");
            // The category loop reads this list by index i-1, so the order categorie1 to
            // categorie4 must be kept.
            List<InfoTable> infoTableCategorie = new List<InfoTable>();
            infoTableCategorie.Add(categorie1);
            infoTableCategorie.Add(categorie2);
            infoTableCategorie.Add(categorie3);
            infoTableCategorie.Add(categorie4);

            #endregion

            #region Constante propriété du model et du Crit modèle

            List<InfoPropriete> listInfoPropriete = new List<InfoPropriete>();
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Code_Modele",
                Libelle = "Code Modèle",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tModele.Champs.ReturnObject("code_modele").Taille,
                Type = 0
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "LibelleModele",
                Libelle = "Libellé modèle",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tModele.Champs.ReturnObject("libelle").Taille,
                Type = 0
            }); 
            // This and the other entries with InfoCritmod = true describe values held at criterion
            // level rather than on the model.
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "LibelleCritere",
                Libelle = "Libellé critère",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tCritmod.Champs.ReturnObject("libelle").Taille,
                Type = 0,
                InfoCritmod = true
            });
            // Both warranty entries set User to 0, where the neighbouring fixed entries use 2.
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "garantielegale",
                Libelle = "Garantie légale de conformité",
                User = 0,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tModele.Champs.ReturnObject("garantielegale").Taille,
                Type = 0
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "garantiedure",
                Libelle = "Durée légale de conformité",
                User = 0,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tModele.Champs.ReturnObject("garantiedure").Taille,
                Type = 0
            });
            // These Type 6 entries have no column to size, so MaxTaille stays 0.
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Fournisseur",
                Libelle = "Fournisseur",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 6
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Classification",
                Libelle = "Classification",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 6
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Marque",
                Libelle = "Marque",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 6
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Pays",
                Libelle = "Pays",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 6
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Saison",
                Libelle = "Saison",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 6,
                InfoCritmod = true
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Collection",
                Libelle = "Collection",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 6,
                InfoCritmod = true
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "ZoneModele",
                Libelle = "Zone Modèle",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tModele.Champs.ReturnObject("zonage").Taille,
                Type = 0
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "ZoneCritmod",
                Libelle = "Zone Critère",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tCritmod.Champs.ReturnObject("zonage").Taille,
                Type = 0,
                InfoCritmod = true
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "CodeDouane",
                Libelle = "Code douane",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = (int)tModele.Champs.ReturnObject("codedouane").Taille,
                Type = 0
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Ecotaxe",
                Libelle = "Eco taxe",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 3,
                InfoCritmod = true
            });
            // The first parcel grid has no numeric suffix. The loop below adds GrilleColis1 to
            // GrilleColis4 with labels shifted by one. For example, i = 1 gives alias
            // "GrilleColis1" labelled "Colis 2".
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "GrilleColis",
                Libelle = "Colis 1",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 6,
                InfoCritmod = true
            });
            for(int i=1; i<5; i++)
            {
                listInfoPropriete.Add(new InfoPropriete()
                {
                    Alias = "GrilleColis" + i,
                    Libelle = "Colis " + (i+1),
                    User = 2,
                    FormuleCalcul = "",
                    MinAlerte = 0,
                    MaxAlerte = 0,
                    MaxTaille = 0,
                    Type = 6,
                    InfoCritmod = true
                });
            }
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Vrac",
                Libelle = "Vrac disponible",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 1,
                InfoCritmod = true
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Indices",
                Libelle = "Indices",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 2
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Poids",
                Libelle = "Poids",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 2
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Longueurs",
                Libelle = "Longueur",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 2
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Largeurs",
                Libelle = "Largeur",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 2
            });
            listInfoPropriete.Add(new InfoPropriete()
            {
                Alias = "Hauteurs",
                Libelle = "Hauteur",
                User = 2,
                FormuleCalcul = "",
                MinAlerte = 0,
                MaxAlerte = 0,
                MaxTaille = 0,
                Type = 2
            });
            // The four level entries take their label and usage from user parameters.
            // FormuleCalcul holds the lower-cased block flag, so GetBool true becomes "True" and
            // then "true".
            for (int i = 1; i <= 4; i++)
            {
                listInfoPropriete.Add(new InfoPropriete()
                {
                    Alias = "Niveau"+i,
                    Libelle = ctx.UserParams.GetString("ParamsClassNameNiv"+i),
                    User = ctx.UserParams.GetInt32("ParamsClassUseNiv"+i),
                    FormuleCalcul = ctx.UserParams.GetBool("ParamsClassBlocNiv" + i).ToString().ToLower(),
                    MinAlerte = 0,
                    MaxAlerte = 0,
                    MaxTaille = (int)infoTableNiveau[i-1].Champs.ReturnObject("libelle").Taille,
                    Type = 6,
                    InfoCritmod = true
                });
            }
            // Category entries always get FormuleCalcul "true" and are not flagged InfoCritmod,
            // unlike the levels.
            for (int i = 1; i <= 4; i++)
            {
                listInfoPropriete.Add(new InfoPropriete()
                {
                    Alias = "Categorie"+ i,
                    Libelle = ctx.UserParams.GetString("ParamsClassNameCat"+i),
                    User = ctx.UserParams.GetInt32("ParamsClassUseCat"+i),
                    FormuleCalcul = "true",
                    MinAlerte = 0,
                    MaxAlerte = 0,
                    MaxTaille = (int)infoTableCategorie[i-1].Champs.ReturnObject("libelle").Taille,
                    Type = 6
                });
            }
            // Criterion properties propriete1 to propriete40 of critmod. A column whose size is
            // zero or negative is given 65534 as its maximum length instead.
            for(int i = 1; i <= 40; i++)
            {
                int maxTaille = (int)tCritmod.Champs.ReturnObject("propriete" + i).Taille;
                if(maxTaille <= 0)
                {
                    maxTaille = 65534;
                }

                // Everything except Alias and MaxTaille comes from the ParamsCrit… user parameters
                // with the same index. For example, i = 7 reads ParamsCritNamePropriete7.
                InfoPropriete InfoPropriete = new InfoPropriete()
                {
                    Alias = "Propriete_pc" + i,
                    Libelle = ctx.UserParams.GetString("ParamsCritNamePropriete" + i),
                    User = ctx.UserParams.GetInt32("ParamsCritUsePropriete" + i),
                    Type = ctx.UserParams.GetInt32("ParamsCritTypePropriete" + i),
                    FormuleCalcul = ctx.UserParams.GetString("ParamsCritFormulePropriete" + i),
                    MinAlerte = ctx.UserParams.GetInt32("ParamsCritMinPropriete" + i),
                    MaxAlerte = ctx.UserParams.GetInt32("ParamsCritMaxPropriete" + i),
                    MaxTaille = maxTaille,
                    InfoCritmod = true
                };

                // For Type 4 the configured formula is replaced by the lower-cased
                // ParamsCritTypeProprieteBlok flag, "true" or "false".
                if (InfoPropriete.Type == 4)
                {
                    InfoPropriete.FormuleCalcul = ctx.UserParams.GetBool("ParamsCritTypeProprieteBlok" + i).ToString().ToLower();
                }

                InfoPropriete.MaxTaille = maxTaille;

                listInfoPropriete.Add(InfoPropriete);
            }
            // Model properties propriete1 to propriete60 of modele. They use the same size
            // fallback and Type 4 handling, but are read from the ParamsMod… parameters and are
            // not flagged InfoCritmod.
            for (int i = 1; i <= 60; i++)
            {
                int maxTaille = (int)tModele.Champs.ReturnObject("propriete" + i).Taille;
                if (maxTaille <= 0)
                {
                    maxTaille = 65534;
                }

                InfoPropriete InfoPropriete = new InfoPropriete()
                {
                    Alias = "Propriete_pm" + i,
                    Libelle = ctx.UserParams.GetString("ParamsModNamePropriete" + i),
                    User = ctx.UserParams.GetInt32("ParamsModUsePropriete" + i),
                    Type = ctx.UserParams.GetInt32("ParamsModTypePropriete" + i),
                    FormuleCalcul = ctx.UserParams.GetString("ParamsModFormulePropriete" + i),
                    MinAlerte = ctx.UserParams.GetInt32("ParamsModMinPropriete" + i),
                    MaxAlerte = ctx.UserParams.GetInt32("ParamsModMaxPropriete" + i),
                    MaxTaille = maxTaille
                };

                if (InfoPropriete.Type == 4)
                {
                    InfoPropriete.FormuleCalcul = ctx.UserParams.GetBool("ParamsModTypeProprieteBlok" + i).ToString().ToLower();
                }

                InfoPropriete.MaxTaille = maxTaille;

                listInfoPropriete.Add(InfoPropriete);
            } 
            #endregion

            // Serialised with Newtonsoft's default settings, in the order the entries were added.
            return JsonConvert.SerializeObject(listInfoPropriete);
        }


        /// <summary>
        /// UTC time at which the shared category dictionary was last loaded. Being static, it is
        /// shared by every request.
        /// </summary>
        private static DateTime? DateChangRecherhce { get; set; }

        /// <summary>
        /// Runs the free-text search for each comma-separated type and returns one Trouver per type
        /// that produced rows. Any exception stops processing; it is logged as a warning and the
        /// results gathered so far are returned.
        /// </summary>
        [RestApi]
        [RestApiDoc("Rechercher quelque chose dans la base")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public Trouver[] GetRecherche(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Types de données à recherche, séparer par une virgule")] string typeRecherche,
            [RestApiDoc("La chose à trouver")] string rechercher,
            [RestApiDoc("Lien avec un autre magasin")] long? NoMagasin = null,
            [RestApiDoc("option de lien supplémentaire")] string Option = null
            )
        {
            // A null search text is treated as empty so the string operations below do not throw.
            rechercher = (rechercher ?? "").Trim();
            // The store number defaults to the replicator's own store and is replaced by NoMagasin
            // when the caller passes one.
            long noMagasin = Convert.ToInt64(ctx.RepNoMagasin);
            if (NoMagasin != null) noMagasin = NoMagasin.Value;
            List<Trouver> list = new List<Trouver>();
            try
            {
                // A null typeRecherche throws here, and the outer catch turns that into an empty
                // result.
                string[] ltype = typeRecherche.Split(',');
                // Reloads the definitions when none are loaded yet or when the stored load time is
                // earlier than MetierDefinitions.DateChange.
                if (DicCategorieRecherches == null || (DateChangRecherhce ?? DateTime.UtcNow) < (MetierDefinitions.DateChange ?? DateTime.UtcNow))
                {
                    DicCategorieRecherches = GetCategorieRecherches(ctx);
                    DateChangRecherhce = DateTime.UtcNow;
                }
                foreach (var type in ltype)
                {
                    // Keys are compared lower-case. Any key containing "propriete_p" is cut to its
                    // first 12 characters, so "Propriete_pm17" looks up "propriete_pm" and
                    // "propriete_pc5" looks up "propriete_pc".
                    string cle2 = type.Trim().ToLower();
                    if(cle2.IndexOf("propriete_p")>=0)
                    {
                        cle2 = cle2.Substring(0,"propriete_pm".Length);
                    }
                    // Types with no matching category are skipped silently.
                    if (DicCategorieRecherches.ContainsKey(cle2))
                    {
                        var cat = DicCategorieRecherches[cle2];
                        // For OneSearch categories, spaces become '*' so the whole text stays one
                        // token. For example, "bleu ciel" becomes "bleu*ciel" before filtering.
                        var rechercherCat = fitreDeRecherche(cat.OneSearch ? rechercher.Replace(" ", "*") : rechercher);

                        List<string> search2 = new List<string>();
                        // Empty tokens are dropped only when there are several, so an empty search
                        // still leaves one empty token and search2[0] exists.
                        search2.AddRange(rechercherCat.Split(' '));
                        if (search2.Count > 1)
                        {
                            search2.RemoveAll(d => d.Length < 1);
                        }

                        StringBuilder sb = new StringBuilder();

                        // With a SousWhere the first token drives the main clause; otherwise the
                        // whole filtered text does. The first token is removed in both cases. For
                        // example, "12 34 56" with a SousWhere gives lettre2 "12" and search2
                        // ["34", "56"].
                        var lettre2 = (cat.SousWhere != null) ? search2[0] : rechercherCat;

                        search2.RemoveAt(0);
                        // When no extra tokens remain, placeholder {1} receives the literal '-'.
                        var search3 = "'-'";
                        if (search2.Count > 0)
                        {
                            search3 = StringSQL.GenerationINCote(search2);
                        }

                        // Placeholders in cat.Where are {0} the main term, {1} the extra-token
                        // list, {2} the store number, {3} zero and {4} the main term without
                        // leading zeros. For example, "00123" gives "123" for {4}.
                        sb.AppendFormat("(" + cat.Where + ")",
                            lettre2, //0
                            search3, //1
                            noMagasin, //2
                            0,
                            lettre2.TrimStart('0')
                            );
                        // Each remaining token adds its own SousWhere clause, all joined with AND.
                        // For example, tokens ["34", "56"] append " AND ((clause for 34) AND
                        // (clause for 56))".
                        if (search2.Count > 0 && cat.SousWhere != null && cat.SousWhere != "")
                        {
                            sb.Append(" AND (");
                            int c2 = 0;
                            foreach (var lettre3 in search2)
                            {
                                if (c2 > 0)
                                {
                                    sb.Append(" AND ");
                                }
                                sb.Append('(');
                                sb.AppendFormat(cat.SousWhere, lettre3, search3, noMagasin);
                                sb.Append(')');
                                c2++;
                            }
                            sb.Append(')');
                        }

                        // The category's query template; static filters substitute their
                        // placeholders into a copy of it.
                        string req = cat.Requete;

                        if (cat.FiltresStatique.Count > 0)
                        {
                            // Each static filter starts from a new component built from the user's
                            // XML filter. An empty result or "()" becomes "true" so the replaced
                            // text still forms a valid condition.
                            foreach (FiltreStatique f in cat.FiltresStatique)
                            {
                                string filtreUti = "";
                                UserFilterComponent filtre = GetFiltrecompent(ctx, filtreUti, ctx.UserParams.XmlFilter);

                                AppliqueFiltre(ctx, f.Filtre, filtre);
                                filtre.FilterQuery(f.QueryFiltre);
                                string sqlFiltre = filtre.SQLFilter;
                                if (sqlFiltre == "" || sqlFiltre == "()")
                                {
                                    sqlFiltre = "true";
                                }
                                req = req.Replace(f.Remplacer, sqlFiltre);
                            }
                        }
                        bool oneRead = false;
                        int code_barre = -1;
                        int no = -1;
                        var autreChamp = new List<int>();
                        var listTE = new List<TrouverElement>();
                        // The LIMIT is appended before formatting. The full query then receives
                        // {0} the built WHERE, {1} the extra tokens, {2} the store, {3} an empty
                        // string, {4} ctx.NUR, {5} zero and {6} the category options for Option.
                        ctx.SQLReader(string.Format(req + " LIMIT " + max_recherche,
                            sb.ToString(),
                            search3, //1
                            noMagasin, //2
                            "", ctx.NUR, 0, cat.GetOptions(Option)), 12, 50, 50, (SQLReaderResult data) =>
                            {
                                // Column ordinals are resolved only on the first row and reused
                                // for every later row. A lookup failure is logged and leaves the
                                // ordinal at -1, so that field is skipped.
                                if (!oneRead)
                                {
                                    oneRead = true;
                                    try
                                    {
                                        if (cat.AliasCodeBarre != "" && cat.AliasCodeBarre != null)
                                            code_barre = data.DataReader.GetOrdinal(cat.AliasCodeBarre);
                                    }
                                    catch (Exception ign)
                                    {
                                        ctx.Logs.Warning("GetRecherche AliasCodeBarre : " + ign.Message);
                                    }
                                    try
                                    {
                                        if (cat.AliasNo != "" && cat.AliasNo != null)
                                            no = data.DataReader.GetOrdinal(cat.AliasNo);
                                    }
                                    catch (Exception ign)
                                    {
                                        ctx.Logs.Warning("GetRecherche AliasNo : " + ign.Message);
                                    }
                                    // autreChamp runs parallel to cat.Champs. It holds the ordinal
                                    // when the field's condition holds, -1 when the field is
                                    // hidden and -2 when the column could not be found.
                                    foreach (var f in cat.Champs)
                                    {
                                        try
                                        {
                                            if (IsCondition(ctx, f))
                                            {
                                                autreChamp.Add(data.DataReader.GetOrdinal(f.Alias));
                                            }
                                            else
                                            {
                                                autreChamp.Add(-1);
                                            }
                                        }
                                        catch (Exception ign)
                                        {
                                            autreChamp.Add(-2);
                                            ctx.Logs.Warning("GetRecherche " + f.Alias + " : " + ign.Message);
                                        }
                                    }
                                }
                                var trouverElement = new TrouverElement();
                                // The barcode is trimmed; the number is taken as read.
                                if (code_barre >= 0)
                                    trouverElement.CodeBarre = data.DataReader.GetString(code_barre).Trim();
                                if (no >= 0)
                                    trouverElement.No = data.DataReader.GetString(no);
                                var datas = new List<string>();
                                // Hidden fields (-1) add nothing and missing columns (-2) add an
                                // empty string. A present but blank value is dropped, so Datas can
                                // be shorter than Colonnes. For example, ordinals [ok "x", -1, -2,
                                // ok " "] give ["x", ""].
                                foreach (var a in autreChamp)
                                {
                                    if (a >= 0)
                                    {
                                        var c = data.DataReader.GetString(a).Trim();
                                        if (c != "")
                                        {
                                            datas.Add(c);
                                        }
                                    }
                                    else if (a < -1)
                                        datas.Add("");
                                }
                                trouverElement.Datas = datas.ToArray();
                                listTE.Add(trouverElement);
                            });
                        // Only categories that returned rows are reported. Their columns use the
                        // same IsCondition filter, so they include fields whose column lookup
                        // failed.
                        if (listTE.Count > 0)
                        {
                            var t2 = new Trouver(cat.Libelle);
                            t2.TrouverElements = listTE.ToArray();
                            List<TrouverColonne> c3 = new List<TrouverColonne>();
                            foreach (var f in cat.Champs)
                            {
                                if (IsCondition(ctx, f))
                                {
                                    c3.Add(new TrouverColonne(f.ClassEx));
                                }
                            }
                            t2.Colonnes = c3.ToArray();
                            list.Add(t2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ctx.Logs.Warning("GetRecherche " + ex.Message);
            }

            return list.ToArray();
        }


        /// <summary>
        /// permet de mettre à jour le dico des categorieRecherches
        /// </summary>
        static Dictionary<string, CategorieRecherche> GetCategorieRecherches(ContexteMetier ContexteMetier)
        {
            // Embedded resources whose name contains ".CategorieRecherche." and ".xml" are
            // deserialised first. The GUID, lower-cased, is the key, and a later entry with the
            // same GUID replaces the earlier one.
            Dictionary<string, CategorieRecherche> list = new Dictionary<string, CategorieRecherche>();

            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string[] n = assembly.GetManifestResourceNames();
            foreach (var name in n)
            {
                if (name.IndexOf(".CategorieRecherche.") > 0 && name.IndexOf(".xml") > 0)
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(CategorieRecherche));
                        CategorieRecherche result = serializer.Deserialize(stream) as CategorieRecherche;
                        // Lower-casing the key matches the lower-cased type names that
                        // GetRecherche looks up.
                        result.GUID = result.GUID.ToLower();
                        if (list.ContainsKey(result.GUID))
                        {
                            list[result.GUID] = result;
                        }
                        else
                        {
                            list.Add(result.GUID, result);
                        }
                    }
                }
            }

            // Only definition rows of category 256 are read.
            var cat = 256;

            // Rows without a profile sort first (Coalesce gives 0), then rows for the user's
            // profile, each ordered by t_lastmodif. Because later rows overwrite, profile rows and
            // newer rows override embedded and global definitions.
            ContexteMetier.SQLReader($"SELECT def FROM definitions WHERE category = {cat} and (no_profil is null or no_profil = {ContexteMetier.UserParams.No_Profil}) ORDER BY Coalesce(no_profil, 0), t_lastmodif", data =>
            {
                try
                {
                    CategorieRecherche result = SerializableXml<CategorieRecherche>.LoadFromXML(data.DataReader.GetString(0));
                    result.GUID = result.GUID.ToLower();
                    if (list.ContainsKey(result.GUID))
                    {
                        list[result.GUID] = result;
                    }
                    else
                    {
                        list.Add(result.GUID, result);
                    }
                }
                catch (Exception ex)
                {
                    // A row that fails to parse is logged and skipped; the remaining rows still
                    // load.
                    ContexteMetier.Logs.Warning(ex, "GetCategorieRecherche");
                }
            });

            return list;
        }

        [RestApi]
        [RestApiDoc("Gestion des sélections")]
        [return: RestApiDoc("Tag de liaison")]
        public string PostSelection(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiParam(Location=ParamLocation.Body)]
            [RestApiDoc("Description de la sélection")]
            SelectRefs selectrefs
        )
        {
            // Only the ModelePrepare type is handled: it saves through MetierTablePrepare and
            // returns that call's string. Any other type returns null.
            if (selectrefs.Type == TypeSelectRefs.ModelePrepare)
            {
                return new piu_GestionStock.Metier.Mouvement.TablePrepare.MetierTablePrepare().Sauvegarde(ctx, selectrefs.Code, selectrefs.NbColis, selectrefs.Transporteur, selectrefs.NoFournisseur, selectrefs.Nos);
            }
            return null;
        }

        /// <summary>
        /// An empty or null condition counts as true. Conditions naming a usage parameter
        /// (ParamsClassUse…, ParamsModUsePropriete…, ParamsCritUsePropriete…) are false only when
        /// that integer is negative; for example, ParamsModUsePropriete3 = -1 hides the field. Any
        /// other condition is read as a boolean parameter.
        /// </summary>
        private bool IsCondition(ContexteReplicateur ctx, iCondition condition)
        {
            if (condition.Condition != null && condition.Condition != "")
            {
                try
                {
                    if (condition.Condition.IndexOf("ParamsClassUse") >= 0
                        || condition.Condition.IndexOf("ParamsModUsePropriete") >= 0
                        || condition.Condition.IndexOf("ParamsCritUsePropriete") >= 0)
                    {
                        if (ctx.UserParams.GetInt32(condition.Condition) < 0)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return ctx.UserParams.GetBool(condition.Condition);
                    }
                }
                catch (Exception ex)
                {
                    // If reading the parameter throws, the warning is logged and the field counts
                    // as shown.
                    ctx.Logs.Warning(ex);
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a SQL concatenation of level labels from ParamsOrderNiveau, whose entries are
        /// separated by ',', ';' or a newline. Only entries starting with '+' immediately followed
        /// by "niveauN|" count.
        /// </summary>
        internal string GetNiveau(ContexteMetier ctx)
        {
            string[] ordres = ctx.UserParams.GetString("ParamsOrderNiveau").Split(new string[] { ",", ";", "\n" }, StringSplitOptions.None);
            string result = "";
            foreach (var ordre in ordres)
            {
                if (ordre.Length > 0 && ordre[0] == '+')
                {
                    if (ordre.IndexOf("niveau1|") == 1)
                    {
                        result += "n1.libelle || ' ' || ";
                    }
                    else if (ordre.IndexOf("niveau2|") == 1)
                    {
                        result += "n2.libelle || ' ' || ";
                    }
                    else if (ordre.IndexOf("niveau3|") == 1)
                    {
                        result += "n3.libelle || ' ' || ";
                    }
                    else if (ordre.IndexOf("niveau4|") == 1)
                    {
                        result += "n4.libelle || ' ' || ";
                    }
                }
            }
            // Strips the trailing joiner. For example, "+niveau2|a,-niveau1|b,+niveau4|c" gives
            // "n2.libelle || ' ' || n4.libelle", and with no '+' entries the result is empty.
            return result.Trim().TrimEnd('|', ' ', '\'');
        }

    }
}

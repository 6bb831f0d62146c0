/*
 * Builds and runs one page of a SQL-backed browse list, chosen by GUID from the category
 * definitions in DicCategorieBrowse. For each supported ClassJson it adds model-derived columns,
 * both as extra selected fields and as browse columns. It then settles the page size and sort
 * order and builds the WHERE text from the search words, static filters and an optional named
 * filter. A keyset condition is added from the pager cursor. The method counts and reads the rows,
 * fetching one extra row to detect a next page, and runs the category's totals queries. When a
 * session and pager are supplied, a per-session browse key is claimed first and released on every
 * exit, so a superseded request ends with BrowseObsoleteException.
 */
using piu_GestionStock.Metier.BaseSetup.CommonApi.Models;
using RepCommon;
using RepDaemon.WebService2;
using RepGestionBase;
using ApiPolaris.CommonApi.Models;
using WebServiceCore.RestApi;
using RepGestionSQL;
using TemplateObjet.API;
using WebServiceCore.SQL;
using System.Linq;
using Filters;
using System.Collections.Generic;
using System;
using System.Text;

namespace ApiPolaris.CommonApi
{
    public partial class Query : IRestAPI
    {
        /// <summary>
        /// Retourne la liste des objets d'un browse
        /// </summary>
        /// <param name="GUID">GUID de la liste</param>
        /// <param name="rechercher">Recherche</param>
        /// <param name="no_lien">Lien de table</param>
        /// <param name="no">Numéro interne (-1 pour désactivé les totaux)</param>
        /// <param name="FiltreGUID">GUID du filtre</param>
        /// <param name="FiltreParams">Paramètre sur les filtres</param>
        /// <param name="NoMagasin">Lien avec un autre magasin</param>
        /// <param name="Option">option de lien supplémentaire</param>
        /// <returns></returns>
        private PagedResultBrowse GetBrowse(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("GUID de la liste")] string GUID, [RestApiDoc("Recherche")] string rechercher = "", [RestApiDoc("Lien de table")] long? no_lien = null, [RestApiDoc("Numéro interne (-1 pour désactivé les totaux)")] long? no = null, [RestApiDoc("GUID du filtre")]string FiltreGUID = "", [RestApiDoc("Paramètre sur les filtres")]string FiltreParams = "", [RestApiDoc("Lien avec un autre magasin")]long? NoMagasin = null, [RestApiDoc("option de lien supplémentaire")]string Option = null, PagerConfig pager = null)
        {
            // Only caller-supplied pagers take part in the obsolete-browse guard below; the pager
            // variable itself is replaced later when null.
            bool IsPage = pager != null;
            // A null search becomes an empty string, so the trimming and splitting below never see
            // null.
            rechercher = (rechercher ?? "").Trim();
            ctx.Logs.Debug(GUID);
            // Search, filter, cursor and totals clauses are built only when no record number is
            // requested (no absent or -1) or there is no pager. For example, no = 5 with a pager
            // gives false, and only the single record is fetched.
            var FiltreTotaux = ((!no.HasValue || no == -1) || pager == null);
            // The health-check GUID is compared before lower-casing, so only the exact lower-case
            // spelling takes this shortcut.
            if (GUID == "etatdesante") return GetInfoSante(ctx);
            string tempquery = "";
            var result = new PagedResultBrowse();
            
            // The store number defaults to the context's store, and an explicit NoMagasin
            // overrides it; it fills placeholder {2} in every query below.
            var valNoMagasin = Convert.ToInt64(ctx.RepNoMagasin);
            if (NoMagasin.HasValue) valNoMagasin = NoMagasin.Value;

            // Lower-cased because the category dictionary lookup and the user-parameter keys (GUID
            // and GUID + "_sort") use this form.
            GUID = GUID.ToLower();

            
            // Stays null when there is no pager or session; a null key disables both the release
            // in finally and the obsolete rethrow on cancellation.
            string cleBrowse = null;
            if (IsPage && session != null)
            {
                // The key combines session, list, record number, link and cursor.
                cleBrowse = CleBrowse(session, GUID, no, no_lien, pager?.From);
                // A false answer means this request must not run, and it fails at once with
                // BrowseObsoleteException instead of returning data.
                if (!AnnuleBrowseEnCours(ctx, cleBrowse))
                {
                    ctx.Logs.Debug($"GetBrowse obsolète, ignoré : {GUID}");
                    throw new BrowseObsoleteException(GUID);
                }
            }

            try
            {
                // Must run before the lookup below; an unknown GUID skips the whole block and
                // falls through to the default pager at the end.
                initDicCategorieBrowse(ctx);

                // When the GUID is missing, result keeps a null Pager, which the tail of the
                // method uses to supply PagerConfig.All with the default size.
                if (DicCategorieBrowse.ContainsKey(GUID))
                {
                    // Correction bug element getConfig non asynchrone
                    ctx.ConnectionGetTimeout = 30000;

                    
                    // The category object is shared through the dictionary, so the column fields
                    // reset below are changed on that shared object.
                    var cat = DicCategorieBrowse[GUID];
                    var catcolonne = cat.Colonnes;
                    
                    // Indexes are reset to -1 so positions left by an earlier call on the same
                    // shared columns are not reused.
                    foreach (var c in catcolonne)
                    {
                        c.IndexAlias = -1;
                        c.Index = -1;
                    }

                    // Gives each added column a consecutive Index in creation order, across every
                    // ClassJson of the category.
                    int cptindex = 0;
                    // ColonnesAdd holds the extra browse columns; selectcolonnes holds the
                    // matching "\"name\" type" entries joined into placeholder {9} of the queries.
                    var ColonnesAdd = new List<ColonneBrowse>();
                    var selectcolonnes = new List<string>();
                    string name = "";

                    // Only the IModeleNew.StructureModele type adds columns; any other type is
                    // logged as a warning and ignored.
                    foreach (var cj in cat.ClassJsons)
                    {
                        if (cj.Type == "IModeleNew.StructureModele")
                        {
                            name = "Code_Modele";
                            // Column SQL is wrapped in LOWER(COALESCE(...,'')) so sorting and
                            // cursor comparison work on non-null lower-case text, matching the
                            // lower-cased cursor values.
                            selectcolonnes.Add("\"" + name + "\" text");
                            ColonnesAdd.Add(new ColonneBrowse()
                            {
                                Alias = "code_modele",
                                Titre = "Code Modèle",
                                Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\",''))",
                                isTriable = true,
                                ActifUser = true,
                                IndexAlias = -1,
                                Index = cptindex++,
                            });

                            // All four level fields are always selected, but a browse column is
                            // created only when the user parameter for that level is not -1.
                            for (int i = 1; i <= 4; i++)
                            {
                                name = "Niveau" + i;
                                selectcolonnes.Add("\"" + name + "\" jsonb");
                                // For example, ParamsClassUseNiv3 = -1 still selects "Niveau3" but
                                // creates no niveau3 column, and cptindex is not advanced.
                                if (ctx.UserParams.GetInt32("ParamsClassUseNiv" + i) != -1)
                                    ColonnesAdd.Add(new ColonneBrowse()
                                    {
                                        Alias = "niveau" + i,
                                        Titre = "%%ParamsClassNameNiv" + i,
                                        Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\"->>'LibellePolaris',''))",
                                        isTriable = true,
                                        ActifUser = true,
                                        IndexAlias = -1,
                                        Index = cptindex++,
                                    });
                            }

                            // Unlike the levels, a category field is selected only when it is
                            // enabled, so the extra select list varies with these parameters.
                            for (int i = 1; i <= 4; i++)
                            {
                                if (ctx.UserParams.GetInt32("ParamsClassUseCat" + i) != -1)
                                {

                                    name = "Categorie" + i;
                                    selectcolonnes.Add("\"" + name + "\" jsonb");
                                    ColonnesAdd.Add(new ColonneBrowse()
                                    {
                                        Alias = "categorie" + i,
                                        Titre = "%%ParamsClassNameCat" + i,
                                        Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\"->>'LibellePolaris',''))",
                                        isTriable = true,
                                        ActifUser = true,
                                        IndexAlias = -1,
                                        Index = cptindex++,
                                    });
                                }
                            }

                            // Criterion label, model label and season follow; the season is read
                            // through the LibellePolaris member like the levels and categories.
                            name = "LibelleCritere";
                            selectcolonnes.Add("\"" + name + "\" text");
                            ColonnesAdd.Add(new ColonneBrowse()
                            {
                                Alias = "LibelleCritere",
                                Titre = "Lib. Crit.",
                                Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\",''))",
                                isTriable = true,
                                ActifUser = true,
                                IndexAlias = -1,
                                Index = cptindex++,
                            });

                            name = "LibelleModele";
                            selectcolonnes.Add("\"" + name + "\" text");
                            ColonnesAdd.Add(new ColonneBrowse()
                            {
                                Alias = "LibelleModele",
                                Titre = "Lib.Mod.",
                                Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\", ''))",
                                isTriable = true,
                                ActifUser = true,
                                IndexAlias = -1,
                                Index = cptindex++,
                            });

                            name = "Saison";
                            selectcolonnes.Add("\"" + name + "\" jsonb");
                            ColonnesAdd.Add(new ColonneBrowse()
                            {
                                Alias = "saison",
                                Titre = "Saison",
                                Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\"->>'LibellePolaris',''))",
                                isTriable = true,
                                ActifUser = true,
                                IndexAlias = -1,
                                Index = cptindex++,
                            });

                            // ProprieteCritmod is read as a jsonb array; property i reads element
                            // i - 1, so property 1 uses ->>0.
                            name = "ProprieteCritmod";
                            selectcolonnes.Add("\"" + name + "\" jsonb");
                            bool Modele = false;
                            // Modele is false here, so the keys read are
                            // ParamsCritUsePropriete1..40 and ParamsCritTypePropriete1..40.
                            for (int i = 1; i <= 40; i++)
                            {
                                if (ctx.UserParams.GetInt32("Params" + (Modele ? "Mod" : "Crit") + "UsePropriete" + i) != -1)
                                {
                                    // The configured property type is read only to decide the
                                    // display format of the column.
                                    var TypeProp = (TemplateObjet.ParamsControl.LocalComportement.TypePropriete)ctx.UserParams.GetInt32("Params" + (Modele ? "Mod" : "Crit") + "TypePropriete" + i);
                                    ColonnesAdd.Add(new ColonneBrowse()
                                    {
                                        Alias = "Propriete_pc" + i,
                                        Titre = "%%ParamsCritNamePropriete" + i,
                                        Condition = "ParamsCritUsePropriete" + i,
                                        Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\"->>" + (i - 1) + ", ''))",
                                        isTriable = true,
                                        ActifUser = false,
                                        IndexAlias = -1,
                                        Index = cptindex++,
                                    });
                                    // Only Description-typed properties get the "description"
                                    // format; the others keep the default.
                                    if (TypeProp == TemplateObjet.ParamsControl.LocalComportement.TypePropriete.Description)
                                        ColonnesAdd.Last().Format = "description";
                                }
                            }

                            name = "ProprieteModele";
                            selectcolonnes.Add("\"" + name + "\" jsonb");
                            // Same construction for model properties, now with Mod keys and up to
                            // 60 indexes over the ProprieteModele array.
                            Modele = true;
                            for (int i = 1; i <= 60; i++)
                            {
                                if (ctx.UserParams.GetInt32("Params" + (Modele ? "Mod" : "Crit") + "UsePropriete" + i) != -1)
                                {
                                    var TypeProp = (TemplateObjet.ParamsControl.LocalComportement.TypePropriete)ctx.UserParams.GetInt32("Params" + (Modele ? "Mod" : "Crit") + "TypePropriete" + i);
                                    ColonnesAdd.Add(new ColonneBrowse()
                                    {
                                        Alias = "Propriete_pm" + i,
                                        Titre = "%%ParamsModNamePropriete" + i,
                                        Condition = "ParamsModUsePropriete" + i,
                                        Sql = "LOWER(COALESCE(" + cj.AliasSql + ".\"" + name + "\"->>" + (i - 1) + ", ''))",
                                        isTriable = true,
                                        ActifUser = false,
                                        IndexAlias = -1,
                                        Index = cptindex++,
                                    });
                                    if (TypeProp == TemplateObjet.ParamsControl.LocalComportement.TypePropriete.Description)
                                        ColonnesAdd.Last().Format = "description";
                                }
                            }
                        }
                        else ctx.Logs.Warning("ClassJson non supporté : " + cj.Type);
                    }

                    // For a one-search category the spaces are replaced by '*' before
                    // fitreDeRecherche runs, so the text is not split into several words below.
                    rechercher = fitreDeRecherche(cat.OneSearch ? rechercher.Replace(' ', '*') : rechercher);
                    string[] rechercher_tbl = rechercher.Split(' ');
                    var rechercher_list = new List<string>();
                    rechercher_list.AddRange(rechercher_tbl);
                    // Empty words are dropped only when there are several; a blank search keeps
                    // one empty entry, which the rechercher_list[0] read below relies on.
                    if (rechercher_list.Count > 1) rechercher_list.RemoveAll(d => d.Length < 1);


                    // Without a pager the whole list is requested with the category's page size or
                    // max_page_defaut; a size of 0 later means no LIMIT.
                    if (pager == null)
                    {
                        pager = WebServiceCore.SQL.PagerConfig.All;

                        if (cat.NbPage.HasValue)
                            pager.Nb = cat.NbPage.Value;
                        else
                            pager.Nb = max_page_defaut;
                    }
                    else if (pager.Nb < 0)
                    {
                        // A negative size is replaced by the category size when it is set and
                        // non-zero, otherwise by max_page_defaut.
                        pager.Nb = cat.NbPage.HasValue && cat.NbPage.Value != 0 ? cat.NbPage.Value : max_page_defaut;
                    }
                    // A non-null Pager on the result marks that a category was processed; the
                    // fallback at the end relies on this.
                    result.Pager = pager;

                    // Sort precedence: a forced category default, then the caller's sort, then the
                    // user's saved sort, then the category default, then empty.
                    if (cat.ForceTriDefaut)
                    {
                        pager.Sort = cat.TriDefaut;
                    }
                    else if (pager.Sort == null)
                    {
                        // The saved value under GUID + "_sort" may hold several '§'-separated
                        // parts; only the first is used as the sort text.
                        var sortserver = ctx.UserParams.getGuid(GUID + "_sort").Split('§')[0];
                        if (sortserver != null && sortserver != "")
                        {
                            pager.Sort = sortserver;
                        }
                        else
                        {
                            if (cat.TriDefaut != null)
                            {
                                pager.Sort = cat.TriDefaut;
                            }
                            else
                            {
                                pager.Sort = "";
                            }
                        }
                    }
                    pager.Sort = pager.Sort.Trim();


                    var SortAlterne = "";
                    // Turns the sort text into (alias, SQL with direction) pairs for the page, and
                    // fills SortAlterne for placeholder {8} of the page query.
                    var sortedColumns = cat.BuildSortColumns(pager.Sort, pager.Nb, ColonnesAdd, ref SortAlterne);

                    var sortcomplet = new List<string>();
                    // The category's number alias is appended as the last ascending sort key
                    // unless the sort already uses it, so the order is total and the keyset cursor
                    // never skips or repeats rows.
                    HashSet<string> restnumero = new HashSet<string>(new[] { cat.AliasNo });
                    foreach (var k in sortedColumns)
                    {
                        // Direction is detected by the substring "DESC". For example, sort "nom
                        // DESC" with AliasNo "no" gives "-nom, +no".
                        sortcomplet.Add((k.Value.IndexOf("DESC") >= 0 ? "-" : "+") + k.Key);
                        restnumero.Remove(k.Key);
                    }
                    foreach (var k in restnumero)
                    {
                        sortcomplet.Add("+" + k);
                        sortedColumns.Add(new KeyValuePair<string, string>(k, cat.SqlNo + " ASC"));
                    }
                    // The normalized sort is written back to the pager, which is returned to the
                    // caller through result.Pager.
                    pager.Sort = string.Join(", ", sortcomplet);
                    StringBuilder whereOtherSearch = new StringBuilder();
                    StringBuilder whereQuery = new StringBuilder();
                    StringBuilder wherefromPager = new StringBuilder();
                    
                        
                    // Local copies are taken so that replacing the static-filter markers does not
                    // alter the category's stored queries.
                    var basequery = cat.Requete;
                    var basetotalquery = cat.RequeteTI ?? "";

                    var recherchetotaux = new List<string>();

                    // Default text for placeholder {1}; it is replaced by an IN list when there
                    // are search words after the first one.
                    var totalqueryWhere = "'-'";
                    var sb = new StringBuilder();
                    // Builds the ORDER BY list from the same pairs that drive the cursor, so order
                    // and keyset condition stay consistent.
                    foreach (var kvp in sortedColumns)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(", ");
                        }
                        var v = kvp.Value;
                        // Every occurrence of "ordremagasin" in a sort expression becomes "ordre"
                        // in the ORDER BY only; the cursor condition below keeps the column SQL.
                        v = v.Replace("ordremagasin", "ordre");
                        sb.Append(v);
                    }

                    // Copies the totals queries so their static-filter markers can be replaced
                    // without touching the category.
                    if (cat.RequeteTotal != null && cat.RequeteTotal?.Length > 0)
                        foreach (var wheraddtemp in cat.RequeteTotal)
                        {
                            recherchetotaux.Add(wheraddtemp);
                        }


                    

                    if (FiltreTotaux)
                    {
                        // The first word is the main search term; the remaining words become the
                        // sub-searches and the quoted IN list.
                        string rtrim = rechercher_list[0];
                        rechercher_list.RemoveAt(0);
                        if (rechercher_list.Count > 0)
                        {
                            totalqueryWhere = StringSQL.GenerationINCote(rechercher_list);
                        }
                        DateTime? dtW;
                        // Words of four or more characters are tried as dates; a parse failure
                        // just leaves no date.
                        if (rtrim.Length >= 4)
                        {
                            try
                            {
                                dtW = FormatDate.newGetDate(rtrim);
                            }
                            catch
                            {
                                dtW = null;
                            }
                        }
                        else
                        {
                            dtW = null;
                        }


                        // WhereRecherche is a format string: {0} main word, {1} IN list, {2}
                        // store, {3} SQL date or the fixed filler, {4} the word without leading
                        // zeros. For example, "00123" gives {4} = "123".
                        if (rtrim != "" || dtW.HasValue)
                            whereOtherSearch.AppendFormat(
                                "(" + (cat.WhereRecherche != "" ? cat.WhereRecherche : "true") + ")",
                                rtrim,
                                totalqueryWhere,
                                valNoMagasin,
                                dtW.HasValue ? StringSQL.FormatSQLDate(dtW.Value) : "§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§",
                                rtrim.TrimStart('0').Trim());
                        else
                        {
                            // With no main word and no date, the search clause matches every row.
                            whereOtherSearch.Append("true");
                        }
                        // Each remaining word must also match: "a b c" gives the main clause for
                        // "a" followed by " AND ((clause for b) AND (clause for c))".
                        if (rechercher_list.Count > 0 && cat.WhereSousRecherche.Length > 0)
                        {
                            whereOtherSearch.Append(" AND (");
                            int recherche_tbl_cpt = 0;
                            foreach (var rtrim2 in rechercher_list)
                            {
                                if (recherche_tbl_cpt > 0) whereOtherSearch.Append(" AND ");
                                whereOtherSearch.Append('(');
                                // The date is reset for each word so a date parsed from an earlier
                                // word is not reused.
                                dtW = null;
                                if (rtrim2.Length >= 4)
                                {
                                    try
                                    {
                                        dtW = FormatDate.newGetDate(rtrim2);

                                    }
                                    catch
                                    {
                                    }
                                }
                                whereOtherSearch.AppendFormat(
                                            cat.WhereSousRecherche,
                                            rtrim2,
                                            totalqueryWhere,
                                            valNoMagasin,
                                            dtW.HasValue ? StringSQL.FormatSQLDate(dtW.Value) : "§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§§");
                                whereOtherSearch.Append(')');
                                recherche_tbl_cpt++;
                            }
                            whereOtherSearch.Append(')');
                        }

                        // Each static filter builds its SQL and substitutes it for its Remplacer
                        // marker in the base, count and totals queries.
                        if (cat.FiltresStatique.Count > 0)
                        {
                            foreach (var fs in cat.FiltresStatique)
                            {
                                string FiltCompId = "";
                                string FiltCompGUID = "";
                                // FiltreParams counts as a static-filter selector only when it
                                // starts with "filtresstatique|"; the second part is the component
                                // id and an optional third part holds GUID=value pairs.
                                if (FiltreParams.IndexOf("filtresstatique|") == 0)
                                {
                                    //filtre|1234-1234-1234-1234
                                    //filtre|1234-1234-1234-1234|GUID1=val1;GUID2=val2;GUID3=val3
                                    var spFiltersTable = FiltreParams.Split('|');
                                    FiltCompId = spFiltersTable[1];
                                    if (spFiltersTable.Length > 2)
                                        FiltCompGUID = spFiltersTable[2];
                                }

                                // The exclusions, the filter definition and the query filter are
                                // applied in that order before SQLFilter is read.
                                UserFilterComponent filtreComp = GetFiltrecompent(ctx, FiltCompId, FiltCompGUID, ctx.UserParams.XmlFilter);
                                if (fs.FixExcludeTable != null && fs.FixExcludeTable.Length > 0)
                                    filtreComp.FixExcludeTable(fs.FixExcludeTable);
                                AppliqueFiltre(ctx, fs.Filtre, filtreComp);
                                filtreComp.FilterQuery(fs.QueryFiltre);

                                var SQLStaticFilter = filtreComp.SQLFilter;
                                // An empty filter, or one that is only "()", becomes "true" so the
                                // substituted SQL stays valid.
                                if (SQLStaticFilter == "" || SQLStaticFilter == "()") SQLStaticFilter = "true";
                                basequery = basequery.Replace(fs.Remplacer, SQLStaticFilter);
                                basetotalquery = basetotalquery.Replace(fs.Remplacer, SQLStaticFilter);
                                if (recherchetotaux != null && recherchetotaux.Count > 0)
                                {
                                    for (int j = 0; j < recherchetotaux.Count; j++)
                                    {
                                        recherchetotaux[j] = recherchetotaux[j].Replace(fs.Remplacer, SQLStaticFilter);
                                    }
                                }
                            }
                        }

                        // The matching named filter is formatted with six fixed arguments
                        // {0}..{5}: "true", "true", store, "true", NUR, link or 0. The escaped
                        // comma-separated FiltreParams values follow from {6}, so "10,20" gives
                        // {6} = "10" and {7} = "20".
                        if (FiltreGUID != "")
                        {
                            foreach (var f in cat.Filtres)
                            {
                                if (f.GUID == FiltreGUID)
                                {
                                    var parametresfiltre = new List<string>(new[] { "true", "true", valNoMagasin.ToString(), "true", (ctx.NUR).ToString(), (no_lien ?? 0).ToString() });
                                    parametresfiltre.AddRange(FiltreParams.Split(',').Select(p => FormatString.SqlEscape(p)));
                                    whereOtherSearch.AppendFormat(
                                                    " AND ({0})",
                                                    string.Format(
                                                        f.SQL,
                                                        parametresfiltre.ToArray()));
                                }
                            }
                        }


                        if (whereOtherSearch.Length == 0) whereOtherSearch.Append("true");


                        // The count uses the category's dedicated count query when present,
                        // otherwise it wraps the list query in SELECT COUNT(*).
                        if (pager.TI)
                        {
                            if (!string.IsNullOrEmpty(basetotalquery))
                            {

                                // Placeholder {3} is "true" here, so the count covers the whole
                                // filtered list and ignores the cursor position; {8} is empty.
                                tempquery = string.Format(
                                        basetotalquery,
                                        whereOtherSearch.ToString(),
                                        totalqueryWhere,
                                        valNoMagasin,
                                        true,
                                        (ctx.NUR),
                                        no_lien ?? 0,
                                        cat.GetOptions(Option),
                                        session.NoProfil,
                                        "",
                                        "," + string.Join(",", selectcolonnes)
                                );
                            }
                            else
                            {
                                var formatedquery = string.Format(
                                        basequery,
                                        whereOtherSearch.ToString(),
                                        totalqueryWhere,
                                        valNoMagasin,
                                        true,
                                        (ctx.NUR),
                                        no_lien ?? 0,
                                        cat.GetOptions(Option),
                                        session.NoProfil,
                                        "",
                                        "," + string.Join(",", selectcolonnes)
                                );

                                tempquery = "SELECT COUNT(*) FROM (" + formatedquery + ") AS countTbl";
                            }

                            // The count is taken before any page row is read.
                            result.TotalItems = ctx.SqlQueryScalar<int>(tempquery);
                        }

                        // A cursor from a previous page is decoded into one value per sort column;
                        // a cursor that cannot be decoded is an error.
                        if (pager.From != null && pager.From != "")
                        {
                            string[] f = cat.GetFieldValueFromCursorTag(pager.From);
                            if (f == null)
                            {
                                throw new Exception("impossible de décoder le curseur du pager !");
                            }
                            // Builds the keyset condition. For columns c1, c2 with values v1, v2
                            // in ascending order it gives "(c1 > v1 OR (c1 = v1 AND (c2 > v2)))";
                            // descending columns use "<".
                            for (int i = 0; i < sortedColumns.Count; i++)
                            {
                                var stol = cat.GetColumnsSQL(sortedColumns[i].Key, ColonnesAdd);
                                // Values are escaped, quoted and later lower-cased to match the
                                // LOWER() column expressions; a column missing from the cursor
                                // compares with null.
                                var stol_v = f.Length > i ? "'" + FormatString.SqlEscape(f[i]) + "'" : "null";
                                wherefromPager.Append("("); //pouur le ~t> ou ~t< avec null
                                wherefromPager.Append(stol);

                                if (sortedColumns[i].Value.IndexOf("ASC") >= 0)
                                {
                                    wherefromPager.Append(" > ");
                                }
                                else
                                {
                                    wherefromPager.Append(" < ");
                                }
                                wherefromPager.Append(stol_v.ToLower());
                                if (i + 1 < sortedColumns.Count)
                                {
                                    wherefromPager.Append(" OR (");
                                    wherefromPager.Append(stol);
                                    wherefromPager.Append(" = ");
                                    wherefromPager.Append(stol_v.ToLower());
                                    wherefromPager.Append(" AND ");

                                }
                            }
                            // 2n - 1 closing parentheses balance the n opened by each column and
                            // the n - 1 opened by each " OR (".
                            wherefromPager.Append("".PadLeft((sortedColumns.Count * 2) - 1, ')'));
                        }
                    }

                    string wherepage = "";


                    // Single-record mode: the base query is cut before its last WHERE, or before
                    // an earlier "where ({0})" when one exists, and receives " {0}" as its new
                    // WHERE.
                    if (no.HasValue && no != -1)
                    {

                        string colJoin = "";
                        int colJoinpos;
                        int colWherepos;

                        // Any trailing GROUP BY text is kept so it can be appended again after the
                        // new WHERE clause.
                        colJoinpos = basequery.LastIndexOf("GROUP BY", StringComparison.OrdinalIgnoreCase);
                        if (colJoinpos >= 0)
                        {
                            colJoin = basequery.Substring(colJoinpos, basequery.Length - colJoinpos);
                            colWherepos = basequery.LastIndexOf("GROUP BY", StringComparison.OrdinalIgnoreCase);
                            if (colWherepos >= 0)
                            {
                                colJoin = basequery.Substring(colWherepos, basequery.Length - colWherepos);
                                colJoinpos = colWherepos;
                            }
                        }

                        colWherepos = basequery.LastIndexOf("where", StringComparison.OrdinalIgnoreCase);
                        if (colWherepos >= 0)
                        {
                            basequery = basequery.Substring(0, colWherepos);
                            var wherepos = basequery.LastIndexOf("where ({0})", StringComparison.OrdinalIgnoreCase);
                            if (wherepos >= 0)
                            {
                                basequery = basequery.Substring(0, wherepos);
                                colWherepos = wherepos;
                            }
                        }

                        // The number filter replaces the list's search and cursor clauses, and
                        // this mode adds no ORDER BY or LIMIT.
                        basequery += " {0}";

                        whereQuery.Append(" WHERE ");
                        whereQuery.Append(cat.SqlNo);
                        whereQuery.Append(" = ");
                        whereQuery.Append(no.Value);
                        if (cat.addWhereFiltreNo != null && cat.addWhereFiltreNo != "")
                        {
                            whereQuery.Append(" AND ");
                            whereQuery.Append(cat.addWhereFiltreNo);
                        }
                        // The GROUP BY is put back only when it started after the cut point, since
                        // the cut removed it.
                        if (colJoin != "" && colJoinpos > colWherepos)
                        { //inversionjointureetwher
                            basequery = basequery + " " + colJoin;
                        }
                    }
                    else
                    {
                        // List mode reuses the search builder itself as the WHERE clause.
                        whereQuery = whereOtherSearch;
                        // One row more than the page size is requested to detect a next page: Nb =
                        // 50 gives LIMIT 51, and Nb = 0 gives LIMIT ALL.
                        wherepage = " ORDER BY " + sb + " LIMIT " + (pager.Nb == 0 ? "ALL" : (Math.Abs(pager.Nb) + 1).ToString());
                    }



                    // Without a cursor, placeholder {3} of the page and totals queries matches
                    // every row.
                    if (wherefromPager.Length == 0) wherefromPager.Append("true");

                    var oneRead = false;
                    int aliasno = -1;
                    var autreChamp = new List<int>();
                    result.Items = new List<Pageligne>();
                    int done = 0;
                    // A size of 0 means no limit on the rows kept; otherwise the absolute size is
                    // used.
                    var todo = (pager.Nb == 0 ? int.MaxValue : Math.Abs(pager.Nb));
                    string tag = null;


                    // The page query differs from the count query: {3} carries the cursor
                    // condition and {8} carries SortAlterne.
                    tempquery = string.Format(basequery + wherepage,
                       whereQuery.ToString(),
                       totalqueryWhere,
                       valNoMagasin,
                       wherefromPager.ToString(),
                       (ctx.NUR),
                       no_lien ?? 0,
                       cat.GetOptions(Option),
                       session.NoProfil,
                       SortAlterne,
                       "," + string.Join(",", selectcolonnes));

                    ctx.SQLReader(tempquery, 12, 50, 50, row =>
                    {

                        // The tag is computed from the first row only and is shared by every item
                        // of the page.
                        if (done == 0)
                        {
                            tag = cat.GetTagFromRow(row);
                            oneRead = true;
                            aliasno = row.GetInt32(cat.AliasNo);
                            foreach (var v in cat.Tor)
                            {
                                if (v.AliasNo != null)
                                {
                                    autreChamp.Add(Convert.ToInt32(row.GetValue(v.AliasNo)));
                                }
                            }
                        }
                        done++;

                        if ((todo--) > 0)
                        {
                            result.Items.Add(new Pageligne()
                            {
                                Tag = tag,
                                No_tarif = (long?)row.GetValue("NoTar"),
                                Niveau = row.Has("Niveau") ? row.GetInt32("Niveau") : 0,
                                Champ = cat.Tor.Select(t => row.GetValue(t.AliasNo)).Where(d => d != null).Distinct().ToDictionary(d => d),
                                Datas = cat.GetColumnsData(row, ColonnesAdd)
                            });
                        }
                        else if (pager.Nb != 0)
                        {
                            result.PagerNext = cat.newpager(row, true);
                        }
                    });



                    // Totals run when filters were built, no is not -1 and no previous-page cursor
                    // is set on the result.
                    if (FiltreTotaux && no != -1 && result.PagerPrevious == null)
                    {
                        foreach (var wheradd in recherchetotaux)
                        {

                            // Totals queries receive {0}..{6} only, including the cursor condition
                            // in {3}, so any higher placeholder in them would fail formatting.
                            tempquery = string.Format(wheradd,
                                whereOtherSearch.ToString(),
                                totalqueryWhere,
                                valNoMagasin,
                                wherefromPager.ToString(),
                                (ctx.NUR),
                                no_lien ?? 0,
                                cat.GetOptions(Option)
                                );

                            ctx.SQLReader(tempquery, 12, 50, 50, p =>
                            {

                                // Column groups are read as TotalInit0, TotalInit1 and so on until
                                // a name is missing, and the key keeps advancing past null
                                // columns. For example, a null TotalInit0 and a TotalInit1 of 5
                                // give Totaux {1: 5}.
                                int auchamp = 0;
                                int ti = 0;
                                while (p.HasColumnName("TotalInit" + ti))
                                {
                                    if (!p.IsDBNull("TotalInit" + ti))
                                    {
                                        if (result.TotalInit == null)
                                        {
                                            result.TotalInit = new PageTotaux();
                                            result.TotalInit.Totaux = new Dictionary<int, Double>();
                                            result.TotalInit.TotauxUe = new Dictionary<int, Double>();
                                        }
                                        // The TotalInitUe column with the same index is read only
                                        // when TotalInit is not null. Dictionary.Add throws if a
                                        // later row fills an index that is already set.
                                        result.TotalInit.TotauxUe.Add(auchamp, p.GetDouble("TotalInitUe" + ti));
                                        result.TotalInit.Totaux.Add(auchamp, p.GetDouble("TotalInit" + ti));
                                    }
                                    auchamp++;
                                    ti++;
                                }


                                ti = 0;
                                auchamp = 0;
                                // Movement totals follow the same naming, null and indexing rules
                                // with TotalMvt and TotalMvtUe.
                                while (p.HasColumnName("TotalMvt" + ti))
                                {
                                    if (!p.IsDBNull("TotalMvt" + ti))
                                    {
                                        if (result.TotalMvt == null)
                                        {
                                            result.TotalMvt = new PageTotaux();
                                            result.TotalMvt.Totaux = new Dictionary<int, Double>();
                                            result.TotalMvt.TotauxUe = new Dictionary<int, Double>();
                                        }
                                        result.TotalMvt.TotauxUe.Add(auchamp, p.GetDouble("TotalMvtUe" + ti));
                                        result.TotalMvt.Totaux.Add(auchamp, p.GetDouble("TotalMvt" + ti));
                                    }
                                    auchamp++;
                                    ti++;
                                }

                                ti = 0;
                                auchamp = 0;
                                // The general totals use Total and TotalUe the same way.
                                while (p.HasColumnName("Total" + ti))
                                {
                                    if (!p.IsDBNull("Total" + ti))
                                    {
                                        if (result.Total == null)
                                        {
                                            result.Total = new PageTotaux();
                                            result.Total.Totaux = new Dictionary<int, Double>();
                                            result.Total.TotauxUe = new Dictionary<int, Double>();
                                        }
                                        result.Total.TotauxUe.Add(auchamp, p.GetDouble("TotalUe" + ti));
                                        result.Total.Totaux.Add(auchamp, p.GetDouble("Total" + ti));
                                    }
                                    auchamp++;
                                    ti++;
                                }

                                //souscriteres
                                ti = 0;
                                // Sub-criteria are read while Colonne{n}_Titre exists; the type is
                                // the alias of the category column whose Sql equals
                                // Colonne{n}_Sql, or that SQL text itself when no column matches.
                                while (p.HasColumnName("Colonne" + ti + "_Titre"))
                                {
                                    var ind = ti;
                                    result.AddItemSousCritere(new SousCritere
                                    {
                                        Type = cat.Colonnes.FirstOrDefault(c => c.Sql == p.GetStr("Colonne" + ind + "_Sql"))?.Alias ?? p.GetStr("Colonne" + ind + "_Sql"),
                                        Titre = p.GetStr("Colonne" + ind + "_Titre"),
                                        Pager = cat.newpager(p, false, ind),
                                    });
                                    ti++;
                                }
                            });
                        }
                    }

                    // For a negative page size the rows are reversed and the next and previous
                    // cursors swapped, so a backward page is returned in display order.
                    if (pager.Nb < 0)
                    {
                        result.Items.Reverse();

                        var tp = result.PagerNext;
                        result.PagerNext = result.PagerPrevious;
                        result.PagerPrevious = tp;
                    }
                    // Cursor signs encode direction for the following request: next pages
                    // positive, previous pages negative.
                    if (result.PagerNext != null)
                    {
                        result.PagerNext.Nb = Math.Abs(result.PagerNext.Nb);
                    }
                    if (result.PagerPrevious != null)
                    {
                        result.PagerPrevious.Nb = -Math.Abs(result.PagerPrevious.Nb);
                    }


                    // The saved column layout for this list comes from the user parameters; the
                    // store passed is 0 unless NoMagasin was given, unlike valNoMagasin.
                    var cols = ctx.UserParams.getGuid(GUID);
                    result.Colonnes = cat.GetColonnePages(ctx, cols, !NoMagasin.HasValue ? 0 : NoMagasin.Value, ColonnesAdd);
                    // The list counts as filterable only when the category has static filters.
                    result.IsFiltrable = cat.FiltresStatique.Count > 0;
                    result.Exportable = cat.Exportable;
                }

                
            }
            catch (TemplateObjet.CancelException)
            {
                //S'il est demandé l'arrêt du reader le GetBrowse est annulé
                ctx.Logs.Debug($"GetBrowse annulé : {GUID}");
                // On cancellation the browse key is released, and the cancel request on the
                // progress tracker is cleared before leaving.
                if (cleBrowse != null)
                    LibereBrowseEnCours(ctx, cleBrowse);
                ctx.ProgressTraitment.ResetCancel();
                // Guarded requests report cancellation as an obsolete browse; unguarded ones
                // return an empty result, which gets the default pager below.
                if (cleBrowse != null)
                    throw new BrowseObsoleteException(GUID);
                result = new PagedResultBrowse();
            }
            catch (Exception ex)
            {
                // Logs the list, the exception and the last query text built before the failure,
                // then rethrows the original exception.
                ctx.Logs.Warning(GUID);
                ctx.Logs.Warning("GetBrowse " + ex.ToString());
                ctx.Logs.Warning(tempquery);
                throw;
            }
            finally
            {
                // Releases the browse key on every exit path, including success and rethrown
                // errors.
                if (cleBrowse != null)
                    LibereBrowseEnCours(ctx, cleBrowse);
            }


            
            // A null Pager means no category was processed or the request was cancelled; the
            // caller then gets PagerConfig.All with the default size.
            if (result.Pager == null)
            {
                pager = WebServiceCore.SQL.PagerConfig.All;
                pager.Nb = max_page_defaut;
            }
            result.Pager = pager;

            return result;
        }
    }
}

/*
 * Exposes REST endpoints on the partial Query class that write a row into a named table, page
 * through log lines, and browse lists, plus bookkeeping that cancels superseded browse requests.
 * PostWrite finds the target row number from NoTable or from unique-key fields, then either
 * inserts through the replicator and reads back the new number, or reads the stored values and
 * sends only the changed fields as an update. PostWriteIU maps the fields and hands them, with
 * Keys, to a single insert-or-update instruction. GetLog streams log lines for one NUR over a day
 * range, filters them, counts every match and keeps a 1000-line page. The cancellation helpers
 * share _BrowseEnCours under _BrowseEnCoursSync, keyed by session/GUID/no/no_lien/from.
 */
using ApiPolaris.CommonApi.Models;
using logger;
using piu_GestionStock.Metier.BaseSetup.CommonApi.Models;
using RepCommon;
using RepCommon.Constantes;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet;
using TemplateObjet.API;
using WebServiceCore.RestApi;
using WebServiceCore.SQL;



namespace ApiPolaris.CommonApi
{
    public partial class Query : IRestAPI
    {
        /// <summary>
        /// The result depends only on whether ctx.Rights contains RIGHT_ECRITURE_TABLES; session
        /// and Table do not affect it, so the answer is the same for every table.
        /// </summary>
        [RestApi]
        [RestApiDoc("Get")]
        [return: RestApiDoc("Retourne si l'utilisateur a le droit d'écrire sur la table")]
        public bool GetIsDroit(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Nom de la table")] string Table)
        {
            return ctx.Rights.Contains(IOLicence.CSTRights.RIGHT_ECRITURE_TABLES);
        }


        /// <summary>
        /// Throwing guard called first by each write endpoint: it returns quietly when the right is
        /// present, otherwise it throws with the table name in the message, so no lookup, SQL or
        /// replicator call happens.
        /// </summary>
        private void _GetIsDroit(ContexteReplicateur ctx, WebServiceSession session, string Table)
        {
           
                if (GetIsDroit(ctx, session, Table))
                {
                    return;
                }
                throw new Exception("Vous n'avez pas le droit d'écrire sur la table " + Table);
            
        }


        /// <summary>
        /// Per-field overload: Champ is not used, so every field gets the table-level answer; a
        /// false result makes the write loops skip that field instead of failing the request.
        /// </summary>
        private bool _GetIsDroit(ContexteReplicateur ctx, WebServiceSession session, string Table, string Champ)
        {
           
                return GetIsDroit(ctx, session, Table);
            
        }
        
        [RestApi]
        [RestApiDoc("Post")]
        [return: RestApiDoc("Ecriture table X")]
        public StuctureWrite PostWrite(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Structure d'enregistrement")][RestApiParam(Location = ParamLocation.Body)] StuctureWrite StuctureWrite)
        {
            _GetIsDroit(ctx, session, StuctureWrite.Table);
            


            //Construire la liste des Field
            List<Field> ListeChampTable = new List<Field>();

            // When unique-key fields are supplied, the lookup result replaces any NoTable sent by
            // the caller; a null result turns the call into an insert.
            if (StuctureWrite.ListeCleUnique != null && StuctureWrite.ListeCleUnique.Count > 0)
            {
                // If the schema lookup returns null for the table name, the request fails with
                // "Table inconnue" before any SQL is built.
                var champsTable = ctx.Pool.BaseSchema[StuctureWrite.Table]?.Champs.ToArray();
                if (champsTable == null)
                    throw new Exception("Table inconnue : " + StuctureWrite.Table);

                StringBuilder Querier = new StringBuilder();
                Querier.Append("SELECT no_" + StuctureWrite.Table + " FROM " + StuctureWrite.Table + " WHERE ");
                foreach (ApiPolaris.CommonApi.Models.Champ Champ in StuctureWrite.ListeCleUnique)
                {
                    // Each key name must be one of the table's columns; the check runs before the
                    // name is placed in the SQL text.
                    if (!champsTable.Any(c => c.Nom == Champ.NomChamp))
                        throw new Exception("Champ inconnu : " + Champ.NomChamp);
                    // Each key adds name = 'value' AND with single quotes doubled, e.g. code with
                    // value O'Neil gives code = 'O''Neil' AND; a null value yields code = '' AND.
                    Querier.Append(Champ.NomChamp + " = '"+ Champ.ValeurChamp?.ToString()?.Replace("'", "''") + "' AND ");
                }
                // Closes the trailing AND, so only rows with quarantaine = 0 match, e.g. SELECT
                // no_article FROM article WHERE code = 'A1' AND quarantaine = 0.
                Querier.Append("quarantaine = 0");
                // The selected column is no_ followed by the table name; whatever SqlGet returns
                // becomes NoTable, so a null result sends the code into the insert branch.
                StuctureWrite.NoTable = ctx.SqlGet<long?>(Querier.ToString());

            }

            //Calculer le no
            if (StuctureWrite.NoTable == null) //insert
            {
                // Maps each allowed field by runtime type: decimal stays decimal, int or long
                // become Int64, double stays double, strings are kept; a value of any other type,
                // including null, matches no test and is left out of the insert.
                foreach (ApiPolaris.CommonApi.Models.Champ Champ in StuctureWrite.ListeChamp)
                {
                    if (_GetIsDroit(ctx, session, StuctureWrite.Table, Champ.NomChamp))
                    {


                        if (Champ.ValeurChamp is decimal)
                        {
                            ListeChampTable.Add(new Field(Champ.NomChamp, (decimal)Champ.ValeurChamp));
                        }
                        else if (Champ.ValeurChamp is int || Champ.ValeurChamp is long)
                        {
                            ListeChampTable.Add(new Field(Champ.NomChamp, Convert.ToInt64(Champ.ValeurChamp)));
                        }
                        // This is a separate if, not chained to the branches above; a value has a
                        // single runtime type, so at most one Field is still added per value.
                        if (Champ.ValeurChamp is double)
                        {
                            ListeChampTable.Add(new Field(Champ.NomChamp, (double)Champ.ValeurChamp));
                        }
                        else if (Champ.ValeurChamp is string)
                        {

                            ListeChampTable.Add(new Field(Champ.NomChamp, (string)Champ.ValeurChamp != null ? (string)Champ.ValeurChamp : (string)Champ.Default));
                        }
                    }
                    
                    }
             
                // The MagicField built from GetNoSql is appended last; after the send, exactly one
                // entry is expected in NoReturns.ListMagic and its Valeur becomes the new row
                // number.
                ListeChampTable.Add(new MagicField(StuctureWrite.GetNoSql()));

                // Récuperer les magiques
                NoReturns NoReturns = ctx.SendToReplicateur(new InstInsertToUpdateMagic(StuctureWrite.Table, ListeChampTable.ToArray()), RepPriorities.UI, JobTypes.Single, null, false);

                // A null NoReturns or any count other than one is treated as a failed insert and
                // reported with Themes in the message.
                if ((NoReturns != null) && (NoReturns.ListMagic.Count == 1))
                {
                    StuctureWrite.NoTable = Convert.ToInt64(NoReturns.ListMagic[0].Valeur);
                }
                else
                {
                    throw new Exception("Erreur lors de l'insertion du " + StuctureWrite.Themes);
                }
            }
            else //update
            {
                // Update path: reads the stored values of the requested fields so that only fields
                // whose value differs are sent to the replicator.
                var prop = ctx.Pool.BaseSchema[StuctureWrite.Table].Champs.ToArray();
                StringBuilder Querier = new StringBuilder();
                Querier.Append("SELECT ");
                // Fields not found in the schema are left out of the SELECT; json and jsonb
                // columns are cast to varchar, so their values come back as text and go through
                // the string comparison below.
                foreach (ApiPolaris.CommonApi.Models.Champ Champ in StuctureWrite.ListeChamp)
                {
                    var desc = prop.FirstOrDefault(c => c.Nom == Champ.NomChamp);
                    if (desc == null) continue;
                    Querier.Append(Champ.NomChamp + (desc.TypeChamp == "json" || desc.TypeChamp == "jsonb" ? "::varchar," : ","));

                }

                // Drops the comma left after the last selected field.
                Querier.Remove(Querier.Length - 1, 1);
                // Targets the single row whose GetNoSql column equals NoTable, e.g. SELECT
                // prix,attrs::varchar FROM article WHERE <GetNoSql()> = 42.
                Querier.Append(" FROM " + StuctureWrite.Table + " WHERE " + StuctureWrite.GetNoSql() + " = " + StuctureWrite.NoTable.ToString());

                // The callback compares each requested field with the value read for it and
                // appends a Field to ListeChampTable only when the two differ.
                ctx.SQLReader(Querier.ToString(), delegate (RepGestionSQL.SQLReaderResult data)
                {
                    foreach (ApiPolaris.CommonApi.Models.Champ Champ in StuctureWrite.ListeChamp)
                    {
                        if (_GetIsDroit(ctx, session, StuctureWrite.Table, Champ.NomChamp))
                        {

                            // Fields missing from the schema were not selected, so they get -1 and
                            // are skipped instead of calling GetOrdinal on an absent column.
                            int ordinal = prop.Any(c => c.Nom == Champ.NomChamp) ? data.DataReader.GetOrdinal(Champ.NomChamp) : -1;
                            if (ordinal >= 0)
                            {
                                object tobj = data.DataReader.GetValue(ordinal);
                                // Numeric comparisons treat a null incoming value as 0: a stored
                                // decimal 12.50 with a null ValeurChamp gives nval 0, which
                                // differs, so the field is sent as 0.
                                if (tobj is decimal)
                                {
                                    decimal nval = Convert.ToDecimal(Champ.ValeurChamp != null ? Champ.ValeurChamp : 0);
                                    if (((decimal?)tobj) != nval)
                                    {
                                        ListeChampTable.Add(new Field(Champ.NomChamp, nval));
                                    }
                                }
                                else if (tobj is int)
                                {
                                    // Convert.ToInt32 throws when the incoming value does not fit
                                    // in an int, which stops the comparison.
                                    int nval = Convert.ToInt32(Champ.ValeurChamp != null ? Champ.ValeurChamp : 0);
                                    if (((int?)tobj) != nval)
                                    {
                                        ListeChampTable.Add(new Field(Champ.NomChamp, nval));
                                    }
                                }
                                else if (tobj is long)
                                {
                                    long nval = Convert.ToInt64(Champ.ValeurChamp != null ? Champ.ValeurChamp : 0);
                                    if (((long?)tobj) != nval)
                                    {
                                        ListeChampTable.Add(new Field(Champ.NomChamp, nval));
                                    }
                                }
                                else if (tobj is double)
                                {
                                    double nval = Convert.ToDouble(Champ.ValeurChamp != null ? Champ.ValeurChamp : 0);
                                    if ((double)tobj != nval)
                                    {
                                        ListeChampTable.Add(new Field(Champ.NomChamp, nval));
                                    }
                                }

                                else if (tobj is string)
                                {
                                    // For strings a null incoming value falls back to Default
                                    // before comparing, e.g. stored "A" with null value and
                                    // Default "B" sends "B".
                                    string nval = Convert.ToString(Champ.ValeurChamp != null ? Champ.ValeurChamp : Champ.Default);
                                    if (((string)tobj != nval))
                                    {
                                        ListeChampTable.Add(new Field(Champ.NomChamp, nval));
                                    }
                                }
                                else if (tobj is null || tobj is DBNull)
                                {
                                    // When the stored value is null, the field is sent with no
                                    // comparison, as the incoming value's ToString or as null.
                                    ListeChampTable.Add(new Field(Champ.NomChamp, Champ.ValeurChamp != null ? Champ.ValeurChamp.ToString() : null));
                                }
                                    else
                                {
                                    // Any other stored type, such as a date or boolean column,
                                    // raises this exception instead of being compared.
                                    throw new Exception("Type non supporte dans PostWrite");
                                }
                            }
                    }
                    }
                });

                //on remet a 0 la quarantaine si existe
                var quarantaine = prop.FirstOrDefault(c => c.Nom == "quarantaine");
                // The quarantaine reset is added whenever the table has that column, so for such
                // tables the list is never empty and an update is sent even when no other field
                // changed.
                if(quarantaine!=null)
                    ListeChampTable.Add(new Field("quarantaine", 0));

                if (ListeChampTable.Count > 0)
                {
                    // InsUpdateMagic targets the existing row by NoTable; its return value is not
                    // read.
                    ctx.SendToReplicateur(new InsUpdateMagic(StuctureWrite.Table, ListeChampTable.ToArray(), StuctureWrite.NoTable), RepPriorities.UI, JobTypes.Single, null, false);
                }
            }


            // Returns the caller's object, with NoTable filled in by the key lookup or the insert.
            return StuctureWrite;
        }
        /// <summary>
        /// Vérifier en fonction de la clé unique si existe si oui update sinon insert
        /// </summary>
        
        [RestApi]
        [RestApiDoc("Post")]
        [return: RestApiDoc("Ecriture table X sur insertion ou mise à jour")]
        public StuctureWrite PostWriteIU(ContexteReplicateur ctx, WebServiceSession session, [RestApiDoc("Structure d'enregistrement")][RestApiParam(Location = ParamLocation.Body)] StuctureWrite StuctureWrite)
        {
            // Same guard as PostWrite: without the write right the request stops here.
            _GetIsDroit(ctx, session, StuctureWrite.Table);

            //Construire la liste des Field
            List<Field> _ListeChampTable = new List<Field>();

            // The schema is read here only to check whether the table has a quarantaine column.
            var prop = ctx.Pool.BaseSchema[StuctureWrite.Table].Champs.ToArray();

            // Same type mapping as the PostWrite insert: only decimal, int, long, double and
            // string values become fields; null and other types are left out.
            foreach (ApiPolaris.CommonApi.Models.Champ Champ in StuctureWrite.ListeChamp)
            {

                if (_GetIsDroit(ctx, session, StuctureWrite.Table, Champ.NomChamp))
                {
                    if (Champ.ValeurChamp is decimal)
                    {
                        _ListeChampTable.Add(new Field(Champ.NomChamp, (decimal)Champ.ValeurChamp));
                    }
                    else if (Champ.ValeurChamp is int || Champ.ValeurChamp is long)
                    {
                        _ListeChampTable.Add(new Field(Champ.NomChamp, Convert.ToInt64(Champ.ValeurChamp)));
                    }
                    if (Champ.ValeurChamp is double)
                    {
                        _ListeChampTable.Add(new Field(Champ.NomChamp, (double)Champ.ValeurChamp));
                    }
                    else if (Champ.ValeurChamp is string)
                    {

                        _ListeChampTable.Add(new Field(Champ.NomChamp, (string)Champ.ValeurChamp != null ? (string)Champ.ValeurChamp : (string)Champ.Default));
                    }
                }          
                
            }

            //on remet a 0 la quarantaine si existe
            var quarantaine = prop.FirstOrDefault(c => c.Nom == "quarantaine");
            // The quarantaine reset is added whenever the column exists, so such tables always
            // produce a send.
            if (quarantaine != null)
                _ListeChampTable.Add(new Field("quarantaine", 0));

            if (_ListeChampTable.Count > 0)
            {
                // Keys and the mapped fields go to the replicator in one instruction; NoTable on
                // the returned object is not set by this method.
                ctx.SendToReplicateur(new InstInsertToUpdateMagic(StuctureWrite.Table, StuctureWrite.Keys, _ListeChampTable.ToArray()), RepPriorities.UI, JobTypes.Single, null, false);
            }


            return StuctureWrite;
        }

        [RestApi]
        [RestApiDoc("Rechercher quelque chose dans les journaux")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public async Task<PagedResultBrowse> GetLog(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("Date de début")] DateTime DateDeb,
            [RestApiDoc("Date de fin")] DateTime? DateFin = null,
            [RestApiDoc("Nur")] int? NUR = null,
            [RestApiDoc("operationID")] string operationID = null,
            [RestApiDoc("contextID")] string contextID = null,
            [RestApiDoc("Filtre : Niveau d'erreur, séparés par une virgule")] string filtreNiveau = null,
            [RestApiDoc("Filtre : appartir de l'heure")] DateTime? HeureDeb = null,
            [RestApiDoc("Filtre : recherche dans le body")] string txtSearchOnBody = null,
            PagerConfig pager = null
            )
        {
            var result = new PagedResultBrowse();
            // An omitted end date means the start day; either way DateFin is pushed to the last
            // millisecond of its day, e.g. midnight becomes 23:59:59.999 the same day.
            if (!DateFin.HasValue)
                DateFin = DateDeb;
            DateFin = DateFin.Value.AddDays(1).AddMilliseconds(-1);

            // Without a NUR argument the caller context's own NUR is read.
            if (!NUR.HasValue)
                NUR = ctx.NUR;

            // Identifiers arrive URL-encoded, so %2F becomes / before comparing with log fields.
            if (operationID != null)
                operationID = Uri.UnescapeDataString(operationID);

            if (contextID != null)
                contextID = Uri.UnescapeDataString(contextID);

            if (HeureDeb != null)
            {
                // Only the time of day of HeureDeb is kept and placed on DateDeb's date, e.g.
                // 14:30:00 becomes DateDeb's day at 14:30:00.
                HeureDeb = new DateTime(DateDeb.Year, DateDeb.Month, DateDeb.Day, HeureDeb.Value.Hour, HeureDeb.Value.Minute, HeureDeb.Value.Second);
            }
            List<LogLevel> niveaux = new List<LogLevel>();

            if (filtreNiveau != null)
            {
                // Each comma-separated item is either a number cast to LogLevel or a name parsed
                // after upper-casing; duplicates are skipped, unparsable items are dropped, and an
                // empty list means no level filter.
                foreach (string niv in filtreNiveau.Split(','))
                {
                    if (niv.Trim().IsEntier())
                    {
                        try
                        {
                            // A number too large for Int32 makes Convert throw; the empty catch
                            // just drops that item.
                            LogLevel nivint = (LogLevel)Convert.ToInt32(niv.Trim());
                            if (!niveaux.Contains(nivint)) niveaux.Add(nivint);
                        }
                        catch { }
                    }
                    else
                    {
                        LogLevel nivint;
                        if (Enum.TryParse(niv.Trim().ToUpper(), out nivint))
                        {
                            if (!niveaux.Contains(nivint)) niveaux.Add(nivint);
                        }
                    }
                }
            }


            // A missing pager or From starts at page 1.
            if (pager == null)
            {
                pager = new PagerConfig();
                pager.From = "1";
            }
            else if (pager.From == null)
                pager.From = "1";
            // The page size is forced to 1000 whatever the caller sent.
            pager.Nb = 1000;
            #region Pager
            int pagee = 1;
            // A From that is not an integer leaves the page at 1.
            try
            {
                if (pager.From.IsEntier())
                {
                    pagee = Convert.ToInt32(pager.From);
                }
            }
            catch { }
            #endregion





            int index = 0;
            int compteur = 0;
            // The page is a 1-based window over matching lines: page 3 gives demarrageAt 2001 and
            // arretAt 3001, keeping matches 2001 to 3000.
            int demarrageAt = ((pagee - 1) * pager.Nb) + 1;
            int arretAt = demarrageAt + pager.Nb;
            bool heurevrais = false;
            #region READ LOGS
            // Reads the logs of a single NUR from DateDeb's day through DateFin's day, one parsed
            // line at a time.
            using (var logReader = new logger.ULogReader(ctx.Logs.LogSystem, new[] { NUR.Value }, DateDeb.Date, DateFin.Value.Date, true))
            {
                ULogParsedLine log;
                while ((log = await logReader.ReadNextAsync().ConfigureAwait(false)) != null)
                {
                    index++;
                    if (operationID != null && log.CtxLogId != operationID)
                        continue;
                    if (contextID != null && log.CtxId != contextID)
                        continue;
                    if (niveaux.Count > 0 && !niveaux.Contains(log.Level))
                        continue;

                    DateTime time = log.Horodatage.DateTime;
                    // The hour test holds only until the first line that reaches it and passes;
                    // from then on heurevrais stays true and later lines are not checked against
                    // HeureDeb.
                    if (HeureDeb != null && time < HeureDeb.Value && heurevrais == false)
                        continue;
                    heurevrais = true;
                    // Case-insensitive substring search, done by lower-casing both the body and
                    // the search text.
                    if (txtSearchOnBody != null && !log.LineBody.ToLower().Contains(txtSearchOnBody.ToLower()))
                        continue;
                    // compteur counts every match, not just those on the page, so reading
                    // continues after the page is full and TotalItems is the total number of
                    // matches.
                    compteur++;
                    if (!(compteur >= demarrageAt && compteur < arretAt))
                        continue;
                    // No is the line's 1-based rank among matches; Datas holds time, level and
                    // body in that order.
                    Pageligne p = new Pageligne()
                    {
                        No = compteur.ToString(),
                        Datas = new string[] { time.ToString(), log.Level.ToString(), log.LineBody }
                    };
                    result.Items.Add(p);
                }
            }
            #endregion

            #region Gestion du pager

            // A single column titled Block describes the rows.
            result.Colonnes.Add(new PageColonne()
            {
                Alias = "Block",
                Titre = "Block",
                Visible = true
            });

            result.TotalItems = compteur;
            result.Pager = pager;

            // From is compared as a string with "1": "2" gives a previous page with From "1",
            // while "1" or "0" gives none.
            if (pager.From.CompareTo("1") > 0 && pager.From != null)
            {
                result.PagerPrevious = new PagerConfig();
                result.PagerPrevious.From = (Convert.ToInt32(pager.From) - 1).ToString();
            }
            else
            {
                result.PagerPrevious = null;
            }
            // A next page exists only when a match beyond the window was counted: on page 1, 1001
            // matches give From "2", while exactly 1000 give none.
            if (compteur >= arretAt)
            {
                result.PagerNext = new PagerConfig();
                result.PagerNext.From = (Convert.ToInt32(pager.From) + 1).ToString();
            }
            else
            {
                result.PagerNext = null;
            }
            #endregion

            return result;
        }

        [RestApi(AllowedConcurrentRequestsByToken=0)]
        [RestApiDoc("Rechercher quelque chose dans la base")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public PagedResultBrowse GetBrowse(ContexteReplicateur ctx, WebServiceSession session, 
            [RestApiDoc("GUID de la liste")] string GUID, 
            [RestApiDoc("Recherche")] string rechercher = "", 
            [RestApiDoc("Lien de table")] long? no_lien = null,
            [RestApiDoc("GUID du filtre")] string FiltreGUID = "",
            [RestApiDoc("Paramètre sur les filtres")] string FiltreParams = "",
            [RestApiDoc("Lien avec un autre magasin")] long? NoMagasin = null,
            [RestApiDoc("option de lien supplémentaire")] string Option = null,
            PagerConfig pager = null
            )
        {
            // Forwards to the full GetBrowse with null as the no argument.
            return GetBrowse(ctx, session, GUID, rechercher, no_lien, null, FiltreGUID, FiltreParams, NoMagasin, Option, pager);
        }

        [RestApi(AllowedConcurrentRequestsByToken = 0)]
        [RestApiDoc("Rechercher quelque chose dans la base")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public PagedResultBrowse GetBrowseSansTotal(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("GUID de la liste")] string GUID,
            [RestApiDoc("Recherche")] string rechercher = "",
            [RestApiDoc("Lien de table")] long? no_lien = null,
            [RestApiDoc("GUID du filtre")] string FiltreGUID = "",
            [RestApiDoc("Paramètre sur les filtres")] string FiltreParams = "",
            [RestApiDoc("Lien avec un autre magasin")] long? NoMagasin = null,
            [RestApiDoc("option de lien supplémentaire")] string Option = null,
            PagerConfig pager = null
            )
        {
            // Same forwarding, but with -1 as the no argument.
            return GetBrowse(ctx, session, GUID, rechercher, no_lien, -1, FiltreGUID, FiltreParams, NoMagasin, Option, pager);
        }


        [RestApi(AllowedConcurrentRequestsByToken = 0)]
        [RestApiDoc("Rechercher quelque chose dans la base, par le No avec le total")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public PagedResultBrowse GetBrowseNoTotal(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("GUID de la liste")] string GUID,
            [RestApiDoc("Numéro interne")] long? no = null,
            [RestApiDoc("Recherche")] string rechercher = "",
            [RestApiDoc("Lien de table")] long? no_lien = null,
            [RestApiDoc("GUID du filtre")] string FiltreGUID = "",
            [RestApiDoc("Paramètre sur les filtres")] string FiltreParams = "",
            [RestApiDoc("Lien avec un autre magasin")] long? NoMagasin = null,
            [RestApiDoc("option de lien supplémentaire")] string Option = null
            )
        {
            // Forwards the caller's no and passes no pager.
            return GetBrowse(ctx, session, GUID, rechercher, no_lien, no, FiltreGUID, FiltreParams, NoMagasin, Option, null);
        }

        [RestApi(AllowedConcurrentRequestsByToken = 0)]
        [RestApiDoc("Rechercher quelque chose dans la base, par le No")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public PagedResultBrowse GetBrowseNo(ContexteReplicateur ctx, WebServiceSession session,
            [RestApiDoc("GUID de la liste")] string GUID,
            [RestApiDoc("Numéro interne")] long? no = null
            )
        {
            // Forwards only GUID and no; search and filter values are empty strings, and Option is
            // "" rather than null.
            return GetBrowse(ctx, session, GUID, "", null, no, "", "", null, "", null);
        }




        static DateTime? DateChangeBrowse { get; set; }

        #region Annulation des requêtes GetBrowse / GetConsult concurrentes

        // Une recherche GetBrowse est en général ré-émise à chaque frappe, alors que
        // la précédente est encore en base. On mémorise donc, par session, GUID, liste
        // et position (from), le ProgressTraitment de la requête en cours : à la
        // suivante, on annule celle-ci avant de relancer la requête SQL.

        static string CleBrowse(WebServiceSession session, string GUID, long? no, long? no_lien, string from)
        {
            // Key segments are session/GUID/no/no_lien/from, with empty segments for null values,
            // e.g. "S/g//7/1"; the session/GUID/ prefix matched by AnnuleBrowsesDeLaSession
            // requires this order.
            return session.ID + "/" + GUID + "/" + (no.HasValue ? no.Value.ToString() : null) + "/" + (no_lien.HasValue ? no_lien.Value.ToString() : null) + "/" + from;
        }

        /// <summary>
        /// Annule la requête GetBrowse précédente sur la même liste/position (si elle
        /// existe) et enregistre le ProgressTraitment de la requête courante.
        /// Retourne false si la requête courante arrive en retard : une requête plus
        /// récente est déjà en cours sur la même liste et position.
        /// </summary>
        private static bool AnnuleBrowseEnCours(ContexteReplicateur ctx, string cle)
        {
            // Without a ProgressTraitment nothing is tracked and the request always proceeds.
            ProgressTraitment Progress = ctx.ProgressTraitment;
            if (Progress == null) return true;

            ProgressTraitment aAnnuler = null;
            lock (_BrowseEnCoursSync)
            {
                // Example: progress 5 is stored, progress 7 arrives, so 5 is cancelled and 7
                // stored; a late 6 then finds 7 > 6 and returns false without registering.
                if (_BrowseEnCours.TryGetValue(cle, out ProgressTraitment precedent) && precedent != Progress)
                {
                    // Une requête plus récente sur la même liste/position est déjà en cours :
                    // cette invocation (livrée en retard, hors d'ordre) ne doit pas annuler
                    // la nouvelle.
                    if (precedent.ID > Progress.ID) return false;
                    aAnnuler = precedent;
                }
                // The current request replaces any entry for the key; re-registering the same
                // progress leaves the entry as it is.
                _BrowseEnCours[cle] = Progress;
            }

            // SystemCancel runs after the lock is released, and a failure is only logged, so the
            // current request still proceeds.
            if (aAnnuler != null)
            {
                // Annulation hors verrou
                try
                {
                    ctx.Logs.Debug("GetBrowse : annulation de la requête précédente ({0})", cle);
                    aAnnuler.SystemCancel();
                }
                catch (Exception ex)
                {
                    ctx.Logs.Warning("GetBrowse : annulation impossible ({0}) : {1}", cle, ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Libère l'entrée de suivi si elle pointe toujours vers la requête courante
        /// (la requête s'est terminée sans être remplacée par une plus récente).
        /// </summary>
        private static void LibereBrowseEnCours(ContexteReplicateur ctx, string cle)
        {
            lock (_BrowseEnCoursSync)
            {
                // The entry is removed only if it still points at this request; an entry already
                // replaced by a newer request stays for that request.
                if (_BrowseEnCours.TryGetValue(cle, out ProgressTraitment t) && t == ctx.ProgressTraitment)
                    _BrowseEnCours.Remove(cle);
            }
        }

        /// <summary>
        /// Annule toutes les requêtes GetBrowse en cours pour une session et une liste,
        /// quelle que soit la position (from) courante.
        /// </summary>
        private static int AnnuleBrowsesDeLaSession(TemplateObjet.ProgressTraitment tt, WebServiceSession session, string GUID)
        {
            // Matches every from, no and no_lien for the session and list; the endpoint
            // lower-cases GUID first, so only keys built from a lower-case GUID match.
            string prefixe = session.ID + "/" + GUID + "/";
            var aAnnuler = new List<ProgressTraitment>();
            // Matching entries are copied under the lock and cancelled after it is released;
            // entries are not removed here.
            lock (_BrowseEnCoursSync)
            {
                foreach (KeyValuePair<string, ProgressTraitment> kvp in _BrowseEnCours)
                    if (kvp.Key.StartsWith(prefixe, StringComparison.Ordinal))
                        aAnnuler.Add(kvp.Value);
                // Pas de retrait ici : chaque requête libère sa propre entrée sur sa
                // clé exacte (session/GUID/no/no_lien/from).
            }
            foreach (ProgressTraitment p in aAnnuler)
            {
                try
                {
                    p.SystemCancel();
                }
                catch (Exception ex)
                {
                    tt?.Logs?.Warning("CancelBrowseGUID : annulation impossible ({0}) : {1}", prefixe, ex.Message);
                }
            }
            // The count covers every matched entry, including those whose cancellation threw.
            return aAnnuler.Count;
        }

        [RestApi(AllowedConcurrentRequestsByToken = 0)]
        [RestApiDoc("Annule les requêtes de navigation (browse) en cours sur une liste")]
        [return: RestApiDoc("Nombre de requêtes annulées")]
        public int PostCancelBrowseGUID(WebServiceSession session, TemplateObjet.ProgressTraitment tt,
            [RestApiDoc("GUID de la liste")] string GUID)
        {
            // A null session or empty GUID returns 0 without touching the tracked requests.
            if (session == null || string.IsNullOrEmpty(GUID)) return 0;
            int n = AnnuleBrowsesDeLaSession(tt, session, GUID.ToLower());
            if (n > 0) tt?.Logs?.Debug("CancelBrowseGUID : {0} requête(s) annulée(s) sur {1}", n, GUID);
            return n;
        }

        #endregion

    }


}

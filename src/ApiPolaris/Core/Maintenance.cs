/*
 * Exposes remote maintenance endpoints for the replication service: closing the SQL connection
 * pool, handing a photo repair to the daemon, running a paged SELECT, and running an uploaded SQL
 * script. The two query endpoints check the session's maintenance level themselves (1 to read, 3
 * to run scripts), while the other two rely on a right attribute. The script runner first copies
 * the upload into a temporary stream and writes an NF 525 audit entry with the caller's reason. It
 * then scans the script line by line, tracking comment, string and $BODY$ state, so that only a
 * semicolon outside strings and bodies ends a statement. Each statement is either executed at once
 * or queued into replication batches.
 */
using ApiPolaris.Core.Models;
using IOLicence;
using logger;
using Newtonsoft.Json;
using RepClient;
using RepCommon;
using RepDaemon;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet;
using WebServiceCore.RestApi;

namespace ApiPolaris.Core
{
    /// <summary>
    /// API Maintenance - Les APIs maintenance permettent un contrôle à distance
    /// et la prise en main du centre de réplication.
    /// </summary>
    /// <remarks>
    /// Cette API n'est normalement pas utilisable par un administrateur mais par
    /// un utilisateur qui sera allé activer les outils de maintenancce ou a déjà
    /// une session en cours.
    /// </remarks>
    [RestApiDoc("Les API Maintenance permettent un contrôle à distance du service.")]
    public class Maintenance : IRestAPI
    {
        /// <summary>
        /// Redémarre les connexions SQL
        /// </summary>
        /// <param name="service"></param>
        /// <param name="tt"></param>
        /// <returns></returns>
        [RestApi]
        [RestApiDoc("Redémarre le sous-système de connexions SQL", Summary = "Cette fonctionnalité n'est accessible qu'en mode maintenance ou à un administrateur.")]
        [RestApiRight(CSTRights.RIGHT_HDE_PRESET)]
        public RestApiResult PostReinitDb(RepDaemon.RepDaemon service, ProgressTraitment tt)
        {
            // No result of the close is inspected; the endpoint answers OK as soon as the call
            // returns.
            service.SqlPool.CloseConnections(tt);
            return new RestApiResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Force réparation des photos
        /// Saisir tous les fichiers manquants saisissables! à patir des requêtes SQL!
        /// Ensuite si une source de réplication est présente, essayer d'aller cherchér
        /// les autres photos depuis cette source de réplication
        /// </summary>
        [RestApi]
        [RestApiDoc("Récupère les photos manquantes de ce service de réplication en essayant toutes les sources disponibles", Summary = "Cette fonctionnalité n'est accessible qu'en mode maintenance ou à un administrateur.")]
        [RestApiRight(CSTRights.RIGHT_HDE_PRESET)]
        public RestApiResult PostPhotoRepair(ContexteReplicateur ctx, [RestApiDoc("Si la taille est spécifiée, récupère les photos dans la taille indiquée, sinon, autodétection de la meilleure taille")] PhotoSize? size = null, [RestApiDoc("Si l'url de backup sécurisé est fourni, rappatrie les photos depuis cette URL")] string backupServiceUrl = null)
        {
            (ctx.Daemon as RepDaemon.RepDaemon).PlanPhotoRepair(ctx, size, backupServiceUrl, true);
            // OK is returned once PlanPhotoRepair returns, so no outcome of the repair itself is
            // reported to the caller.
            return new RestApiResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Execute une requête SQL (SELECT uniquement)
        /// </summary>
        /// <returns>Les résultats de la requête</returns>
        [RestApi]
        [RestApiDoc("Obtient le résultat d'une requête SQL SELECT arbitraire")]
        [return: RestApiDoc("Résultat de la requête")]
        public async Task<RestApiResult<MaintenanceQueryResults>> GetQueryAsync(WebServiceSessionProfil session, ContexteReplicateur ctx, [RestApiDoc("Requête SQL SELECT à exécuter")] string sqlQuery, [RestApiDoc("Numéro de page")] int page = 1, [RestApiDoc("Limite de lignes à retourner")] int nbPerPage = 100)
        {
            // Read queries need maintenance level 1 or more; a lower level gets 403 before the
            // query text is even looked at.
            if (session.MaintenanceLevelAccess < 1)
            {
                return new RestApiResult(HttpStatusCode.Forbidden, "Accès refusé");
            }

            // une seule requête : un ';' ferait exécuter les suivantes sans contrôle
            if (!sqlQuery.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase) || sqlQuery.Contains(';'))
            {
                // The prefix test ignores case, so "select ..." passes, but a query with a leading
                // space or starting with another keyword is refused.
                return new RestApiResult(HttpStatusCode.BadRequest, "Seules les requêtes SELECT sont autorisées");
            }

            // Filled by the row callback below: column metadata taken from the first row, then one
            // value array per row.
            var result = new MaintenanceQueryResults();

            // Clamping the page to at least 1 keeps the OFFSET computed below from going negative.
            if (page < 1)
            {
                page = 1;
            }
            
            // Page size is forced into 1..1000; zero or a negative value falls back to 100, and
            // 5000 becomes 1000.
            if (nbPerPage <= 0)
            {
                nbPerPage = 100;
            }
            else if (nbPerPage > 1000)
            {
                nbPerPage = 1000;
            }

            // Paging is appended as text, so page 3 with 100 per page runs the query followed by "
            // LIMIT 100 OFFSET 200"; the callback runs once per returned row.
            await ctx.SqlForEachAsync(sqlQuery + $" LIMIT {nbPerPage} OFFSET {(page - 1) * nbPerPage}", row =>
            {
                // Columns are read only from the first row's schema; an empty result leaves both
                // Columns and Rows empty.
                if (result.Columns.Count == 0) // première ligne
                {
                    for (int i = 0; i < row.FieldCount; i++)
                    {
                        var col = new MaintenanceQueryResultsColumnInfo() {Name = row.GetName(i), Type = row.GetDataTypeName(i)};
                        result.Columns.Add(col);
                    }
                }

                var val = new object[row.FieldCount];
                row.GetValues(val);
                for (int i = 0; i < val.Length; i++)
                {
                    // DBNull values are swapped for plain null so the returned rows carry null
                    // rather than the DBNull marker.
                    if (val[i] is DBNull) { val[i] = null; }
                }

                result.Rows.Add(val);
            }).ConfigureAwait(false);

            // The results object is turned into the generic result type by conversion, just as the
            // error results above are.
            return result;
        }

        /// <summary>
        /// Execute une requête SQL non SELECT 
        /// </summary>
        [RestApi]
        [RestApiDoc("Exécute un script SQL")]
        [return: RestApiDoc("Résultat de la requête")]
        public async Task<RestApiResult> PostQueryAsync(WebServiceSessionProfil session, ContexteReplicateur ctx, [RestApiDoc("Paramétrage du travail")][RestApiBodyParam] Stream scriptStream, [RestApiDoc("Paramétrage du travail")] MaintenanceJobOptions jobOptions)
        {
            // Running scripts needs maintenance level 3, higher than the level 1 that reads need.
            if (session.MaintenanceLevelAccess < 3)
            {
                return new RestApiResult(HttpStatusCode.Forbidden, "Accès refusé");
            }

            // A missing or blank reason is refused because the reason is written to the NF 525
            // audit before anything runs.
            if (jobOptions.Reason == null || jobOptions.Reason.Trim() == "")
            {
                return new RestApiResult(HttpStatusCode.BadRequest, "Vous devez fournir une raison pour laquelle exécuter ce script");
            }

            using (var step = ctx.Doing("Exécution d'un script de maintenance"))
            {
                // Buffering the upload gives a known total length for the progress ratio and lets
                // the script be read again from the start.
                using (var tmp = TemplateObjet.TmpStream.CreateWithMb(10))
                {
                    using (ctx.Doing("Chargement du script"))
                    {
                        await scriptStream.CopyToAsync(tmp).ConfigureAwait(false);
                    }

                    // NF 525
                    ctx.Logs.NF525.AuditFonctionEditeur(FonctionEditeurAuditNF525.FONCTION_EVENEMENT_EDITEUR_EXECUTION_SQL, jobOptions.Reason);

                    // exécution par lots
                    Instructions pendingInstructions = new Instructions();
                    string instruction = "";

                    // séparateurs de mots sql
                    List<char> seps = new List<char>
                    {
                        ' ', '\r', '\n', '-', ';', '!', ',', ':', '"', '\'', '(', ')', '\t',
                    };

                    StringBuilder builder = new StringBuilder();
                    bool inDef = false;
                    bool inComment = false;
                    bool inString = false;
                    int requests = 0;
                    // char_done counts characters without line breaks while size is the stream
                    // length, so the progress percentage is approximate.
                    long char_done = 0;
                    long size = tmp.Length;
                    // The rewind is needed because the copy left the position at the end, and the
                    // reader would otherwise see nothing.
                    tmp.Seek(0, SeekOrigin.Begin);
                    using (StreamReader script = new StreamReader(tmp))
                    {
                        int startPos;
                        
                        // on lit le fichier
                        while (!script.EndOfStream)
                        {
                            step.SetProgress("{0:p} - {1} requêtes)", char_done / (float)size, requests);

                            startPos = 0;
                            // Reset on each line, so a "//" word silences only the rest of the
                            // line it appears on.
                            bool lineComment = false;
                            var line = script.ReadLine();
                            if (line == null)
                            {
                                break; // bug
                            }

                            char_done += line.Length;
                            // The appended '\n' is itself a separator, so the last word of every
                            // line is flushed by the loop instead of being lost.
                            line += '\n';
                            // on saute les commentaires et les lignes vides
                            if (line.StartsWith("--") || line.StartsWith("//") || line == "")
                            {
                                continue;
                            }

                            // Characters up to the next separator form a word, which is classified
                            // when that separator is reached.
                            for (int i = startPos; i < line.Length; i++)
                            {
                                // Outside strings and bodies, a backslash and the character after
                                // it are copied as is: "a\;b" stays in the statement and its ';'
                                // does not end it.
                                if (line[i] == '\\' && !inString && !inDef && line.Length > i + 1) // escape next char
                                {
                                    builder.Append(line, startPos, i - startPos).Append('\\');
                                    i = i + 1;
                                    builder.Append(line[i]);
                                    startPos = i + 1; // déjà ajoutés : hors du mot suivant
                                }
                                else if (seps.Contains(line[i]))
                                {
                                    string word = line.Substring(startPos, i - startPos);
                                    // Each $BODY$ marker is replaced by a single quote, and quotes
                                    // inside are doubled below; "$BODY$ select 'x' $BODY$ "
                                    // becomes "'select ''x'' '", since the separator right after
                                    // each marker is not copied.
                                    if (word == "$BODY$")
                                    {
                                        inDef = !inDef;
                                        builder.Append("'");
                                    }
                                    else if (word.StartsWith("/*") && !word.EndsWith("*/"))
                                    {
                                        inComment = true;
                                    }
                                    else if (word == "//")
                                    {
                                        // '/' is not a separator, so only a standalone "//" word
                                        // turns on line-comment mode.
                                        lineComment = true;
                                    }
                                    else if (word.EndsWith("*/"))
                                    {
                                        inComment = false;
                                    }
                                    else if (!inComment && !lineComment)
                                    {
                                        builder.Append(word);

                                        if (inDef && line[i] == '\'')
                                        {
                                            builder.Append("'");
                                        }
                                        else if (line[i] == '\'')
                                        {
                                            // A quote outside bodies flips string mode, and the
                                            // quote itself is still copied by the separator branch
                                            // below.
                                            inString = !inString;
                                        }

                                        // The terminating ';' is not copied into the statement; an
                                        // empty statement, such as ";;", is neither run nor
                                        // counted.
                                        if (line[i] == ';' && !inString && !inDef)
                                        {
                                            instruction = builder.ToString().Trim();
                                            if (instruction != "")
                                            {
                                                using (ctx.LogDoing("Requête SQL : {0}", instruction))
                                                {
                                                    // With Replicate set, statements are queued for the
                                                    // replicator instead of being executed locally;
                                                    // otherwise each one is awaited in script order.
                                                    if (jobOptions.Replicate)
                                                    {
                                                        pendingInstructions.Add(new InstSQL(instruction));
                                                    }
                                                    else
                                                    {
                                                        await ctx.SqlExecuteAsync(instruction).ConfigureAwait(false);
                                                    }
                                                }

                                                // With Limit 50, every 50 queued statements are sent
                                                // as one batch at the job's priority, and a new
                                                // empty batch is started.
                                                if (pendingInstructions.Count >= jobOptions.Limit)
                                                {
                                                    using (ctx.Doing("Exécution de la réplication des requêtes"))
                                                    {
                                                        ctx.SendToReplicateur(pendingInstructions, jobOptions.Priority);
                                                        pendingInstructions = new Instructions();
                                                    }
                                                }
                                                // Counts statements run or queued; the progress
                                                // message shows this count.
                                                requests++;
                                            }
                                            // A new builder after each terminator keeps the
                                            // spacing that follows from leaking into the next
                                            // statement.
                                            builder = new StringBuilder();
                                        }
                                        else
                                        {
                                            // Other separators are kept so that spaces, newlines,
                                            // commas, quotes and parentheses survive in the SQL.
                                            builder.Append(line[i]); // sep important
                                        }
                                    }

                                    // The next word starts just after this separator, whatever
                                    // branch handled the current word.
                                    startPos = i + 1;
                                }
                            }
                        }

                        // Text left after the last semicolon is handled as a final statement, so a
                        // script without a trailing ';' still runs its last command.
                        instruction = builder.ToString().Trim();
                        if (instruction != "")
                        {
                            using (ctx.LogDoing("Requête SQL : {0}", instruction))
                            {
                                if (jobOptions.Replicate)
                                {
                                    pendingInstructions.Add(new InstSQL(instruction));
                                }
                                else
                                {
                                    await ctx.SqlExecuteAsync(instruction).ConfigureAwait(false);
                                }
                            }
                            requests++;
                        }

                        // Queued statements that never reached the batch limit are sent here, so
                        // none stay behind once the script ends.
                        if (pendingInstructions.Count > 0)
                        {
                            using (ctx.Doing("Exécution de la réplication des requêtes"))
                            {
                                ctx.SendToReplicateur(pendingInstructions, jobOptions.Priority);
                                pendingInstructions = new Instructions();
                            }
                        }
                    }
                }
            }

            return new RestApiResult(HttpStatusCode.OK);
        }
    }
}

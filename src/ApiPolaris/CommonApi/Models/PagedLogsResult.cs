/*
 * Models for one page of a log search. PagedLogsResults pairs the entries of the current block
 * with the total number of lines that match the search. Each LogsEntry holds the source
 * workstation number, a signature-validity flag, timestamp, log name, a LogLevel from the logger
 * library, context and operation identifiers, user and message.
 */
using logger;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.CommonApi.Models
{
    [Description("Résultat d'un bloc de journalisation")]
    public class PagedLogsResults
    {
        /// <summary>
        /// Initialised to an empty list, so a search with no match still yields a non-null Entries
        /// collection.
        /// </summary>
        [Description("Entrées")] public List<LogsEntry> Entries { get; set; } = new List<LogsEntry>();

        /// <summary>
        /// Counts every line that matches the search, not just those in Entries, so it can exceed
        /// Entries.Count when results span several blocks.
        /// </summary>
        [Description("Nombre de ligne de journalisation correspondant à la recherche")]
        public int TotalCount { get; set; }
    }

    [Description("Ligne de journalisation")]
    public class LogsEntry
    {
        [Description("NUR du poste ayant généré cette ligne")]
        public int NUR { get; set; }

        [Description("Identifiant de la ligne")]
        public int Id { get; set; }

        [Description("La ligne est signée correctement")]
        public bool Valid { get; set; }

        [Description("Date de la journalisation")]
        public DateTimeOffset Date { get; set; }

        [Description("Nom du journal")]
        public string Name { get; set; }

        [Description("Niveau de journalisation")]
        public LogLevel Level { get; set; }

        [Description("Identifiant de contexte")]
        public string CtxId { get; set; }

        [Description("Numéro d'opération")]
        public string OpId { get; set; }

        [Description("Utilisateur ayant déclenché la journalisation")]
        public string User { get; set; }

        [Description("Corps de la journalisation")]
        public string Message { get; set; }
    }
}

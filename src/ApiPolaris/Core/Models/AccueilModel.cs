/*
 * Defines the request and response shapes of a REST API: two log filters, plus plain records for
 * paged log results, sessions, backups, database and system state, licences, logins, processes,
 * apps and network I/O. Each filter keeps its line-range and time-range text behind setters that
 * drop a cached parse. GetLinesRange and GetTimesRange turn that text into two-column arrays on
 * first use and reuse them until the text changes. ApplyLimitsAndDefaults rewrites a filter in
 * place: it fills the NUR or NUR list from the progress context, defaults the date window to the
 * current day, and turns blank strings into null. ToString then condenses the NURs and dates into
 * a short dash-joined label, and the remaining classes carry only field defaults and descriptive
 * attributes.
 */
using RepDaemon.Zen;
using RepDaemon.ServiceCommun;
using System;
using System.Collections.Generic;
using System.Linq;
using WebServiceCore.Helpers;
using WebServiceCore.RestApi;
using System.ComponentModel;
using WebServiceCore;
using IOLicence;
using NetworkLayer;
using NetworkLayer.ManagedHttpServer;
using Port;
using PlugIns;
using TemplateObjet;
using TemplateObjet.Exceptions;
using TemplateObjet.Helpers;
using TemplateObjet.MiseEnFormeTabulaire;
using TemplateObjet.ModelesObjet;
using TemplateobjetLabyrinthe;
using WebServiceCore.RestApi.Views;
using Zen.Barcode;
using LoadResources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Piu.GestionStock;
using logger;
using Newtonsoft.Json.Converters;
using RepClient.Constantes;
using WebServiceCore.Static;

namespace ApiPolaris.Core.Models
{
    /// <summary>
    /// Filters a single NUR's NF525 log with dates in UTC; it adds text filters for event,
    /// terminal, description, info and note that LogFilter lacks.
    /// </summary>
    public class NF525LogFilter
    {
        /// <summary>
        /// ApplyLimitsAndDefaults replaces any value of 0 or below with the connected NUR, so
        /// negative numbers act like 0.
        /// </summary>
        [RestApiDoc("0 pour le NUR connecté")]
        public int NUR;

        [RestApiDoc("Date et heure de début (UTC). Si null, journée actuelle")]
        public DateTime? StartDate;

        /// <summary>
        /// When left null, ApplyLimitsAndDefaults sets it to the last millisecond of StartDate's
        /// day, e.g. a start at 14:30 gives an end of 23:59:59.999 on that same day.
        /// </summary>
        [RestApiDoc("Date et heure de fin (UTC) ou null pour la fin de la journée de startDate")]
        public DateTime? EndDate;

        [RestApiDoc("Filtre sur les numéros de lignes (plages a-b,c-d)")]
        public string LineRanges
        {
            get => _LinesRanges;
            // Resetting the cache here is what makes GetLinesRange reparse new text; without it
            // the ranges from the old text would keep being returned.
            set
            {
                _LinesRanges = value;
                _CachedLineRanges = null;
            }
        }


        /// <summary>
        /// Accepts forms such as "8h-10h" or "22h30-2h"; GetTimesRange shows how the letters are
        /// normalised.
        /// </summary>
        [RestApiDoc("Plage horaires")]
        public string TimeRanges                                
        {
            get => _TimeRanges;
            // Same cache reset as LineRanges, for GetTimesRange.
            set
            {
                _TimeRanges = value;
                _CachedTimeRanges = null;
            }
        }
        /// <summary>
        /// This and the other text filters below become null in ApplyLimitsAndDefaults when empty
        /// or whitespace only.
        /// </summary>
        [RestApiDoc("Type d'évènement")]
        public string Event;

        [RestApiDoc("Terminal")]
        public string Terminal;

        [RestApiDoc("Utilisateur")]
        public string User;

        [RestApiDoc("Recherche dans le descriptif")]
        public string Description;

        [RestApiDoc("Recherche dans les informations")]
        public string Info;

        [RestApiDoc("Recherche dans les notes")]
        public string Note;


        /// <summary>
        /// Backing text for the two range properties; the cached arrays below derive from it and
        /// are cleared only through the property setters.
        /// </summary>
        private string _LinesRanges;
        private string _TimeRanges;


        /// <summary>
        /// Stays null both before the first parse and when LineRanges is null or blank, so in the
        /// blank case the check reruns on each call and null is returned each time.
        /// </summary>
        private int[,] _CachedLineRanges = null;
        public int[,] GetLinesRange()
        {
            if (_CachedLineRanges == null)
            {
                int[,] _Ranges = null;
                if (LineRanges != null && LineRanges.Trim() != "")
                {
                    // RemoveEmptyEntries drops parts left by doubled or trailing commas, so
                    // "1-3,,5" gives two rows, not three; a part of only spaces is kept and
                    // becomes a [0, 0] row.
                    string[] rangeTexts = LineRanges.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    _Ranges = new int[rangeTexts.Length, 2];
                    for (int i = 0; i < rangeTexts.Length; i++)
                    {
                        // A start that is not a number leaves the row at [0, 0], as in LogFilter;
                        // an empty or non-numeric end gives the open-ended case, so "5-" runs from 5 on.
                        string[] bounds = rangeTexts[i].Trim().Split('-');
                        if (!int.TryParse(bounds[0].Trim(), out _Ranges[i, 0])) continue;
                        if (bounds.Length == 2 && int.TryParse(bounds[1].Trim(), out int end))
                        {
                            _Ranges[i, 1] = end;
                        }
                        else
                        {
                            _Ranges[i, 1] = Int32.MaxValue;
                        }
                    }
                    _CachedLineRanges = _Ranges;
                }
            }
            return _CachedLineRanges;
        }

        /// <summary>
        /// Unlike the line cache, text whose parts all fail to parse still caches a zero-row array,
        /// which is not null, so later calls skip the parse.
        /// </summary>
        private TimeSpan[,] _CachedTimeRanges = null;
        /// <summary>
        /// Produces [start, end] rows of time of day. The row count can differ from the number of
        /// parts: a start that fails to parse drops its part and a range crossing midnight yields
        /// two rows. For "8h-10h", the replacements give "8:-10:", then "8-10:" and, trimmed,
        /// "8-10", which is padded to "8:00" and "10:00" for 08:00 to 10:00.
        /// </summary>
        public TimeSpan[,] GetTimesRange()
        {
            if (_CachedTimeRanges == null)
            {
                List<Tuple<TimeSpan, TimeSpan>> _Ranges = null;
                if (TimeRanges != null && TimeRanges.Trim() != "")
                {
                    // A list is filled first because the final row count is only known once parts
                    // are dropped or split at midnight.
                    _Ranges = new List<Tuple<TimeSpan, TimeSpan>>();
                    string[] rangeTexts = TimeRanges.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string rangeText in rangeTexts)
                    {
                        // Each "h" and "m" becomes a colon, a doubled colon collapses, a colon
                        // before the dash goes and outer colons are trimmed; e.g. "8h30-12h"
                        // becomes "8:30-12:", then "8:30-12", and splits into "8:30" and "12".
                        string[] splits = rangeText.Trim().Replace("h", ":").Replace("m", ":").Replace("::", ":").Replace(":-", "-").Trim(':').Split('-');
                        // Appends ":00" once to a start with fewer than three colon parts, so "8"
                        // becomes "8:00" and "8:30" becomes "8:30:00"; without it
                        // TimeSpan.TryParse would read a bare "8" as 8 days.
                        if (splits[0].Split(':').Length < 3) splits[0] += ":00";
                        // The end needs only two parts, so "12" becomes "12:00" while "12:30" is
                        // left as it is.
                        if (splits.Length > 1 && splits[1].Split(':').Length < 2) splits[1] += ":00";
                        // A start that fails to parse discards the whole part, its end included,
                        // with no error.
                        if (TimeSpan.TryParse(splits[0], out TimeSpan startTime))
                        {
                            // A missing or unparsable end runs the range to 23:59:59, so "14h"
                            // alone means 14:00 to the end of the day.
                            if (!(splits.Length == 2 && TimeSpan.TryParse(splits[1], out TimeSpan endTime)))
                            {
                                endTime = TimeSpan.Parse("23:59:59");
                            }

                            // A range crossing midnight is split in two, e.g. "22h-2h" gives 22:00
                            // to 23:59:59 and 00:00 to 02:00; equal bounds stay a single row.
                            if (endTime < startTime)
                            {
                                _Ranges.Add(new Tuple<TimeSpan, TimeSpan>(startTime, new TimeSpan(23, 59, 59)));
                                _Ranges.Add(new Tuple<TimeSpan, TimeSpan>(new TimeSpan(0, 0, 0), endTime));
                            }
                            else
                            {
                                _Ranges.Add(new Tuple<TimeSpan, TimeSpan>(startTime, endTime));
                            }
                        }
                    }
                    // If no part parsed, this is a zero-row array; it is cached and returned in
                    // place of null.
                    TimeSpan[,] _Ranges2 = new TimeSpan[_Ranges.Count, 2];
                    for (int i = 0; i < _Ranges.Count; i++)
                    {
                        _Ranges2[i, 0] = _Ranges[i].Item1;
                        _Ranges2[i, 1] = _Ranges[i].Item2;
                    }
                    _CachedTimeRanges = _Ranges2;
                }
            }
            return _CachedTimeRanges;
        }


        /// <summary>
        /// Rewrites this filter in place from the progress context tt; ToString and any reader of
        /// the dates afterwards see the defaults written here.
        /// </summary>
        public void ApplyLimitsAndDefaults(ProgressTraitment tt)
        {
            if (NUR <= 0) NUR = tt.Logs.NUR;
            // The default window starts at midnight of the current UTC day, in line with the UTC
            // dates of this filter; LogFilter uses local time instead.
            if (!StartDate.HasValue) StartDate = DateTime.UtcNow.Date;
            // Runs after the start default, so StartDate is set by now and the end is the last
            // millisecond of the start's day.
            if (!EndDate.HasValue) EndDate = StartDate?.Date.AddDays(1).AddMilliseconds(-1);

            // Whitespace-only text counts as blank here, and going through the range setters also
            // drops any cached parse.
            if (LineRanges != null && LineRanges.Trim() == "") LineRanges = null;
            if (TimeRanges != null && TimeRanges.Trim() == "") TimeRanges = null;
            if (Info != null && Info.Trim() == "") Info = null;
            if (Note != null && Note.Trim() == "") Note = null;
            if (Terminal != null && Terminal.Trim() == "") Terminal = null;
            if (User != null && User.Trim() == "") User = null;
            if (Description != null && Description.Trim() == "") Description = null;
            if (Event != null && Event.Trim() == "") Event = null;
        }
        /// <summary>
        /// Builds a label of the form "nur3-&lt;start&gt;-&lt;end&gt;", each date written as
        /// yyyyMMddHHmmss; dates still null are left out, so before ApplyLimitsAndDefaults it may
        /// be just "nur0".
        /// </summary>
        public override string ToString()
        {
            List<string> parts = new List<string>();
            parts.Add("nur" + NUR.ToString());
            if (StartDate.HasValue) parts.Add(StartDate?.ToString("yyyyMMddHHmmss"));
            if (EndDate.HasValue) parts.Add(EndDate?.ToString("yyyyMMddHHmmss"));
            return String.Join("-", parts);
        }
    }

    /// <summary>
    /// Filters named logs for one or more NURs, with dates in the service's local time; its range
    /// parsing follows NF525LogFilter.
    /// </summary>
    public class LogFilter
    {
        /// <summary>
        /// ApplyLimitsAndDefaults turns null or an empty array into a one-element array holding the
        /// connected NUR.
        /// </summary>
        [RestApiDoc("NULL pour le NUR connecté, sinon numéros de NUR souhaités")]
        public int[] NURs;
        [RestApiDoc("Si faux, recherche sur les heures locales de génération des lignes (ex. : 8h-10h à Paris = 8h-10h en Guadeloupe), si vrai, rechercher en heures du fuseau actuel (ex.: 8h-10h heure de Paris = 2h-4h en Guadeloupe)")]
        public bool ConvertFromTimeZone;
        [RestApiDoc("Date et heure de début de recherche, en heure locale du service qui exécute l'API. Si null, journée actuelle")]
        public DateTime? StartDate;
        [RestApiDoc("Date et heure de fin de recherche, en heure locale du service qui exécute l'API ou null pour la fin de la journée de startDate")]
        public DateTime? EndDate;
        [RestApiDoc("Nom du journal")]
        public string LogName;
        [RestApiDoc("Filtre sur l'operationID exact")]
        public string OperationID;
        [RestApiDoc("Filtre sur le contexte exact")]
        public string ContextID;
        /// <summary>
        /// An empty list becomes null in ApplyLimitsAndDefaults, so both mean all levels.
        /// </summary>
        [RestApiDoc("Niveaux d'erreurs souhaités, séparés par une virgule, ou NULL pour tous")]
        public List<LogLevel> Levels;
        [RestApiDoc("Filtre sur les numéros de lignes (plages a-b,c-d)")]
        public string LineRanges
        {
            get => _LinesRanges;
            set
            {
                _LinesRanges = value;
                _CachedLineRanges = null;
            }
        }


        [RestApiDoc("Plage horaires")]
        public string TimeRanges
        {
            get => _TimeRanges;
            set
            {
                _TimeRanges = value;
                _CachedTimeRanges = null;
            }
        }
        [RestApiDoc("Utilisateur")]
        public string User;
        [RestApiDoc("Recherche dans le body")]
        public string Body;


        private string _LinesRanges;
        private string _TimeRanges;


        /// <summary>
        /// Same rule as in NF525LogFilter: it stays null for blank text, so the parse is skipped
        /// and null is returned again.
        /// </summary>
        private int[,] _CachedLineRanges = null;
        /// <summary>
        /// Parses LineRanges like the version in NF525LogFilter. A part whose
        /// start does not parse leaves its row at [0, 0], so the array always has one row per
        /// comma-separated part.
        /// </summary>
        public int[,] GetLinesRange()
        {
            if (_CachedLineRanges == null)
            {
                int[,] _Ranges = null;
                if (LineRanges != null && LineRanges.Trim() != "")
                {
                    string[] rangeTexts = LineRanges.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    _Ranges = new int[rangeTexts.Length, 2];
                    for (int i = 0; i < rangeTexts.Length; i++)
                    {
                        if (int.TryParse(rangeTexts[i].Trim().Split('-')[0].Trim(), out int number))
                        {
                            _Ranges[i, 0] = number;
                            if (rangeTexts[i].Split('-').Length == 2 && int.TryParse(rangeTexts[i].Trim().Split('-')[1].Trim(), out number))
                            {
                                _Ranges[i, 1] = number;
                            }
                            else
                            {
                                _Ranges[i, 1] = Int32.MaxValue;
                            }
                        }
                    }
                    _CachedLineRanges = _Ranges;
                }
            }
            return _CachedLineRanges;
        }

        private TimeSpan[,] _CachedTimeRanges = null;
        /// <summary>
        /// Parses like NF525LogFilter.GetTimesRange: letters become colons, a failed start drops
        /// its part, an end that is missing or fails runs to 23:59:59 and a range past midnight
        /// gives two rows.
        /// </summary>
        public TimeSpan[,] GetTimesRange()
        {
            if (_CachedTimeRanges == null)
            {
                List<Tuple<TimeSpan, TimeSpan>> _Ranges = null;
                if (TimeRanges != null && TimeRanges.Trim() != "")
                {
                    _Ranges = new List<Tuple<TimeSpan, TimeSpan>>();
                    string[] rangeTexts = TimeRanges.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string rangeText in rangeTexts)
                    {
                        // E.g. "9h-17h30" becomes "9:-17:30", then "9-17:30", and splits into "9"
                        // and "17:30", padded below to "9:00" and left as "17:30".
                        string[] splits = rangeText.Trim().Replace("h", ":").Replace("m", ":").Replace("::", ":").Replace(":-", "-").Trim(':').Split('-');
                        if (splits[0].Split(':').Length < 3) splits[0] += ":00";
                        if (splits.Length > 1 && splits[1].Split(':').Length < 2) splits[1] += ":00";
                        if (TimeSpan.TryParse(splits[0], out TimeSpan startTime))
                        {
                            if (!(splits.Length == 2 && TimeSpan.TryParse(splits[1], out TimeSpan endTime)))
                            {
                                endTime = TimeSpan.Parse("23:59:59");
                            }

                            if (endTime < startTime)
                            {
                                _Ranges.Add(new Tuple<TimeSpan, TimeSpan>(startTime, new TimeSpan(23, 59, 59)));
                                _Ranges.Add(new Tuple<TimeSpan, TimeSpan>(new TimeSpan(0, 0, 0), endTime));
                            }
                            else
                            {
                                _Ranges.Add(new Tuple<TimeSpan, TimeSpan>(startTime, endTime));
                            }
                        }
                    }
                    // As in the NF525 version, text with no parseable part leaves a zero-row array
                    // rather than null.
                    TimeSpan[,] _Ranges2 = new TimeSpan[_Ranges.Count, 2];
                    for (int i = 0; i < _Ranges.Count; i++)
                    {
                        _Ranges2[i, 0] = _Ranges[i].Item1;
                        _Ranges2[i, 1] = _Ranges[i].Item2;
                    }
                    _CachedTimeRanges = _Ranges2;
                }
            }
            return _CachedTimeRanges;
        }


        /// <summary>
        /// Normalises this filter in place from the progress context tt, supplying the NUR list,
        /// the day window and null for blank filters.
        /// </summary>
        public void ApplyLimitsAndDefaults(ProgressTraitment tt)
        {
            // Afterwards ToString gives "nurN" for the connected NUR.
            if (NURs == null || NURs.Length == 0) NURs = new[] { tt.Logs.NUR };
            // The default start is the current day in local service time, as StartDate is documented.
            if (!StartDate.HasValue) StartDate = DateTime.Now.Date;
            // Derived from the start's date after the default above, so it ends at 23:59:59.999 of
            // that day.
            if (!EndDate.HasValue) EndDate = StartDate?.Date.AddDays(1).AddMilliseconds(-1);
            if (Levels != null && Levels.Count == 0) Levels = null;
            if (LineRanges != null && LineRanges.Trim() == "") LineRanges = null;
            if (TimeRanges != null && TimeRanges.Trim() == "") TimeRanges = null;
            // Unlike NF525LogFilter, these five text filters are nulled only when exactly empty; a
            // value of spaces is kept as a filter.
            if (OperationID == "") OperationID = null;
            if (ContextID == "") ContextID = null;
            if (User == "") User = null;
            if (LogName == "") LogName = null;
            if (Body == "") Body = null;
        }

        /// <summary>
        /// One NUR gives "nur5", two to ten give e.g. "nurs1+2+3" and more than ten give
        /// "multinurs", followed by the dates as yyyyMMddHHmmss, all joined by dashes; an empty
        /// array gives plain "nurs" through the join.
        /// </summary>
        public override string ToString()
        {
            List<string> parts = new List<string>();
            if (NURs != null)
            {
                if (NURs.Length == 1) parts.Add("nur" + NURs[0]);
                else if (NURs.Length > 10) parts.Add("multinurs");
                else parts.Add("nurs" + String.Join("+", NURs));
            }
            if (StartDate.HasValue) parts.Add(StartDate?.ToString("yyyyMMddHHmmss"));
            if (EndDate.HasValue) parts.Add(EndDate?.ToString("yyyyMMddHHmmss"));
            return String.Join("-", parts);
        }
    }

    /// <summary>
    /// Nothing here ties TotalCount to Entries.Count; Entries starts as an empty list rather than
    /// null.
    /// </summary>
    [Description("Résultat d'un bloc de journalisation")]
    public class PagedNF525LogsResults
    {
        [Description("Nombre de ligne de journalisation correspondant à la recherche")]
        public int TotalCount { get; set; }
        [Description("Entrées")]
        public List<NF525LogsEntry> Entries { get; set; } = new List<NF525LogsEntry>();
    }

    public class UsedTokenInfo
    {
        [Description("Identifiant du jeton")]
        public string ID;
        [Description("Type attribué au jeton pour la session")]
        public string Type;
    }

    [Description("Utilisation d'une session")]
    public class SessionUse
    {
        [Description("Adresse IP de l'utilisation")]
        public string Address;
        [Description("Date de dernière utilisation")]
        public DateTime LastUse;
    }


    [Description("Information sur une session")]
    public class SessionInfo
    {
        public int ShortId;
        [Description("Nom de la session")]
        public string Name;
        /// <summary>
        /// The JsonConverter attribute makes Json.NET write Type as its enum name instead of its
        /// integer value.
        /// </summary>
        [Description("Type de session (API, Token, Legacy)")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SessionKind Type;
        [Description("Jeton utilisé pour la session")]
        public UsedTokenInfo TokenInfo;
        [Description()]
        public DateTime CreatedAt;
        [Description()]
        public DateTime LastActivity;
        [Description()]
        public int Request;
        /// <summary>
        /// Starts as an empty list, so callers can add uses without first creating it.
        /// </summary>
        [Description("Utilisation (des dernières 48h)")]
        public List<SessionUse> Uses = new List<SessionUse>();
    }

    [Description("Information sur la procédure de sauvegarde")]
    public class BackupInfo
    {
        [Description("ID du processus")]
        public ulong Id;
        [Description("Pourcentage de progression")]
        public int Done;
        /// <summary>
        /// Starts as "Initialisation", so a fresh record names a step before any progress is
        /// written.
        /// </summary>
        [Description("Étape de la sauvegarde")]
        public string Doing = "Initialisation";
        [Description("Nom de la dernière archive de sauvegarde créée")]
        public string NomArchive;
        [Description("URL publique de téléchargement du fichier")]
        public string URL;
    }

    /// <summary>
    /// Options de sauvegarde
    /// </summary>
    public class BackupOptions
    {
        [Description("Configuration de la sauvegarde")]
        public SauvegardeConfig[] Options { get; set; }
        /// <summary>
        /// False by default, so a body that leaves it out deserialises as false.
        /// </summary>
        [Description("Sauvegarde de maintenance (anonymisation RGPD)")]
        public bool MaintenanceMode { get; set; } = false;
    }

    public class BddMaintenanceOptions
    {
        /// <summary>
        /// Both options default to true, so a field left out of a request body stays true when
        /// Json.NET fills the object.
        /// </summary>
        public bool Vacuum { get; set; } = true;

        public bool Reindex { get; set; } = true;
    }

    [Description("Données descriptives sur une table de la base de données")]
    public class DbTableInfo
    {
        [Description("Nom de la table")]
        public string Name;
        [Description("Taille estimée de la table")]
        public long Size;
        [Description("Nombre d'éléments estimé présents dans la table")]
        public long RecordsCount;

        /// <summary>
        /// Starts empty rather than null, so a table with no such keys serialises as an empty list.
        /// </summary>
        [Description("Liste des clés non validées")]
        public List<string> KeysNotValidated = new List<string>();
    }

    [Description("Données descriptives de la base de données")]
    public class DbInfo
    {
        [Description("Taille estimée de la base de données")]
        public long Size;
        [Description("Nombre de connexions maximum utilisable, si 0, alors non limité")]
        public int NbConnectionsMax;
        [Description("Nombre de connexions actives en cours d'utilisation")]
        public int NbConnectionsBusy;
        [Description("Nombre de connexions ouvertes en attente d'utilisation")]
        public int NbConnectionsOpened;
        [Description("Date de mise en service de la base de données")]
        public DateTime LastRestore;
        [Description("Date de dernière synchronisation")]
        public DateTime LastSync;
        [Description("Date de la dernière sauvegarde")]
        public DateTime LastBackup;
        [Description("A le droit et la base est dispo pour un faire un backup")]
        public bool CanBackup;
        /// <summary>
        /// SGBDM and URL start as empty strings and Tables as an empty list, so a partly filled
        /// record has no nulls in them.
        /// </summary>
        [Description("SGBDM utilisé")]
        public string SGBDM = "";
        [Description("URL de connexion à la base de données")]
        public string URL = "";
        [Description("Statistiques par tables")]
        public List<DbTableInfo> Tables = new List<DbTableInfo>();
    }

    [Description("Informations sur le système")]
    public class EnvironmentInfos
    {
        [Description("Identifiant du site")]
        public string MachineId { get; set; }
        [Description("ID du service")]
        public string ServiceGUID { get; set; }
        [Description("Nom du service")]
        public string ServiceName { get; set; }
        [Description("ID de licence")]
        public string LicenceId { get; set; }
        [Description("Nom du propriétaire")]
        public string LicenceOwner { get; set; }
        [Description("Numéro Unique de Réplication")]
        public int NUR { get; set; }
        [Description("Date de démarrage")]
        public DateTime OnlineSinceUtc { get; set; }
        [Description("Date et heure UTC actuelle")]
        public DateTime CurrentDateTimeUtc { get; set; }
        [Description("Date et heure locale")]
        public DateTime CurrentLocalDateTime { get; set; }
        public string TimeZone { get; set; }
        [Description("Version de Polaris")]
        public string ProductVersion { get; set; }
        [Description("Version de l'OS")]
        public string OSVersion { get; set; }
        [Description("Version du RunTime")]
        public string RuntimeVersion { get; set; }
        [Description("Langages supportés")]
        public string[] SupportedLanguages { get; set; }
        [Description("Mode de débogage activé")]
        public bool DebugMode { get; set; }
        [Description("Culture du système")]
        public string SystemCulture { get; set; }
        [Description("Nombre de CPU de la machine hôte")]
        public int CpuNumber { get; set; }
        [Description("Espace libre sur le disque dur")]
        public long DiskAvailableSpace { get; set; }
        [Description("Espace total sur le disque dur")]
        public long DiskSize { get; set; }
        [Description("Identifiant du processus parent")]
        public long PID { get; set; }
        [Description("Adresses d'écoutes")]
        public string[] ListenAddresses { get; set; }
        [Description("Le service est en mode isolé")]
        public bool IsIsolated { get; set; }
        [Description("Le service est lancé en mode console")]
        public bool ConsoleMode { get; set; }
        [Description("Le service a démarré après un arrêt propre")]
        public bool PreviouslyCleanlyClosed { get; set; }
        [Description("La maintenance à distance est autorisée sur ce système")]
        public bool AuthorizedRemoteMaintenance { get; set; }
        [Description("Licence chargée pour ce système")]
        public LicenceInfo License { get; set; }
    }

    [Description("Option de licence")]
    public class LicenceOptionInfo
    {
        [Description("ID immuable de l'option")]
        public string ID;
        [Description("Nom de l'option")]
        public string Name;
        [Description("Valeur")]
        public string Value;
    }

    [Description("Description d'une utilisation de jeton")]
    public class TokenUsageInfo
    {
        [Description("Type de jeton")]
        public TokenKind TokenType;
        [Description("Nombre de jetons du type TokenType accordés par la licence")]
        public int Licence;
        [Description("Nombre de jetons du type TokenType disponible sur le service")]
        public int Available;
        /// <summary>
        /// The attribute above the blank line still binds to Used, the next declaration.
        /// </summary>
        [Description("Nombre de jetons du type TokenType utilisés sur le service")]

        public int Used;
        /// <summary>
        /// Starts empty rather than null until a name is set.
        /// </summary>
        [Description("Nom d'usage du type de jeton")]
        public string TokenName = "";
    }

    [Description("Description d'une licence d'utilisation du logiciel")]
    public class LicenceInfo
    {
        [Description("Options et description de la licence")]
        public LicenceOptionInfo[] Description;
        [Description("Utilisation des jetons de la licence")]
        public TokenUsageInfo[] TokenUsage;
    }

    [Description("Informations sur l'utilisateur connecté")]
    public class ConnectedUserInfos
    {
        [Description("Identifiant de l'utilisateur")]
        public string Username { get; set; }
        [Description("Numéro de session, uniquement disponible après appel à la méthode Login")]
        public string SessionId { get; set; }
    }

    public class LoginRequest
    {
        /// <summary>
        /// Every string here starts empty and MaintenanceLogin false, so fields missing from the
        /// body arrive as "" and false rather than null.
        /// </summary>
        [Description("Clé de l'application (guid+secret)")]
        public string AppKey { get; set; } = "";
        [Description("Nom d'utilisateur")]
        public string Username { get; set; } = "";
        [Description("Mot de passe")]
        public string Password { get; set; } = "";
        [Description("Se connecter en mode maintenance")]
        public bool MaintenanceLogin { get; set; } = false;
    }

    [Description("Description d'une tâche en cours d'exécution")]
    public class ProcessInfoTask
    {
        [Description("Date du début de la tâche")]
        public DateTime Date { get; set; }
        [Description("Nom de la tâche")]
        public string TaskName { get; set; }
        [Description("Tâche en cours")]
        public string Step { get; set; }
    }

    [Description("Description d'un processus en cours")]
    public class ProcessInfo
    {
        [Description("Identifiant du processus (n° d'opération")]
        public ulong Id { get; set; }
        [Description("Nom du processus")]
        public string Name { get; set; } = "";
        [Description("Identifiant du processus père, ou 0 si aucun")]
        public ulong ParentId { get; set; }
        [Description("Peux terminer le processus")]
        public bool CanUserCancel { get; set; }
        [Description("Identifiant de journalisation")]
        public string LogId { get; set; } = "";
        [Description("Mode debug")]
        public bool DebugMode { get; set; }
        [Description("Cheminement de la tâche en cours pour ce processus")]
        public List<ProcessInfoTask> Tasks { get; set; } = new List<ProcessInfoTask>();
    }
    public class AppInfo
    {
        [Description("Identification de l'application")]
        public string Id { get; set; }
        [Description("Titre")]
        public string Title { get; set; }
        [Description("Description")]
        public string Description { get; set; }
        [Description("URL d'accès")]
        public string Url { get; set; }
        [Description("Version")]
        public string Version { get; set; }

    }
    /// <summary>
    /// Adds Web Push data to ServiceIdentity; PushVapidPublicKey stays null until assigned.
    /// </summary>
    public class CurrentEndpointInfo : ServiceIdentity
    {
        [Description("Clé publique du service pour l'abonnement aux notifications push")]
        public string PushVapidPublicKey = null;
        public string WebPushEndpoint { get; set; }
    }

    [Description("Description d'une statistique d'entrées/sorties d'une adresse d'écoute")]
    public class IOStatistic
    {
        [Description("Nom du dispositif d'écoute")]
        public string Device;
        [Description("Nombre d'octets reçus par seconde")]
        public long Readed;
        [Description("Nombre d'octets envoyés par seconde")]
        public long Written;
    }

    [Description("Description des statistiques d'entrées/sorties")]
    public class IOStatistics
    {
        /// <summary>
        /// Created with Device already "Total", so only the byte counters need filling; both lists
        /// below start empty.
        /// </summary>
        [Description("Aggrégation de toutes les statistiques pour ce serveur")]
        public IOStatistic Total = new IOStatistic() { Device = "Total" };
        [Description("Statistiques par type de lien réseau")]
        public List<IOStatistic> StatsPerLinkType = new List<IOStatistic>();
        [Description("Statistiques par adresses d'écoute")]
        public List<IOStatistic> StatsPerListenAddress = new List<IOStatistic>();
    }

}

/*
 * Plain data types exchanged by the maintenance, archive and audit-log endpoints. Their
 * Description attributes supply the field texts. Most are property bags with defaults.
 * NF525LogsEntry also copies an audit log line and grades its signature chain into Erreur.
 */
using IOLicence.IO;
using piu_Systeme.Core;
using piu_Systeme.Medias;
using RepClient.Core;
using RepClient.Core.TableType.UserDefined;
using RepCommon.Constantes;
using System;
using System.Collections.Generic;

namespace ApiPolaris.Core.Models
{
    /// <summary>
    /// Options d'archive
    /// </summary>
    public class ArchiveNF525
    {
        [System.ComponentModel.Description("NURs disponibles")]
        public int NUR { get; set; }
        /// <summary>
        /// Years starts as an empty list, so it is not null unless set that way.
        /// </summary>
        [System.ComponentModel.Description("Années disponibles")]
        public List<int> Years { get; set; } = new List<int>();
    }

    /// <summary>
    /// Requête à exécuter dans le cadre de la maintenance
    /// </summary>
    [System.ComponentModel.Description("Requête à exécuter dans le cadre de la maintenance")]
    public class MaintenanceJobOptions
    {
        /// <summary>
        /// Defaults: an empty reason, replication on, Housekeeping priority and a Limit of 50.
        /// </summary>
        [System.ComponentModel.Description("Raison de l'exécution de la requête")]
        public string Reason { get; set; } = "";
        [System.ComponentModel.Description("Indique si la requête doit être répliquée ou circonscrite à la bdd locale")]
        public bool Replicate { get; set; } = true;
        [System.ComponentModel.Description("En cas de génération d'instruction, nombre d'instructions à générer par paquet")]
        public RepPriorities Priority { get; set; } = RepPriorities.Housekeeping;
        [System.ComponentModel.Description("Nombre d'instructions générées maximum par paquet")]
        public int Limit { get; set; } = 50;
    }

    /// <summary>
    /// Résultat de la requête, information de colonne
    /// </summary>
    [System.ComponentModel.Description("Résultat de la requête, information de colonne")]
    public class MaintenanceQueryResultsColumnInfo
    {
        [System.ComponentModel.Description("Nom de la colonne")]
        public string Name { get; set; }
        [System.ComponentModel.Description("Type de données")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Résultat de la requête
    /// </summary>
    public class MaintenanceQueryResults
    {
        /// <summary>
        /// Both lists start empty, so a result with no columns or rows exposes empty lists rather
        /// than null.
        /// </summary>
        [System.ComponentModel.Description("Colonnes")]
        public List<MaintenanceQueryResultsColumnInfo> Columns { get; set; } = new List<MaintenanceQueryResultsColumnInfo>();
        [System.ComponentModel.Description("Données")]
        public List<object[]> Rows { get; set; } = new List<object[]>();
    }

    /// <summary>
    /// Ligne de la journalisation NF525
    /// </summary>
    [System.ComponentModel.Description("Ligne de journalisation NF525")]
    public class NF525LogsEntry
    {
        /// <summary>
        /// Erreur is 0 when no problem is found, 2 when the signature carry-over is inconsistent,
        /// and 1 when the line signature is invalid. Like the other members of this type, it is a
        /// public field, not a property.
        /// </summary>
        [System.ComponentModel.Description("Erreur de signature de la ligne")]
        public int Erreur;
        [System.ComponentModel.Description("Identifiant de la ligne")]
        public int ID;
        [System.ComponentModel.Description("Code opération")]
        public int Operation;
        [System.ComponentModel.Description("Descriptif de l'opération")]
        public string Descriptif;
        [System.ComponentModel.Description("Horodatage de la ligne")]
        public DateTime Horodatage;
        [System.ComponentModel.Description("Informations")]
        public string Informations;
        [System.ComponentModel.Description("Notes")]
        public string Notes;
        [System.ComponentModel.Description("Utilisateur ayant provoqué la journalisation")]
        public string Utilisateur;
        [System.ComponentModel.Description("Terminal sur lequel l'opération été effectuée")]
        public string Terminal;
        [System.ComponentModel.Description("Signature de la ligne")]
        public bool ReportSignature;
        [System.ComponentModel.Description("Report de signature de la ligne")]
        public string DerniereSignature;
        [System.ComponentModel.Description("Signature de la ligne")]
        public string Signature;

        /// <summary>
        /// The parameterless constructor leaves every field at its default, with Erreur at 0.
        /// </summary>
        public NF525LogsEntry() { }

        /// <summary>
        /// report is the carry-over signature expected for this line. A line that carries over must
        /// have DerniereSignature equal to report, and a line that does not must receive a null
        /// report. Otherwise Erreur becomes 2.
        /// </summary>
        public NF525LogsEntry(logger.LigneAuditNF525 src, string report)
        {
            this.ID = src.ID;
            // The operation is stored as its integer code.
            this.Operation = (int)src.Operation;
            this.Descriptif = src.Descriptif;
            this.Horodatage = src.Horodatage;
            this.Informations = src.Informations;
            this.Notes = src.Notes;
            this.Utilisateur = src.Utilisateur;
            this.Terminal = src.Terminal;
            this.ReportSignature = src.ReportSignature;
            this.DerniereSignature = src.DerniereSignature;
            this.Signature = src.Signature;

            // Valide le report de signature
            // -> Pas cohérent
            if ((this.ReportSignature && report != this.DerniereSignature) || (!this.ReportSignature && report != null))
            {
                this.Erreur = 2;
            }
            // -> Signature invalide
            if (!src.VerifierSignature())
            {
                // The signature check runs last and overrides the carry-over result. Example:
                // ReportSignature true, report "A" and DerniereSignature "B" set 2; if
                // VerifierSignature also fails, the entry ends with 1.
                this.Erreur = 1;
            }
        }
    }


}

/*
 * Plain data shapes for scheduled tasks: CronTaskInfo keeps one task's identity, timing, owner and
 * run state in public fields, and CronTaskInfoResult gathers many in a list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.Core.Models
{
    [Description("Description d'un paramétrage de tâche automatisée en place sur le système")]
    public class CronTaskInfo
    {
        [Description("ID de la tâche")]
        public string ID;

        [Description("Nom de la tâche")]
        public string Name;

        [Description("Type de tâche")]
        public string TaskType;

        [Description("Date de la dernière éxécution réalisée")]
        public DateTime LastExecution;

        [Description("Date de la prochaine éxécution programmée")]
        public DateTime NextExecution;

        [Description("Identifiant du service sur lequel cette tâche est programmée")]
        public string RepService;

        [Description("Numéro du profil propriétaire de la tâche")]
        public string User;

        [Description(">0 si la tâche est en cours d'exécution")]
        public long ProcessId;
    }

    [Description("Liste des tâches disponibles sur le système")]
    public class CronTaskInfoResult
    {
        [Description("Liste des tâches")]
        public List<CronTaskInfo> CronTasks = new List<CronTaskInfo>();
    }
}

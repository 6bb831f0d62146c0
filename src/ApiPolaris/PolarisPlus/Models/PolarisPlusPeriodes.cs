/*
 * Request models for the statistics endpoint: a list of date periods, each with a code and
 * inclusive start and end dates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.PolarisPlus.Models
{
    [Description("Périodes")]
    public class PolarisPlusPeriodes
    {
        [Description("Description des périodes")]
        public List<PolarisPlusPeriode> Periodes;
    }

    [Description("")]
    public class PolarisPlusPeriode
    {
        [Description("Code de la période")]
        public string CodePeriode;

        /// <summary>
        /// Only the date part is compared when GetInfosPeriode picks principal periods.
        /// </summary>
        [Description("Date de début de la période, inclue")]
        public DateTime DateDebut;

        [Description("Date de fin de la période, inclue")]
        public DateTime DateFin;
    }
}

/*
 * Plain data objects for logging job processes: a JobProcess holds its identity, initiator and
 * start time, timestamped detail steps, and optional nested child jobs.
 */
using System;
using System.Collections.Generic;

namespace ApiPolaris.Core.Models
{
    public class JobProcess
    {
        public UInt64 Id { get; set; }
        public String Name { get; set; }
        public String Initiator { get; set; }
        public DateTimeOffset StartedDate { get; set; }
        public List<LogProcessDetail> ProcessDetails { get; set; } = new List<LogProcessDetail>();
        /// <summary>
        /// Unlike ProcessDetails, Childs starts null until assigned.
        /// </summary>
        public List<JobProcess> Childs { get; set; }
    }

    public class LogProcessDetail
    {
        public String Name { get; set; }
        public DateTimeOffset StartedDate { get; set; }
    }
}

// Stand-in for the missing ManagedReports library: only the members this back end calls.
// A page-layout report runs its definition's query, "{filtre}" in it being replaced by the user filter's SQL.
using System;
using System.Globalization;
using System.Linq;
using Filters;
using RepGestionBase;
using TemplateObjet;
using VReport;
using VReport.Formaters;

namespace ManagedReports
{
    public class MultiMoneyReportException : Exception { }

    public class ManagedReport
    {
        public class MngReportArgs
        {
            public PrintableFormater Formater { get; }
            public MngReportArgs(PrintableFormater pf) { Formater = pf; }
        }

        private readonly string titre, requete;
        private UserFilterComponent filter;
        public CultureInfo RenderCulture { get; set; }

        public ManagedReport(string titre, string requete) { this.titre = titre; this.requete = requete; }

        public static void StepsCompute(ProgressTraitment tt, CultureInfo culture, VReportFormater f) => tt.Logs?.Debug("Calcul d'analyse ({0})", culture?.Name);

        public void SetFilters(UserFilterComponent f) => filter = f;

        public VReport.ReportDatas.DataSet Compute(ContexteMetier ctx, MngReportArgs args, ProgressStats stats)
        {
            string where = filter?.SQLFilter;
            if (string.IsNullOrEmpty(where) || where == "()") where = "true";
            var f = args.Formater;
            f.Title = titre;
            f.PrintsFolder = ctx.Daemon.Folder("Prints");
            ctx.SQLReader(requete.Replace("{filtre}", where), r => f.Rows.Add(Enumerable.Range(0, r.DataReader.FieldCount).Select(i => r.DataReader.IsDBNull(i) ? "" : Convert.ToString(r.DataReader.GetValue(i))).ToArray()));
            return new VReport.ReportDatas.DataSet { Count = f.Rows.Count };
        }
    }
}

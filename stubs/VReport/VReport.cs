// Stand-in for the missing VReport library: only the members this back end calls.
// A report is a title and rows of cells; it is rendered as a one-page-per-60-lines PDF (Helvetica text),
// as CSV, or "printed" as a text file in the settings folder "Prints".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RepGestionBase;
using TemplateObjet;

namespace VReport
{
    /// <summary>A rendered document (imported under an alias, not used further).</summary>
    public class Document { }

    /// <summary>What a report is computed into.</summary>
    public abstract class VReportFormater
    {
        public string Title { get; set; } = "";
        public string Watermark { get; set; } = "";
        public List<string[]> Rows { get; } = new List<string[]>();
        /// <summary>Where Print writes (the "Prints" folder of the context that computed the report).</summary>
        public string PrintsFolder { get; set; }

        public IEnumerable<string> TextLines()
        {
            yield return Title + (string.IsNullOrEmpty(Watermark) ? "" : " (" + Watermark + ")");
            foreach (var r in Rows) yield return string.Join(" | ", r);
        }

        /// <summary>Sends the document to the printer stand-in: a text file named after the printer.</summary>
        public string PrintTo(string printer)
        {
            string folder = PrintsFolder ?? Path.Combine(Path.GetTempPath(), "backend", "Prints");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{string.Concat((printer ?? "").Split(Path.GetInvalidFileNameChars()))}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.txt");
            File.WriteAllLines(path, new[] { "Printer: " + printer }.Concat(TextLines()));
            return path;
        }
    }
}

namespace VReport.Formaters
{
    public class PrintableFormater : VReportFormater { }

    public class CSVFormater
    {
        private readonly string path;
        public CSVFormater(string path, UserParams up) { this.path = path; }
        public void Render(PrintableFormater pf) => File.WriteAllLines(path, pf.Rows.Select(r => string.Join(";", r.Select(c => "\"" + (c ?? "").Replace("\"", "\"\"") + "\""))));
    }
}

namespace VReport.Constantes
{
    [Flags]
    public enum ReportOptions { Aucune = 0, Apercu = 1, Export = 2, Email = 4, Impression = 8 }
}

namespace VReport.ReportDatas
{
    public class ReportInfo
    {
        public VReport.Constantes.ReportOptions Options { get; set; } = VReport.Constantes.ReportOptions.Apercu;
    }

    public class DataSet
    {
        public ReportInfo Report { get; } = new ReportInfo();
        public int Count { get; set; }
    }
}

namespace VReport.Renderer
{
    /// <summary>Writes the report's lines as a plain PDF (A4, Helvetica 10, 60 lines a page).</summary>
    public class PDF
    {
        private readonly VReportFormater f;
        public PDF(VReport.Formaters.PrintableFormater formater) { f = formater; }

        private static string Esc(string s) => new string((s ?? "").Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        public void Render(ProgressTraitment tt, UserParams up, string path)
        {
            var lines = f.TextLines().ToList();
            var pages = Enumerable.Range(0, Math.Max(1, (lines.Count + 59) / 60)).Select(p => lines.Skip(p * 60).Take(60).ToList()).ToList();
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<int>();
            foreach (var page in pages)
            {
                var content = new StringBuilder("BT /F1 10 Tf 40 800 Td 13 TL\n");
                foreach (var l in page) content.Append('(').Append(Esc(l)).Append(") Tj T*\n");
                content.Append("ET");
                objs.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
                kids.Add(objs.Count);
            }
            objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int xref = sb.Length;
            sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append(o.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
        }
    }
}

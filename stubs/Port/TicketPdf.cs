// Stand-in for the missing Port library (ticket renderer): only the members this back end calls.
// Writes the ticket's own lines and totals into a plain hand-written PDF (Helvetica, A4, 60 lines a page).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using piu_Ventes;
using RepGestionBase;

namespace Port
{
    internal static class TicketPdf
    {
        private static string M(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        public static string Write(ContexteMetier ctx, MetierDebit ticket, bool cadeau)
        {
            var lines = new List<string> { ctx.IOLicence.Name ?? "", cadeau ? "TICKET CADEAU" : "TICKET", $"Ticket n° {ticket.GetLigVteNDebit()} du {ticket.GetHeure():dd/MM/yyyy HH:mm}", "" };
            foreach (var d in ticket.GetDetVtes())
                lines.Add(cadeau ? $"{d.QT_Vte} x {d.Libelle}" : $"{d.QT_Vte} x {d.Libelle}   {M(d.PVT)}   {M(d.PVTTTC)}");
            if (!cadeau)
            {
                lines.Add("");
                lines.Add($"Total TTC   {M(ticket.Total)} EUR");
                foreach (var r in ticket.GetModRegs(true)) lines.Add($"{r.Libelle ?? r.Type}   {M(r.Rg)}");
            }
            lines.Add("");
            lines.Add("Signature " + ticket.GetSignature());
            string path = Path.ChangeExtension(ctx.Daemon.GetNewTmpFilename(), ".pdf");
            File.WriteAllBytes(path, Pdf(lines));
            return path;
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        /// <summary>A PDF of text lines: catalog, pages, font, then a page and its content stream per 60 lines.</summary>
        internal static byte[] Pdf(List<string> lines)
        {
            var pages = Enumerable.Range(0, Math.Max(1, (lines.Count + 59) / 60)).Select(p => lines.Skip(p * 60).Take(60).ToList()).ToList();
            var objects = new List<byte[]>();
            var latin = Encoding.Latin1;
            objects.Add(latin.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(latin.GetBytes($"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(" ", pages.Select((p, i) => $"{4 + 2 * i} 0 R"))}] >>"));
            objects.Add(latin.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            for (int i = 0; i < pages.Count; i++)
            {
                var text = new StringBuilder("BT /F1 10 Tf 14 TL 50 800 Td\n");
                foreach (var l in pages[i]) text.Append('(').Append(Escape(l)).Append(") Tj T*\n");
                text.Append("ET");
                byte[] content = latin.GetBytes(text.ToString());
                objects.Add(latin.GetBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>"));
                objects.Add(latin.GetBytes($"<< /Length {content.Length} >>\nstream\n").Concat(content).Concat(latin.GetBytes("\nendstream")).ToArray());
            }
            using var ms = new MemoryStream();
            void Put(string s) { var b = latin.GetBytes(s); ms.Write(b, 0, b.Length); }
            Put("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(ms.Position);
                Put($"{i + 1} 0 obj\n");
                ms.Write(objects[i], 0, objects[i].Length);
                Put("\nendobj\n");
            }
            long xref = ms.Position;
            Put($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) Put($"{o:D10} 00000 n \n");
            Put($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return ms.ToArray();
        }
    }
}

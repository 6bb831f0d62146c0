// Stand-in for the missing RepGestionBase library (printing a computed report): only the members this back end calls.
// No printer here: the document goes to the printer stand-in (a text file in the settings folder "Prints").
using VReport.Formaters;

namespace RepGestionBase.Utilitaire.ReportsUtils
{
    public class PrintDocument
    {
        public class Settings
        {
            public string PrinterName { get; set; }
        }

        public class Document
        {
            private readonly PrintableFormater pf;
            public Settings PrinterSettings { get; } = new Settings();
            internal Document(PrintableFormater pf) { this.pf = pf; }
            public void Print() => pf.PrintTo(PrinterSettings.PrinterName);
        }

        public Document WindowsDocument { get; }
        public PrintDocument(PrintableFormater pf) { WindowsDocument = new Document(pf); }
    }
}

// Stand-in for the missing Port library (printers): only the members this back end calls.
// No printer here: each print job is written as a PDF to the settings folder "Prints" and noted in table impression;
// e-mailed tickets go through the mail sender stand-in with the PDF attached.
using System;
using System.IO;
using piu_Systeme.IMail;
using piu_Ventes;
using RepGestionBase;

namespace Port
{
    /// <summary>Printer options stored as JSON in a setting, e.g. {"OptionPort":{"Imprimante":"caisse-1"}}.</summary>
    [UserParamKey("paramsParamsTicket", "paramsMvtImprimante", "paramsMvtImprimantep")]
    public partial class SerialiseurOption
    {
        public TOptionPort OptionPort { get; set; }
    }

    public partial class TOptionPort
    {
        /// <summary>The printer's name; none means the printer is not set up.</summary>
        public string Imprimante { get; set; }
        public bool IsParametrage => !string.IsNullOrEmpty(Imprimante);

        /// <summary>Prints the ticket (when imprimer) and/or e-mails it as PDF (when email is given).</summary>
        public void PrintTicketAll(ContexteMetier ctx, MetierDebit ticket, bool cadeau, string raison, string email, bool imprimer = false)
        {
            string pdf = PrintTicketFilePDF(ctx, ticket, cadeau);
            if (imprimer) Print(ctx, pdf, ticket.GetName(), raison);
            if (!string.IsNullOrEmpty(email))
            {
                var message = new UMessage { Subject = "Votre ticket " + ticket.GetName(), SenderName = ctx.IOLicence.Name, BigBody = "Bonjour,\nVeuillez trouver ci-joint votre ticket.\n" + raison };
                message.AddRecipient(email);
                message.AddAttachment(UMessageAttachment.CreateFromFile(pdf, ticket.GetName() + ".pdf"));
                Record(ctx, null, ticket.GetName(), raison, email, message.Send(ctx));
            }
        }

        /// <summary>The saved ticket (or gift ticket) as a PDF file; gives its path.</summary>
        public string PrintTicketFilePDF(ContexteMetier ctx, MetierDebit ticket, bool cadeau) =>
            ticket.IsCreation() ? throw new InvalidOperationException("Le ticket n'est pas enregistré") : TicketPdf.Write(ctx, ticket, cadeau);

        /// <summary>Sends a PDF to the printer: a copy in the folder "Prints".</summary>
        protected void Print(ContexteMetier ctx, string pdf, string document, string raison)
        {
            string target = Path.Combine(ctx.Daemon.Folder("Prints"), $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N").Substring(0, 6)}-{document}.pdf");
            File.Copy(pdf, target);
            Record(ctx, Imprimante, document, raison, null, target);
        }

        protected static void Record(ContexteMetier ctx, string imprimante, string document, string raison, string email, string fichier) =>
            ctx.SqlGet<int>("INSERT INTO impression (imprimante, document, raison, email, fichier) VALUES ({0}, {1}, {2}, {3}, {4})", imprimante, document, raison, email, fichier);
    }

    /// <summary>The default printer driver.</summary>
    public class TOptionPrinterDriver : TOptionPort { }
}

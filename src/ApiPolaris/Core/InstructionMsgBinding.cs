/*
 * Mails a pairing message built from the arguments that App.PutBinding queues through the
 * replicator. Run starts a background task and returns an empty instruction set at once, so the
 * mail is sent later and its outcome is not part of the returned result. The task HTML-encodes the
 * arguments into a body whose wording and QR code depend on whether the target is an API client or
 * a device. It then sends the message with a context created for that task.
 */
using RepCommon.Constantes;
using RepDaemon;
using RepGestionBase;
using RepGestionBase.Replication;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet.API;

namespace ApiPolaris.Core
{
    /// <summary>
    /// Instruction lancée par RepServeur pour envoyer un lien de jumelage
    /// </summary>
	public class InstructionMsgBinding : IInstructionPlugin
	{
		/// <summary>
		/// A new, empty ULogInfo is returned on every read.
		/// </summary>
		public ULogInfo ULogInfo => new ULogInfo();

        /// <summary>
        /// Nom du traitement
        /// </summary>
        /// <returns></returns>
        public string GetTraitmentName() => "Message de jumelage";

        /// <summary>
        /// Génère le code QrCode
        /// </summary>
        /// <param name="url">Informations du code</param>
        /// <returns></returns>
        private string GenerateQrCode(string url)
        {
            // The QR image is drawn at scale 8 and saved as PNG into memory. It is returned as
            // base64 so the body can inline it as a data:image/png URI.
            using (var barcode = Zen.Barcode.BarcodeDrawFactory.CodeQr.Draw(url, new Zen.Barcode.BarcodeMetricsQr() { Scale = 8 }))
            using (var stream = new System.IO.MemoryStream())
            {
                barcode.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Envoi une demande de message de jumelage.
        /// </summary>
        /// <param name="Operation">instance du traitement</param>
        /// <param name="Instruction">Instruction en cours de traitement</param>
        /// <param name="Arg">Arguments de l'instruction</param>
        public Instructions Run(Operation Operation, Instruction Instruction, params object[] Arg)
        {
            // Only a daemon flagged IsTLR sends the mail. On any other daemon the instruction does
            // nothing and still returns an empty Instructions.
            if (Operation.Environment.Daemon.IsTLR)
            {
                var service = Operation.Environment.Daemon as RepDaemon.RepDaemon;
                service.BackgroundTaskRun(async (tt) =>
                {
                    // The body is built and the mail sent synchronously inside Task.Run, on a
                    // thread-pool thread that the background task awaits.
                    await Task.Run(()=>
                    {
                        // Positions must match the order App.PutBinding passes: sender user name,
                        // recipient, URL, PIN, "api" or "app", then device name. Any element that
                        // is not a string becomes null here.
                        string sender = Arg[0] as string;
                        string to     = Arg[1] as string;
                        string url    = Arg[2] as string;
                        string code   = Arg[3] as string;
                        string target = Arg[4] as string;
                        string devicename   = Arg[5] as string;

                        // Only these encoded values go into the HTML body. The subject below uses
                        // the raw device name, since it is not HTML.
                        string htmlDeviceName = System.Net.WebUtility.HtmlEncode(devicename);
                        string htmlUrl        = System.Net.WebUtility.HtmlEncode(url);
                        string htmlCode       = System.Net.WebUtility.HtmlEncode(code);

                        var msg = new System.Text.StringBuilder();
                        msg.AppendLine("<p>Bonjour,</p>");

                        // Message HTML
                        if (target == "api")
                        {
                            string bindingurl = Operation.Environment.Daemon.Env.TLRUrl + "/app-bind/";
                            string htmlBindingUrl = System.Net.WebUtility.HtmlEncode(bindingurl);
                            msg.AppendLine($"<p>Ce message vous permet d'associer votre application '{htmlDeviceName}' avec les API du backoffice Rensaren.</p>");
                            msg.AppendLine($"<p>Pour obtenir une clé d'accès à nos API, scannez le QR code ci-dessous ou bien entrez l'URL suivante dans un navigateur, puis suivez les instructions : <a href=\"{htmlBindingUrl}\">{htmlBindingUrl}</a>.</p>");
                            msg.AppendLine($"<div style=\"text-align: center; \"><img src=\"data:image/png;base64,{GenerateQrCode(bindingurl)}\" style=\"margin: 1em 1ex;\" /></div>");
                            msg.AppendLine($"<p>Puis, lorsque l'application vous le demande, entrez le code PIN suivant : <span class=\"pin\" style=\"display: block; margin: 1em 1ex; text-align: center; font-size: 200%; font-weight: bold; letter-spacing: 0.5em; color: royalblue;\">{htmlCode}</span></p>");
                            msg.AppendLine("<p>Ce code n'est valable qu'une fois et valable 48h. Une fois utilisé avec succès ou passé ce délai, il ne sera plus accepté ; par conséquent, vous pouvez effacer sereinement ce message après utilisation, vous n'en aurez plus besoin.</p>");
                            msg.AppendLine("<p>Une fois le code accepté, l'application vous remettra l'URL d'accès aux API et une clé qu'il vous faudra conserver en lieu sûr.</p>");
                            msg.AppendLine($"<p>Utilisez l'URL ci-après comme base d'accès à cette API : <strong><a href=\"{htmlUrl}\">{htmlUrl}</a></strong>.</p>");
                        }
                        else
                        {
                            msg.AppendLine($"<p>Ce message vous permet de jumeler votre appareil '{htmlDeviceName}' avec le backoffice Rensaren.</p>");
                            msg.AppendLine($"<p>Pour jumeler votre appareil, scannez le QR code ci-dessous ou bien entrez l'URL suivante dans le navigateur de ce dernier: <a href=\"{htmlUrl}\">{htmlUrl}</a>.</p>");
                            msg.AppendLine($"<div style=\"text-align: center; \"><img src=\"data:image/png;base64,{GenerateQrCode(url)}\" style=\"margin: 1em 1ex;\" /></div>");
                            msg.AppendLine($"<p>Puis, lorsque l'appareil vous le demande, entrez le code PIN suivant : <span class=\"pin\" style=\"display: block; margin: 1em 1ex; text-align: center; font-size: 200%; font-weight: bold; letter-spacing: 0.5em; color: royalblue;\">{htmlCode}</span></p>");
                            msg.AppendLine("<p>Ce code n'est valable qu'une fois et valable 48h. Une fois utilisé avec succès ou passé ce délai, il ne sera plus accepté ; par conséquent, vous pouvez effacer sereinement ce message après utilisation, vous n'en aurez plus besoin.</p>");
                        }
               
                        msg.AppendLine("<p>Cordialement,</p>");

                        // Contenu du message
                        var message = new piu_Systeme.IMail.UMessage()
                        {
                            Subject = $"Jumelage {devicename} avec Rensaren"
                        };

                        // The single recipient is the sendto value from PutBinding, which may be a
                        // profile or an email.
                        message.AddRecipient(to);
                        message.Advertising = false;
                        message.BigBody = msg.ToString();
                        message.BigBodyIsHTML = true;
                        // The user name passed as sender fills both the sender address and the
                        // sender display name.
                        message.Sender = sender;
                        message.SenderName = sender;

                        // Envoi
                        message.Send(service.CreateContext(tt));
                    });
                });
            }

            // This is returned right after the task is queued, before the message is built or
            // sent.
            return new Instructions();
        }
    }

}

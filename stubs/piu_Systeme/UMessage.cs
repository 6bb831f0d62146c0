// Stand-in for the missing piu_Systeme library: only the members this back end calls.
// The mail sender: no SMTP, each message sent is written as <stamp>.json (with its attachments beside it)
// to the folder "Mail" of the settings, so a run can read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using RepGestionBase;

namespace piu_Systeme.IMail
{
    /// <summary>A file attached to a message.</summary>
    public partial class UMessageAttachment
    {
        public string Path { get; set; }
        public string Name { get; set; }

        public static UMessageAttachment CreateFromFile(string path, string name) => new UMessageAttachment { Path = path, Name = name ?? System.IO.Path.GetFileName(path) };
    }

    /// <summary>A message to a profile (user name) or an e-mail address.</summary>
    public partial class UMessage
    {
        public string Subject { get; set; }
        public string Sender { get; set; }
        public string SenderName { get; set; }
        public string BigBody { get; set; }
        public bool BigBodyIsHTML { get; set; }
        public bool Advertising { get; set; }
        public List<string> Recipients { get; } = new List<string>();
        public List<UMessageAttachment> Attachments { get; } = new List<UMessageAttachment>();

        /// <summary>Plain text as HTML: encoded, one line break per new line.</summary>
        public static string ConvertHtmlMsg(string text) => WebUtility.HtmlEncode(text ?? "").Replace("\r\n", "\n").Replace("\n", "<br/>");

        public void AddRecipient(string recipient) => Recipients.Add(recipient);

        public void AddAttachment(UMessageAttachment attachment) => Attachments.Add(attachment);

        /// <summary>Writes the message and copies its attachments to the mail folder; gives the message file's path.</summary>
        public string Send(ContexteMetier ctx)
        {
            string folder = ctx.Daemon.Folder("Mail");
            string stamp = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            var files = new List<string>();
            foreach (var a in Attachments)
            {
                string target = System.IO.Path.Combine(folder, stamp + "-" + string.Concat(a.Name.Split(System.IO.Path.GetInvalidFileNameChars())));
                File.Copy(a.Path, target);
                files.Add(System.IO.Path.GetFileName(target));
            }
            string path = System.IO.Path.Combine(folder, stamp + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                Date = DateTime.Now,
                Sender,
                SenderName,
                To = Recipients,
                Subject,
                BodyIsHTML = BigBodyIsHTML,
                Advertising,
                Body = BigBody,
                Attachments = Attachments.Select((a, i) => new { a.Name, File = files[i] }),
            }, Formatting.Indented));
            ctx.Logs.Info("Message \"{0}\" pour {1} écrit dans {2}", Subject, string.Join(", ", Recipients), path);
            return path;
        }
    }
}

// Stand-in for the missing TemplateObjet library (UI commands, dates): only the members this back end calls.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace TemplateObjet
{
    /// <summary>A command for the user interface, passed in a link as escaped JSON.</summary>
    public class DataCommandeUI
    {
        public string Commande { get; set; }
        public string[] Arguments { get; set; }
        public DataCommandeUI(string commande, string[] arguments) { Commande = commande; Arguments = arguments; }
        public string JsonURL() => Uri.EscapeDataString(JsonConvert.SerializeObject(this));
    }

    /// <summary>Form actions (nothing of it is called here).</summary>
    public static class FormulaireAction { }
}

namespace TemplateObjet.API
{
    public static class FormatDate
    {
        private static readonly string[] Formats = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy", "ddMMyyyy", "ddMMyy", "yyyy-MM-dd", "dd-MM-yyyy", "dd.MM.yyyy" };

        /// <summary>A date typed by a user (day first); throws when the text is not a date.</summary>
        public static DateTime? newGetDate(string text)
        {
            if (DateTime.TryParseExact((text ?? "").Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            throw new FormatException("Date invalide : " + text);
        }
    }
}

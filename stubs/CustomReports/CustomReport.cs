// Stand-in for the missing CustomReports library: only the members this back end calls.
// TRANSFERT_TICKET_DEFAUT lists the transfers whose numbers are given; any other report is a definition
// (see MetierDefinitions) whose query gets the given values as a text array parameter {0} (e.g. "x::text = ANY({0})").
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using VReport.Formaters;

namespace CustomReports
{
    public class CustomReportOptions
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        public void Set(string key, object value) => Values[key] = value;
        public bool Is(string key) => Values.TryGetValue(key, out var v) && Convert.ToBoolean(v);
    }

    public class CustomReportFormater : PrintableFormater
    {
        public string SubName { get; set; }
        public string GetSubName() => SubName;
        public void Print(string printer) => PrintTo(printer);
    }

    public class CustomReport
    {
        private readonly string name;
        public CustomReport(ContexteMetier ctx, string nameOrUid) { name = nameOrUid; }

        /// <summary>The setting naming the report of a screen route.</summary>
        public static string GetParamName(string route) => "ParamRapport" + string.Concat((route ?? "").Where(char.IsLetterOrDigit));

        public CustomReportFormater BuildAndRender(ContexteMetier ctx, object data, CustomReportOptions options, object monnaie, bool apercu, string watermark, string[] args)
        {
            options ??= new CustomReportOptions();
            var f = new CustomReportFormater { Watermark = watermark, PrintsFolder = ctx.Daemon.Folder("Prints") };
            string sql;
            if (name == "TRANSFERT_TICKET_DEFAUT")
            {
                f.Title = f.SubName = "Transfert " + string.Join(", ", args ?? new string[0]);
                string cols = (options.Is("code_modele") ? "mo.code_modele, " : "") + (options.Is("lib_modele") ? "mo.libelle, " : "") + "c.libelle, lt.libelle, d.qt_cde::text";
                sql = $@"SELECT mm.code_ent::text, {cols} FROM mvtmagasin AS mm JOIN mvtlig AS l USING(no_mvtmagasin) JOIN mvtdet AS d USING(no_mvtlig)
                    LEFT JOIN critmod AS c ON(c.no_critmod = l.no_critmod) LEFT JOIN modele AS mo ON(mo.no_modele = c.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = d.no_libtaille)
                    WHERE mm.code_ent::text = ANY({{0}}) ORDER BY mm.code_ent, {(options.Values.TryGetValue("tri", out var t) && Convert.ToInt32(t) == 1 ? "c.libelle, lt.ordre" : "mo.code_modele, lt.ordre")}";
            }
            else
            {
                var def = piu_GestionStock.Metier.BaseSetup.MetierDefinitions.LoadFromDefinitions(ctx, name);
                if (def == null) throw new Exception("Rapport non trouvé : " + name);
                f.Title = f.SubName = def.Titre;
                sql = def.Requete;
            }
            ctx.SqlRows(sql, r => f.Rows.Add(Enumerable.Range(0, r.DataReader.FieldCount).Select(i => r.DataReader.IsDBNull(i) ? "" : Convert.ToString(r.DataReader.GetValue(i))).ToArray()), (object)(args ?? new string[0]));
            return f;
        }
    }
}

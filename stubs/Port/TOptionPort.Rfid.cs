// Stand-in for the missing Port library (printer settings and movement printing): only the members this back end calls.
// No printer is driven: each print is written as a text file in the settings folder "Prints".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IOLicence;
using Port.Params;
using RepGestionBase;

namespace Port
{
    public enum TypeSaisie { TRANSFERT, BARREWEB, Transfert = TRANSFERT }

    public partial class TOptionPort
    {
        /// <summary>The transfer ticket of the given movements.</summary>
        public void ImpressionTransfert(ContexteMetier ctx, OptionSaisieBarre param)
        {
            var sb = new StringBuilder();
            foreach (var no in param.Nos)
            {
                ctx.ForEach("SELECT FORMAT('%s-%s', e.code_ent & 16383, to_char(e.code_ent >> 14, 'FM000000MI')), m.code_magasin, ml.code_magasin FROM mvtmagasin e "
                    + "LEFT JOIN magasin m ON (m.no_magasin = e.no_magasin) LEFT JOIN magasin ml ON (ml.no_magasin = e.no_magasinlien) WHERE e.no_mvtmagasin = {0}",
                    r => sb.AppendLine($"Transfert {r.GetValue(0)} : magasin {r.GetValue(1)} -> {r.GetValue(2)}"), no);
                ctx.ForEach("SELECT m.code_modele, c.libelle, lt.libelle, d.qte FROM mvtmagasindet d JOIN article a ON (a.no_article = d.no_article) "
                    + "LEFT JOIN critmod c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele m ON (m.no_modele = c.no_modele) LEFT JOIN libtaille lt ON (lt.no_libtaille = a.no_libtaille) "
                    + "WHERE d.no_mvtmagasin = {0} ORDER BY d.no_mvtmagasindet",
                    r => sb.AppendLine($"{r.GetValue(0)};{r.GetValue(1)};{r.GetValue(2)};{r.GetValue(3)}"), no);
            }
            Print(ctx, "transfert-" + string.Join("-", param.Nos), sb.ToString());
        }

        /// <summary>The list of codes scanned under the given headers.</summary>
        public void PrintSaisieBarreWeb(ContexteMetier ctx, OptionSaisieBarre param)
        {
            var sb = new StringBuilder();
            foreach (var no in param.Nos)
            {
                if (ctx.SqlGet<long?>("SELECT no_barreent FROM barreent WHERE no_barreent = {0}", no) == null) throw new Exception("Entête de saisie inconnue : " + no);
                sb.AppendLine("Saisie " + no);
                ctx.ForEach("SELECT code, qte FROM barrecode WHERE no_barreent = {0} ORDER BY no_barrecode",
                    r => sb.AppendLine($"{r.GetValue(0)};{r.GetValue(1)}"), no);
            }
            Print(ctx, "saisie-" + string.Join("-", param.Nos), sb.ToString());
        }

        internal void Print(ContexteMetier ctx, string name, string text) => Write(ctx, Imprimante, name, text);

        internal static void Write(ContexteMetier ctx, string printer, string name, string text) =>
            File.WriteAllText(Path.Combine(ctx.Daemon.Folder("Prints"), $"{name}-{DateTime.Now:yyyyMMddHHmmssfff}.txt"), "Imprimante : " + printer + Environment.NewLine + text);
    }
}

namespace Port.Params
{
    public partial class OptionSaisieBarre
    {
        public List<long> Nos { get; }
        public TypeSaisie Type { get; }
        public OptionSaisieBarre(List<long> nos, TypeSaisie type, UserParams userParams, HashSet<CSTRights> rights) { Nos = nos; Type = type; }
    }
}

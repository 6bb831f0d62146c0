// Stand-in for the missing label-printing libraries (EditionsSpec, ImpressionDirect): only the members this back end calls.
// Label sheets are written as text files (one line per label) in the settings folder "Prints".
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepGestionBase;
using static piu_GestionStock.Metier.Mouvement.MetierMvt;

namespace EditionsSpec.Etiquettes
{
    public class ParamsEtiqEdit
    {
        /// <summary>Label printer from the user parameter "paramsEtiqImprimante".</summary>
        public string Imprimante { get; }
        public ParamsEtiqEdit(UserParams userParams) { Imprimante = userParams.GetString("paramsEtiqImprimante"); }
    }
}

namespace ImpressionDirect.PlanchesEtiquettes
{
    public class PlancheEtiquette
    {
        internal string Name;
        internal string Printer;
        internal List<string> Labels = new List<string>();

        public void BuildAndPrint(ContexteMetier ctx) => Port.TOptionPort.Write(ctx, Printer, Name, string.Join("\n", Labels));
    }

    public class Planche
    {
        public PlancheEtiquette PlancheEtiquette { get; set; }
    }

    public static class PlancheGenerator
    {
        /// <summary>One sheet per movement: a label (model, product, size, barcode, price) per unit of each line.</summary>
        public static IEnumerable<Planche> CreatePlanchesForMvt(ContexteMetier ctx, TypeRealMvt type, string[] nos, object filtre, object modele, EditionsSpec.Etiquettes.ParamsEtiqEdit param, bool preview)
        {
            var result = new List<Planche>();
            foreach (var no in nos)
            {
                var sheet = new PlancheEtiquette { Name = "etiquettes-" + no, Printer = param.Imprimante };
                ctx.ForEach("SELECT m.code_modele, c.libelle, lt.libelle, (SELECT TRIM(co.code) FROM code co JOIN critcode cc ON (cc.no_code = co.no_code) "
                    + "WHERE cc.no_dispotaille = a.no_dispotaille ORDER BY co.type LIMIT 1), d.pva, GREATEST(d.qte, 0) FROM mvtmagasindet d JOIN mvtmagasin e ON (e.no_mvtmagasin = d.no_mvtmagasin) "
                    + "JOIN article a ON (a.no_article = d.no_article) LEFT JOIN critmod c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele m ON (m.no_modele = c.no_modele) "
                    + "LEFT JOIN libtaille lt ON (lt.no_libtaille = a.no_libtaille) WHERE d.no_mvtmagasin = {0} AND e.typeent = {1} ORDER BY d.no_mvtmagasindet",
                    r =>
                    {
                        var v = r;
                        for (int i = 0; i < System.Convert.ToInt32(v.GetValue(5)); i++)
                            sheet.Labels.Add($"{v.GetValue(0)};{v.GetValue(1)};{v.GetValue(2)};{v.GetValue(3)};{v.GetValue(4)}");
                    }, long.Parse(no), (int)type);
                if (sheet.Labels.Count > 0) result.Add(new Planche { PlancheEtiquette = sheet });
            }
            return result;
        }
    }
}

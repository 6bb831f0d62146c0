/*
 * Serves part of a REST query API over store stock and size data, plus a per-user display setting
 * for the stock mini-sheet. The REST methods build SQL text and pass a row callback to SQLReader,
 * and each callback appends one model to a result list that is returned once the reader finishes.
 * GetCategorieMiniFiches merges mini-sheet definitions from embedded XML resources and then from
 * the definitions table into one dictionary keyed by lowercased GUID, so later sources replace
 * earlier ones. GetParametreAffichage and SetParametreAffichage form a round trip on the
 * "ParamsMinifichestock" user setting: the first parses it into entries plus their order, and the
 * second writes the chosen entries back in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepGestionSQL;
using RepDaemon.WebService2;
using RepGestionBase;
using RepCommon;
using TemplateObjet.SystemCaches;
using System.IO;
using System.Data;
using System.Xml.Serialization;
using System.Web;
using TemplateObjet;
using static TemplateObjet.FormulaireAction;
using WebServiceCore.RestApi;
using piu_Referencier.Importateur;

namespace ApiPolaris.CommonApi
{
    public partial class Query : IRestAPI
    {
        private readonly int max_recherche = 20;
        private readonly int max_page_defaut = 50;
        private static int compteur = 0;
        private static object vlock = new object();
        private static readonly Dictionary<string, ProgressTraitment> _BrowseEnCours = new Dictionary<string, ProgressTraitment>();
        private static readonly object _BrowseEnCoursSync = new object();
        private static Dictionary<string, Type> DicEnum = new Dictionary<string, Type>();
        public static Dictionary<string, piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieBrowse> DicCategorieBrowse = null;
        private static readonly string[] publicArgs = new string[] { "magasinencours", "magasinencourslibelle", "nur", "ParamsClassNameNiv1", "ParamsClassNameNiv2", "ParamsClassNameNiv3", "ParamsClassNameNiv4", "ParamsClassNameCat1", "ParamsClassNameCat2", "ParamsClassNameCat3", "ParamsClassNameCat4", "paramsclassnamerfs", "paramsclassnamerfs0", "paramsclassnamerfs1", "paramsclassnamerfs2", "paramsclassnamerfs3", "paramsclassnamerfs4", "paramsclassnamerfs5", "paramsclassnamerfs6", "paramsclassnamerfs7", "certificatnf525", "pathcertificat", "paramsorderniveau", "ParamTailleDecimal" };
        private static Dictionary<string, piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieRecherche> DicCategorieRecherches = null;
        private static Dictionary<string, piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieMiniFiche> DicCategorieMiniFiches = null;

        /// <summary>
        /// One entry of the mini-sheet display setting: Actif comes from a leading '+' on the entry
        /// name, and Titre is the text after '|'.
        /// </summary>
        public class InfoAffichage
        {
            public bool Actif = false;
            public string Titre = "";
        }

        /// <summary>
        /// Embedded resources are loaded first and database rows second, and a matching GUID
        /// overwrites the earlier value, so a stored definition replaces a built-in one with the
        /// same GUID. Rows sort shared definitions (null profile, coalesced to 0) before
        /// profile-specific ones, then by modification time, so the user's profile version and the
        /// latest edit win.
        /// </summary>
        static Dictionary<string, piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieMiniFiche> GetCategorieMiniFiches(ContexteMetier ContexteMetier)
        {
            var dicCategorieMiniFiches =new Dictionary<string, piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieMiniFiche>();
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            foreach (string resourceName in resourceNames)
            {
                // A resource qualifies only if ".CategorieMiniFiche." appears after its first
                // character and ".xml" appears somewhere in the name.
                if (resourceName.IndexOf(".CategorieMiniFiche.") > 0 && resourceName.IndexOf(".xml") > 0)
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieMiniFiche));
                        var mf = ser.Deserialize(stream) as piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieMiniFiche;
                        // The GUID is lowercased before it is used as a key, so GUIDs that differ
                        // only in case count as the same definition.
                        mf.GUID = mf.GUID.ToLower();
                        if (dicCategorieMiniFiches.ContainsKey(mf.GUID))
                            dicCategorieMiniFiches[mf.GUID] = mf;
                        else
                            dicCategorieMiniFiches.Add(mf.GUID, mf);
                    }
                }
            }
            ContexteMetier.SQLReader(String.Format("SELECT def FROM definitions WHERE category = {0} and (no_profil is null or no_profil = {1}) ORDER BY Coalesce(no_profil, 0), t_lastmodif", 512, ContexteMetier.UserParams.No_Profil), (data) =>
            {
                var val = data.DataReader.GetString(0);
                // A row that fails to deserialize is logged as a warning and skipped, so the other
                // definitions still load; errors while reading embedded resources are not caught
                // here.
                try
                {
                    var mf = TemplateObjet.SerializableXml<piu_GestionStock.Metier.BaseSetup.CommonApi.Models.CategorieMiniFiche>.LoadFromXML(val);
                    mf.GUID = mf.GUID.ToLower();
                    if (dicCategorieMiniFiches.ContainsKey(mf.GUID))
                        dicCategorieMiniFiches[mf.GUID] = mf;
                    else
                        dicCategorieMiniFiches.Add(mf.GUID, mf);
                } catch(Exception error)
                {
                    ContexteMetier.Logs.Warning(error, "GetCategorieMiniFiche");
                }
            });
            return dicCategorieMiniFiches;
        }

        /// <summary>
        /// Lists stock for one size slot in every receiving store of the session's profile except
        /// the replicator's own store. Each row carries the quantity still on order from the
        /// current store, and rows with the most on order come first.
        /// </summary>
        [RestApi()]
        [RestApiDoc("Rechercher les informations sous forme me fiche")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public List<Models.MagasinStock> GetStockMagasin(
            ContexteReplicateur ctx,
            WebServiceSession session,
            [RestApiDoc("Clé interne de l'article")] long? NoDispoTaille = null
            )
        {
            // A missing size-slot key is replaced by 0 before it is put into the SQL.
            if (NoDispoTaille == null)
                NoDispoTaille = 0;
            var result = new List<Models.MagasinStock>();
            long noMagasin = Convert.ToInt64(ctx.RepNoMagasin);
            List<long> listMagasin = new List<long>();
            foreach(var mag in ctx.UserParams.SystemCache.Profils.GetByNo(session.NoProfil).GetMagasinsRecepteur(ctx.UserParams.SystemCache.Magasins))
                if(noMagasin != mag.No)
                    listMagasin.Add(mag.No);

            // By default, the pending quantity per store is ordered minus moved minus t_qt_a,
            // counted only where that remainder is positive and only for movements validated in
            // the last seven days.
            string CommandeFournisseur = String.Format("SELECT SUM(mm.t_qt_cde - mm.t_qt_mvtcde - mm.t_qt_a) as qtecde, mm.no_magasin from mvtmagasin as mm WHERE mm.no_magasinlien = {0} and mm.typeent = 32 and (mm.t_qt_cde - mm.t_qt_mvtcde - mm.t_qt_a) > 0 and mm.datevalidation >= now() - interval '1 week' GROUP BY mm.no_magasin", noMagasin);
            int paramcompagnonrefmvt = ctx.UserParams.GetInt32("paramcompagnonrefmvt");
            // A setting from 0 to 6 is cast to DayOfWeek (0 is Sunday), and the window then starts
            // at the most recent such day, with t_qt_mvtcde dropped from the remainder. For
            // example, 1 on a Wednesday starts the window on that week's Monday. Any other value
            // keeps the rolling one-week window.
            if (paramcompagnonrefmvt >= 0 && paramcompagnonrefmvt < 7)
                CommandeFournisseur = String.Format($"SELECT SUM(mm.t_qt_cde - mm.t_qt_a) as qtecde, mm.no_magasin from mvtmagasin as mm WHERE mm.no_magasinlien = {noMagasin} and mm.typeent = 32 and (mm.t_qt_cde - mm.t_qt_a) > 0 and mm.datevalidation >= '{DebutDeLaSemaine(DateTime.Now.Date, (DayOfWeek)paramcompagnonrefmvt)}'  GROUP BY mm.no_magasin");
            // The reader indices used below only fit if the store field list fills columns 1 to 5.
            // That puts a.no_magasin at 6, the code at 7, the size label at 10, the four level
            // labels at 11 to 14 and the pending quantity at 15, which gives 16 columns in all.
            ctx.SQLReader(String.Format("SELECT stock, {0}, a.no_magasin, (select code FROM code LEFT JOIN critcode as cc USING(no_code) WHERE type = 0 and cc.no_critmod = a.no_critmod and cc.no_libtaille = a.no_libtaille limit 1), mo.code_modele, coderef(mo.coderef, c.coderef), lt.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle, COALESCE(qtecde.qtecde, 0)  FROM dispotaille as dp LEFT JOIN libtaille as lt USING(no_libtaille) LEFT JOIN critmod as c USING(no_critmod) LEFT JOIN niveau1 as n1 USING(no_niveau1) LEFT JOIN niveau2 as n2 USING(no_niveau2) LEFT JOIN niveau3 as n3 USING(no_niveau3) LEFT JOIN niveau4 as n4 USING(no_niveau4) LEFT JOIN modele as mo USING(no_modele) LEFT JOIN article as a USING(no_dispotaille) LEFT JOIN magasin as m USING(no_magasin) LEFT JOIN ({3}) as qtecde ON(qtecde.no_magasin = m.no_magasin) WHERE a.stock > 0 and m.no_magasin IN({1})  and  dp.no_dispotaille = {2} ORDER BY COALESCE(qtecde.qtecde, 0) desc, m.ordermagasin", ProcedureFormatage.ChampSqlMagasin("m"), StringSQL.GenerationIN(listMagasin), NoDispoTaille, CommandeFournisseur), (data) =>
            {
                // Columns 1 to 5 go to PMagasin to build the display name. qte is always set to 0
                // here.
                result.Add(new Models.MagasinStock
                {
                    nom = ProcedureFormatage.PMagasin(
                        ctx.UserParams,
                        null,
                        data.DataReader.GetValue(1),
                        data.DataReader.GetValue(2),
                        data.DataReader.GetValue(3),
                        data.DataReader.GetValue(4),
                        data.DataReader.GetValue(5)
                        ),
                    stock = data.DataReader.GetInt32(0),
                    CodeMagasin = data.DataReader.GetInt32(2),
                    NoMagasin = data.DataReader.GetInt32(6),
                    code = data.DataReader.GetString(7)?.Trim(),
                    CodeModele = data.DataReader.GetString(8),
                    CodeRef = data.DataReader.GetString(9),
                    Taille = data.DataReader.GetString(10),
                    Niveau1 = data.DataReader.GetString(11),
                    Niveau2 = data.DataReader.GetString(12),
                    Niveau3 = data.DataReader.GetString(13),
                    Niveau4 = data.DataReader.GetString(14),
                    qte = 0,
                    QteCde = data.DataReader.GetInt32(15)
                });
            });
            return result;
        }

        /// <summary>
        /// Steps back one day at a time until the weekday matches, so it takes at most six steps
        /// and returns Date unchanged if it already falls on that day. For example, Thursday with
        /// Monday steps back three days.
        /// </summary>
        private DateTime DebutDeLaSemaine(DateTime Date, DayOfWeek jour)
        {
            var d = Date;
            while(d.DayOfWeek != jour)
                d = d.AddDays(-1);
            return d;
        }

        /// <summary>
        /// Lists the sizes of one article model together with an active flag saying whether each
        /// size shares the reference article's zoning, price or sale price. NoArticle takes
        /// priority over codeBarre. The where clause starts as "false", so with neither input the
        /// query matches no rows.
        /// </summary>
        [RestApi()]
        [RestApiDoc("Rechercher les informations sous forme me fiche")]
        [return: RestApiDoc("Liste des éléments trouvés par type de donnée")]
        public List<Models.InfoTaille> GetInfoTailles(
            ContexteReplicateur ctx,
            WebServiceSession session,
            [RestApiDoc("activier de régroupement. (zonage, prix)")] string Regoupement,
            [RestApiDoc("Clé interne de l'article. Le magasin est celui de l'article")] long? NoArticle = null,
            [RestApiDoc("Code barre du produit. Le magasin est celui du réplicateur")] string codeBarre = null,
            [RestApiDoc("Données supplémentaires pour la recherche")] string Datas = ""
            )
        {
            var where = "false";
            if (NoArticle != null)
            {
                where = $"a.no_critmod = (SELECT distinct no_critmod FROM article WHERE no_article = {NoArticle}) and a.no_magasin = (SELECT no_magasin FROM article WHERE no_article = {NoArticle})";
            } else if(codeBarre != null)
            {
                // The barcode is trimmed, stripped of leading zeros and has its quotes doubled
                // before it goes into SQL literals, so " 00123 " becomes "123". When PrologBase is
                // set, a type-2 code that matches calcodage of the barcode is also accepted.
                codeBarre = codeBarre.Trim().TrimStart('0').Replace("'", "''");
                where = $"a.no_critmod = (SELECT distinct no_critmod FROM code as co LEFT JOIN critcode USING(no_code) WHERE ((co.type < 3 or co.type >= 14) and co.code ='{codeBarre}'){(ctx.UserParams.LocalComportement.ParamCodeBarres.PrologBase ? $" or (co.type = 2 and co.code = calcodage('{codeBarre}'))" : "")}) and a.no_magasin = {ctx.RepNoMagasin}";
            }

            var result = new List<Models.InfoTaille>();
            // position holds a SQL expression for the reference value that each row is compared
            // with to set actif. It falls back to the literal 0 when neither input is given.
            string position = null;

            // A grouping name not listed below hits the default case and returns an empty list.
            switch (Regoupement.ToLower())
            {
                case "zonage":
                    position = "0";
                    if (NoArticle != null)
                        position = $"(SELECT distinct no_dispotaille FROM article WHERE no_article = {NoArticle})";
                    else if(codeBarre != null)
                    {
                        position = $"(SELECT distinct no_dispotaille FROM code as co LEFT JOIN critcode USING(no_code) WHERE ((co.type < 3 or co.type >= 14) and co.code ='{codeBarre}'){(ctx.UserParams.LocalComportement.ParamCodeBarres.PrologBase ? $" or (co.type = 2 and co.code = calcodage('{codeBarre}'))" : "")})";
                    }
                    // A size is active when its dispotaille zoning equals the reference
                    // dispotaille's zoning. Rows are ordered by the size label's ordre column.
                    ctx.SQLReader(String.Format("SELECT lt.libelle, d.no_dispotaille, d.zonage = (SELECT zonage FROM dispotaille as d1 WHERE no_dispotaille = {1}) as actif FROM article as a LEFT JOIN libtaille as lt USING(no_libtaille) LEFT JOIN dispotaille as d USING(no_dispotaille) WHERE {0} ORDER BY lt.ordre", where, position), new Action<SQLReaderResult>(data =>
                    {
                        var r = new Models.InfoTaille
                        {
                            libelle = data.DataReader.GetString(0),
                            reference = data.DataReader.GetString(1),
                            actif = data.DataReader.GetBoolean(2),
                        };
                        result.Add(r);
                    }));
                    break;
                case "prix":
                    position = "0";
                    if (NoArticle != null)
                        position = $"(SELECT distinct pva FROM article WHERE no_article = {NoArticle})";
                    else if (codeBarre != null)
                    {
                        position = $"(SELECT distinct pva FROM code as co LEFT JOIN critcode USING(no_code) LEFT JOIN article as a USING(no_dispotaille) WHERE (((co.type < 3 or co.type >= 14) and co.code ='{codeBarre}'){(ctx.UserParams.LocalComportement.ParamCodeBarres.PrologBase ? $" or (co.type = 2 and co.code = calcodage('{codeBarre}'))" : "")}) and a.no_magasin = {ctx.RepNoMagasin})";
                    }
                    // Only rows whose critmod pm flag (column 3) is true are kept. A size is
                    // active when its pva equals the reference article's pva.
                    ctx.SQLReader(String.Format("SELECT lt.libelle, a.no_libtaille, a.pva = {1} as actif, c.pm FROM article as a LEFT JOIN critmod as c USING(no_critmod)LEFT JOIN libtaille as lt USING(no_libtaille) LEFT JOIN dispotaille as d USING(no_dispotaille) WHERE {0} ORDER BY lt.ordre", where, position), new Action<SQLReaderResult>(data =>
                    {
                        if (data.DataReader.GetBoolean(3))
                        {
                            var r = new Models.InfoTaille
                            {
                                libelle = data.DataReader.GetString(0),
                                reference = data.DataReader.GetString(1),
                                actif = data.DataReader.GetBoolean(2)
                            };
                            result.Add(r);
                        }
                    }));
                    break;
                // Datas must be "store,index"; everything except digits is removed from each part.
                // For example, "12, 3" reads column pvs3 of soldeprix for no_soldemagasin 12.
                // Without a comma, this case goes straight to the plain price grouping.
                case "prix-solde":
                    if (Datas != null && Datas.Contains(','))
                    {
                        var donnees = Datas.Split(',');
                        var soldemagasin = new string(donnees[0].Trim().Where(char.IsDigit).ToArray());
                        var i = new string(donnees[1].Trim().Where(char.IsDigit).ToArray());
                        position = "0";
                        if (NoArticle != null)
                            position = $"(SELECT pvs{i} FROM soldeprix WHERE no_article = {NoArticle} and no_soldemagasin = {soldemagasin})";
                        else if (codeBarre != null)
                        {
                            position = $"(SELECT pvs{i} FROM soldeprix LEFT JOIN article as a USING(no_dispotaille) LEFT JOIN critcode USING(no_dispotaille) LEFT JOIN code as co USING(no_code) WHERE (((co.type < 3 or co.type >= 14) and co.code = '{codeBarre}'){(ctx.UserParams.LocalComportement.ParamCodeBarres.PrologBase ? $" or (co.type = 2 and co.code = calcodage('{codeBarre}'))" : "")}) and a.no_magasin = {ctx.RepNoMagasin} and no_soldemagasin = {soldemagasin})";
                        }
                        ctx.SQLReader(String.Format("SELECT lt.libelle, a.no_libtaille, sp.pvs{3} = {1} as actif, c.pm FROM article as a LEFT JOIN soldeprix as sp USING(no_article) LEFT JOIN critmod as c USING(no_critmod) LEFT JOIN libtaille as lt USING(no_libtaille) WHERE {0} and no_soldemagasin  = {2} ORDER BY lt.ordre", where, position, soldemagasin, i), new Action<SQLReaderResult>(data =>
                        {
                            if (data.DataReader.GetBoolean(3))
                            {
                                var r = new Models.InfoTaille
                                {
                                    libelle = data.DataReader.GetString(0),
                                    reference = data.DataReader.GetString(1),
                                    actif = data.DataReader.GetBoolean(2)
                                };
                                result.Add(r);
                            }
                        }));
                        // Leaves only when sale rows were found. Otherwise result is still empty,
                        // and execution falls through to the plain price grouping.
                        if(result.Count > 0)
                            break;
                    }
                    // Falls back to regular price grouping, which recomputes position from pva, so
                    // a missing sale price still returns sizes.
                    goto case "prix";
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Parses the setting into entries separated by ',', ';' or newline, each in the form
        /// "[+|-]name|title". A '+' sets Actif and anything else clears it. For example,
        /// "+Stock|Qty;-Prix" gives Stock active with title Qty, then Prix inactive with an empty
        /// title. The caller's order list receives each name as it is read.
        /// </summary>
        public Dictionary<string, InfoAffichage> GetParametreAffichage(ContexteMetier ctx, List<string> order)
        {
            var properties = new Dictionary<string, InfoAffichage>();
            foreach (var d in ctx.UserParams.GetString("ParamsMinifichestock").Split(new string[] { ",", ";", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The length check runs on the untrimmed entry, so entries shorter than three
                // characters, such as "+A", are dropped.
                if (d.Length >= 3)
                {
                    var col = d.Trim().Split('|');
                    var c = col[0].Trim();
                    var titre = "";
                    if (col.Length > 1)
                        titre = col[1].Trim();
                    if (c.Length > 0)
                    {
                        bool istrue = false;
                        var texte = "";
                        if (c[0] == '+')
                        {
                            istrue = true;
                            texte = c.Substring(1).Trim();
                        }
                        else if (c[0] == '-')
                        {
                            texte = c.Substring(1).Trim();
                        }
                        else
                            texte = c;
                        // A repeated name keeps the values of its last occurrence, but it is still
                        // appended to order again below.
                        if (properties.ContainsKey(texte))
                        {
                            properties[texte].Actif = istrue;
                            properties[texte].Titre = titre;
                        }
                        else
                            properties.Add(texte, new InfoAffichage { Titre = titre, Actif = istrue });
                        // order may therefore contain duplicates, and SetParametreAffichage would
                        // write such a name once for every occurrence.
                        order.Add(texte);
                    }
                }
            }
            return properties;
        }

        /// <summary>
        /// Rebuilds the setting from order, keeping only names in useAffichage and joining them
        /// with newlines, which the parser accepts as a separator. Every kept name must exist in
        /// dic, otherwise the lookup throws. An entry with no title is written as "-Prix|".
        /// </summary>
        private void SetParametreAffichage(ContexteMetier ctx, Dictionary<string, InfoAffichage> dic, HashSet<string> useAffichage, List<string> order)
        {
            StringBuilder newTextAffichage = new StringBuilder();
            bool addTraitement = false;
            foreach (var o in order)
            {
                if (useAffichage.Contains(o))
                {
                    if (addTraitement)
                        newTextAffichage.Append("\n");
                    newTextAffichage.Append(dic[o].Actif ? "+" : "-");
                    newTextAffichage.Append(o);
                    newTextAffichage.Append('|');
                    newTextAffichage.Append(dic[o].Titre.Trim());
                    addTraitement = true;
                }
            }
            var texte = newTextAffichage.ToString();
            // The user parameters are saved only when the rebuilt text differs from the stored
            // value, which avoids a write when nothing changed.
            if (ctx.UserParams.GetString("ParamsMinifichestock") != texte)
            {
                ctx.UserParams.SetValue("ParamsMinifichestock", texte);
                ctx.UserParams.Sauvegarde(ctx);
            }
        }
    }
}

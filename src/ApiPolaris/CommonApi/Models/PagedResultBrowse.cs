/*
 * Adds display data to PagedResult<Pageligne> for a browsable grid: column definitions, totals
 * keyed by string, and filter and export flags. Each Pageligne row is an identifier plus an array
 * of cell strings.
 */
using piu_GestionStock.Metier.BaseSetup.CommonApi.Models;
using RepGestionSQL.AutoSql;
using System.Collections.Generic;
using WebServiceCore.SQL;

namespace ApiPolaris.CommonApi.Models
{
    public partial class PagedResultBrowse : PagedResult<Pageligne>
    {
        public bool IsFiltrable { get; set; }
        public List<PageColonne> Colonnes = new List<PageColonne>();
        public Dictionary<string, ColonneTotal> Totals = new Dictionary<string, ColonneTotal>();
        /// <summary>
        /// Defaults to true, so export is allowed unless a caller turns it off.
        /// </summary>
        public bool Exportable { get; set; } = true;
    }
    public partial class Pageligne : IAutoSql
    {
        public string No { get; set; }
        public string[] Datas { get; set; }

        public Pageligne() { }

        public Pageligne(string no, string[] datas)
        {
            this.No = no;
            this.Datas = datas;
        }

        /// <summary>
        /// Copies the list with ToArray, so later changes to the list do not reach Datas. A null
        /// list throws NullReferenceException.
        /// </summary>
        public Pageligne(string no, List<string> datas)
            : this(no, datas.ToArray())
        {
        }
    }
    public class ColonneTotal
    {
        public string Alias { get; set; }
        public string Valeur { get; set; }
    }
}

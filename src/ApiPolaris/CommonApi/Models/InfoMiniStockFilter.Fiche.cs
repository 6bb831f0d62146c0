/*
 * Adds members to mini stock sheet types that are partly declared elsewhere. IMFSLine holds an
 * article's reference, title, ordered quantity and several prices, each dated price paired with
 * its date. IMFSGroup names a group by alias and title and holds its values in an
 * IMFSGroupContent. tailleDispo and infocritere give a size's label and numbers, and a criterion's
 * label, product number and status.
 */
using System;
using System.Collections.Generic;

namespace ApiPolaris.CommonApi.Models
{
    /// <summary>
    /// The members the mini stock sheet (Query.GetFiche) fills besides the display ones.
    /// </summary>
    public partial class IMFSLine
    {
        public long No_article { get; set; }
        public string reference { get; set; }
        public string titre { get; set; }
        public long? commande { get; set; }
        public decimal? prix { get; set; }
        public decimal? prix_achat { get; set; }
        /// <summary>
        /// The last purchase price with its date, then the last purchase invoice price with its
        /// date. Any of these may be null.
        /// </summary>
        public decimal? prix_dernier_achat { get; set; }
        public DateTime? date_dernieres_prix_achat { get; set; }
        public decimal? prix_dern_fac_achat { get; set; }
        public DateTime? date_der_fac_achat { get; set; }
        /// <summary>
        /// The memo price has its own date. The promotional price has none.
        /// </summary>
        public decimal? prix_memoire { get; set; }
        public DateTime? date_memoire { get; set; }
        public decimal? prix_promo { get; set; }
    }

    public partial class IMFSGroup
    {
        public string alias { get; set; }
        public string titre { get; set; }
        public string value { get; set; }
        public IMFSGroupContent content { get; set; }
    }

    /// <summary>
    /// The values of a group, with their type and display format.
    /// </summary>
    public class IMFSGroupContent
    {
        /// <summary>
        /// Values may hold nulls, so a missing value keeps its position in the list.
        /// </summary>
        public List<decimal?> values { get; set; }
        public string type { get; set; }
        public string format { get; set; }
    }

    public partial class tailleDispo
    {
        public string libelle { get; set; }
        public long no_libtaille { get; set; }
        public string reference { get; set; }
        public long no_dispotaile { get; set; }
    }

    public partial class infocritere
    {
        public string critere { get; set; }
        public string libelle { get; set; }
        public long no_critmod { get; set; }
        public long status { get; set; }
    }
}

/*
 * Input for building orders: temporary model numbers, prepared table numbers, and two separate
 * store lists, one for the order itself and one for the splits.
 */
using System.ComponentModel;

namespace ApiPolaris.CommonApi.Models
{
    [Description("Structure commandes")]
    public class StructureCde
    {
        [Description("Liste de NoTmpModeles")]
        public long[] NoTmpModeles { get; set; }

        [Description("Liste de NoTableprepare")]
        public long[] NoTablePrepares { get; set; }

        [Description("Liste de magasin a prendre ne compte dans la commande")]
        public long[] NoMagasins { get; set; }

        /// <summary>
        /// Kept apart from NoMagasins so the stores used for splits can differ from those counted
        /// in the order.
        /// </summary>
        [Description("Liste de magasin a prendre ne compte dans les éclatements")]
        public long[] NoMagasinsEclat { get; set; }
    }
}

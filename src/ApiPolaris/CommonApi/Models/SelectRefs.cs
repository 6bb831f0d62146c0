/*
 * Criteria for selecting references: a reference code, parcel count, carrier, supplier number,
 * label, a TypeSelectRefs kind and an explicit array of numbers.
 */
using System.ComponentModel;

namespace ApiPolaris.CommonApi.Models
{
    public class SelectRefs
    {
        [Description("Code de référence")]
        public string Code { get; set; }

        [Description("Nombre de colis")]
        public int NbColis { get; set; }

        [Description("Transporteur")]
        public string Transporteur { get; set; }

        [Description("Fournisseur")]
        public long NoFournisseur { get; set; }

        [Description("Libellé")]
        public string Libelle { get; set; }

        [Description("Type de sélection")]
        public TypeSelectRefs Type { get; set; }

        [Description("Numéros")]
        public long[] Nos { get; set; }
    }
}

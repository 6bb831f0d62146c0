/*
 * Input for updating criteria: the criteria numbers, the stores to consider, a reference
 * collection, and a property name with its new value as strings.
 */
using static piu_Referencier.Importateur.IModeleNew;
using System.ComponentModel;

namespace ApiPolaris.CommonApi.Models
{
    [Description("Structure critmods")]
    public class StructureCritmod
    {
        [Description("Liste de NoCritmod")]
        public long[] NoCritmods { get; set; }

        [Description("Liste de magasin a prendre ne compte dans la commande")]
        public long[] NoMagasins { get; set; }

        /// <summary>
        /// GroupRef is resolved through the using static import of IModeleNew.
        /// </summary>
        [Description("Collection de référence")]
        public GroupRef Collection { get; set; }

        [Description("Propriété à mettre à jour")]
        public string ProprieteListe { get; set; }

        [Description("Valeur de la propriété")]
        public string Propriete { get; set; }
    }
}

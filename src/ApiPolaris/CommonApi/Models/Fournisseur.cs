/*
 * Data model for a supplier that holds its number, its name and its number of references, each
 * labelled by a Description attribute.
 */
using System.ComponentModel;

namespace ApiPolaris.CommonApi.Models
{
    public class Fournisseur
    {
        [Description("Numéro de fournisseur")]
        public long No { get; set; }

        [Description("Nom")]
        public string Nom { get; set; }

        [Description("Nombre de références")]
        public int Count { get; set; }
    }
}

/*
 * Photo numbers for an item: an optional main photo and ordered web and purchase lists, held as
 * public fields rather than properties.
 */
using System.ComponentModel;

namespace ApiPolaris.CommonApi.Models
{
    public class ReturnPhotos
    {
        [Description("Numéro de séquence de la photo principale")]
        public long? NoSequencePhoto;

        [Description("Liste Photos Web dans l'ordre")]
        public long[] PhotosWeb;

        [Description("Liste Photos achat dans l'ordre")]
        public long[] PhotosAchat;
    }
}

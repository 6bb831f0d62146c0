/*
 * Description of one property: its alias, label, user and type codes, calculation formula, maximum
 * size, minimum and maximum alert thresholds, and whether it applies to criteria.
 */
namespace ApiPolaris.CommonApi.Models
{
    public class InfoPropriete
    {
        public string Alias { get; set; }
        public string Libelle { get; set; }
        public int User { get; set; }
        public int Type { get; set; }
        public string FormuleCalcul { get; set; }
        public int MaxTaille { get; set; }
        public int MaxAlerte { get; set; }
        public int MinAlerte { get; set; }
        public bool InfoCritmod { get; set; }
    }
}

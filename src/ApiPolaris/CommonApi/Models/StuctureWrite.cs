/*
 * Describes one write to a table. StuctureWrite names the table, an optional internal number, the
 * fields to write, the fields of the unique key and the key names. Each Champ pairs a field name
 * with a value and a default.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace ApiPolaris.CommonApi.Models
{
    [Description("Structure Write")]
    public class StuctureWrite
    {
        [Description("Description de l'action")]
        public string Themes { get; set; }
        [Description("Numéro interne")]
        public long? NoTable { get; set; }
        [Description("Table")]
        public string Table { get; set; }
        [Description("Liste des champs")]
        public List<Champ> ListeChamp { get; set; }
        [Description("Liste des champs de la clé unique")]
        public List<Champ> ListeCleUnique { get; set; }
        [Description("Clé unique")]
        public string[] Keys { get; set; }

        /// <summary>
        /// Builds the number column name from the table name, for example "Article" gives
        /// "no_article". ToLower uses the current culture and throws when Table is null.
        /// </summary>
        public string GetNoSql() => "no_" + Table.ToLower();
    }
    [Description("Structure Champ")]
    public class Champ
    {
        [Description("Nom du champ")]
        public string NomChamp { get; set; }
        [Description("Valeur du champ")]
        public object ValeurChamp { get; set; }
        [Description("Valeur par défaut")]
        public object Default { get; set; } = "";
    }
}

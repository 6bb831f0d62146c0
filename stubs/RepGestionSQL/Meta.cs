// Stand-in for the missing RepGestionSQL library (database schema): only the members this back end calls.
// The schema is read from information_schema.
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;

namespace RepGestionSQL.Meta
{
    public class InfoChamp
    {
        public string Nom { get; set; }
        /// <summary>The column's type name (varchar, int8, json, jsonb, ...).</summary>
        public string TypeChamp { get; set; }
        /// <summary>The maximum length of a text column, -1 when unbounded.</summary>
        public int Taille { get; set; }
    }

    public class InfoChamps : List<InfoChamp>
    {
        public InfoChamp ReturnObject(string nom) => this.FirstOrDefault(c => c.Nom == nom);
    }

    public class InfoTable
    {
        public string Nom { get; set; }
        public InfoChamps Champs { get; } = new InfoChamps();
    }

    public class BaseSchema
    {
        private readonly ContexteMetier ctx;
        internal BaseSchema(ContexteMetier ctx) { this.ctx = ctx; }

        /// <summary>The table of the current schema with its columns, null when it does not exist.</summary>
        public InfoTable this[string table] => ReturnObject(table);

        public InfoTable ReturnObject(string table)
        {
            var t = new InfoTable { Nom = table };
            ctx.SQLReader(string.Format("SELECT column_name, udt_name, COALESCE(character_maximum_length, -1) AS taille FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = '{0}' ORDER BY ordinal_position", (table ?? "").ToLower().Replace("'", "''")),
                r => t.Champs.Add(new InfoChamp { Nom = r.GetStr("column_name"), TypeChamp = r.GetStr("udt_name"), Taille = r.GetInt32("taille") }));
            return t.Champs.Count == 0 ? null : t;
        }
    }

    public partial class SchemaPool
    {
        public BaseSchema BaseSchema { get; }
        internal SchemaPool(ContexteMetier ctx) { BaseSchema = new BaseSchema(ctx); }
    }
}

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        private RepGestionSQL.Meta.SchemaPool pool;
        public RepGestionSQL.Meta.SchemaPool Pool => pool ??= new RepGestionSQL.Meta.SchemaPool(this);
    }
}

// Stand-in for the missing RepGestionBase library (replication: new numbers, updates by number, quarantine): only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RepCommon;

namespace RepCommon
{
    /// <summary>Quarantine state of a row (column quarantaine).</summary>
    public enum TypeQuarantaine { Aucune = 0, Marquée_Pour_Suppression = 1, QuarantaineTest = 2 }
}

namespace RepGestionBase.Replication
{
    /// <summary>A field that takes a new number of its column when the instruction is applied.</summary>
    public class MagicField : Field
    {
        public string MagicID { get; set; }
        public MagicField(string name) : base(name, null) { MagicID = name; }

        /// <summary>Gives each magic field its new number (the column's sequence, else max + 1) and returns it.</summary>
        internal static void Resolve(ContexteMetier ctx, string table, Field[] fields, RepGestionBase.NoReturns returns)
        {
            foreach (var m in fields.OfType<MagicField>().Where(f => f.Value == null))
            {
                string seq = ctx.SqlGet<string>("SELECT pg_get_serial_sequence({0}, {1})", table, m.Name);
                m.Value = seq != null
                    ? ctx.SqlGet<long>("SELECT nextval({0}::regclass)", seq)
                    : ctx.SqlGet<long>($"SELECT COALESCE(max({m.Name}), 0) + 1 FROM {table}");
                returns?.ListMagic.Add(new RepGestionBase.MagicReturn { IDMagic = m.MagicID, Valeur = Convert.ToString(m.Value) });
            }
        }

        /// <summary>The columns of the table's primary key or first unique key that the fields all give, else the first field.</summary>
        internal static string[] DefaultKeys(ContexteMetier ctx, string table, Field[] fields)
        {
            var names = new HashSet<string>(fields.Select(f => f.Name));
            var keys = new List<string[]>();
            ctx.SQLReader(string.Format("SELECT array_to_string(array_agg(a.attname::text ORDER BY a.attnum), ',') AS cols FROM pg_constraint c JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = ANY (c.conkey) WHERE c.conrelid = to_regclass('{0}') AND c.contype IN ('p', 'u') GROUP BY c.oid, c.contype ORDER BY c.contype, c.oid", table.Replace("'", "''")),
                r => keys.Add(r.GetStr("cols").Split(',')));
            return keys.FirstOrDefault(k => k.All(names.Contains)) ?? new[] { fields[0].Name };
        }
    }

    /// <summary>Updates the fields of the row numbered where (column no_&lt;table&gt;).</summary>
    public class InsUpdateMagic : Instruction
    {
        public string Table { get; }
        public Field[] Fields { get; }
        public long? Where { get; }
        public bool ForceUpdateMaster { get; set; }
        public bool MAJUpdate { get; set; }
        public InsUpdateMagic(string tableName, Field[] fields, long? wheres) { Table = tableName; Fields = fields; Where = wheres; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns) => Update(ctx, Table, Fields, $"no_{Table} = @key", (object)Where ?? DBNull.Value);
    }

    /// <summary>Puts the row numbered no in quarantine (column quarantaine takes the state's value).</summary>
    public class InstructionQuarantaine : Instruction
    {
        public string Table { get; }
        public string No { get; }
        public TypeQuarantaine Type { get; }
        public InstructionQuarantaine(string table, string no, TypeQuarantaine type) { Table = table; No = no; Type = type; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns)
        {
            using var cmd = Command(ctx, $"UPDATE {Table} SET quarantaine = @q WHERE no_{Table}::text = @key", new Field[0]);
            cmd.Parameters.AddWithValue("q", (int)Type);
            cmd.Parameters.AddWithValue("key", No);
            cmd.ExecuteNonQuery();
        }
    }
}

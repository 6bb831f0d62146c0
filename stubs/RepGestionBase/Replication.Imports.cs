// Stand-in for the missing RepGestionBase library (replication: inserts with new numbers, conditional updates): only the members this back end calls.
using System;
using System.Linq;

namespace RepGestionBase.Replication
{
    /// <summary>Inserts a row; its magic fields take new numbers, which come back in the replies.</summary>
    public class InsInsertMagic : Instruction
    {
        public string Table { get; }
        public Field[] Fields { get; }
        public InsInsertMagic(string tableName, Field[] fields) { Table = tableName; Fields = fields; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns)
        {
            MagicField.Resolve(ctx, Table, Fields, returns);
            using var cmd = Command(ctx, $"INSERT INTO {Table} ({string.Join(", ", Fields.Select(f => "\"" + f.Name.ToLowerInvariant() + "\""))}) VALUES ({string.Join(", ", Fields.Select((f, i) => "@f" + i))})", Fields);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Inserts a link row; a magic field given earlier in the batch keeps its number.</summary>
    public class InstInsertLienMagic : InsInsertMagic
    {
        public InstInsertLienMagic(string tableName, Field[] fields, bool unused) : base(tableName, fields) { }
    }

    /// <summary>Updates the rows of the table matching a SQL condition.</summary>
    public class InsUpdateConditionMagic : Instruction
    {
        public string Table { get; }
        public Field[] Fields { get; }
        public string Where { get; }
        public InsUpdateConditionMagic(string tableName, Field[] fields, string where) { Table = tableName; Fields = fields; Where = where; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns) => Update(ctx, Table, Fields, Where);
    }
}

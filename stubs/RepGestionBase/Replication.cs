// Stand-in for the missing RepGestionBase library (replication): only the members this back end calls.
// No other node exists here: each instruction sent is recorded in "operations" and applied at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Npgsql;
using RepCommon.Constantes;
using RepGestionBase.Replication;

namespace RepGestionBase.Replication
{
    public class Field
    {
        public string Name { get; }
        public object Value { get; internal set; }
        public Field(string name, object value) { Name = name; Value = value; }
        internal object DbValue => Value == null || "%nil%".Equals(Value) ? DBNull.Value : Value;
    }

    public abstract class Instruction
    {
        internal abstract void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns);

        internal static NpgsqlCommand Command(ContexteMetier ctx, string sql, IEnumerable<Field> fields)
        {
            var cmd = ctx.Command(sql);
            int i = 0;
            // text goes untyped, so the database casts it to the column's type (jsonb, timestamp, ...)
            foreach (var f in fields) cmd.Parameters.Add(f.DbValue is string s ? new NpgsqlParameter("f" + i++, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = s } : new NpgsqlParameter("f" + i++, f.DbValue));
            return cmd;
        }

        /// <summary>Sets the fields on the rows matching the condition; @key in it takes key when given.</summary>
        internal static void Update(ContexteMetier ctx, string table, Field[] fields, string where, object key = null)
        {
            using var cmd = Command(ctx, $"UPDATE {table} SET {string.Join(", ", fields.Select((f, i) => $"{f.Name} = @f{i}"))} WHERE {where}", fields);
            if (key != null) cmd.Parameters.AddWithValue("key", key);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Updates the rows whose keys match, inserts when none does.</summary>
        internal static void Upsert(ContexteMetier ctx, string table, Field[] fields, string[] keys, RepGestionBase.NoReturns returns = null)
        {
            MagicField.Resolve(ctx, table, fields, returns);
            var indexed = fields.Select((f, i) => (f, i)).ToList();
            var sets = indexed.Where(x => !keys.Contains(x.f.Name)).Select(x => $"{x.f.Name} = @f{x.i}").ToList();
            var wheres = indexed.Where(x => keys.Contains(x.f.Name)).Select(x => $"{x.f.Name} IS NOT DISTINCT FROM @f{x.i}").ToList();
            int n = 0;
            if (sets.Count > 0)
                using (var cmd = Command(ctx, $"UPDATE {table} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", wheres)}", fields))
                    n = cmd.ExecuteNonQuery();
            else
                using (var cmd = Command(ctx, $"SELECT count(*) FROM {table} WHERE {string.Join(" AND ", wheres)}", fields))
                    n = Convert.ToInt32(cmd.ExecuteScalar());
            if (n == 0)
                using (var cmd = Command(ctx, $"INSERT INTO {table} ({string.Join(", ", fields.Select(f => f.Name))}) VALUES ({string.Join(", ", indexed.Select(x => "@f" + x.i))})", fields))
                    cmd.ExecuteNonQuery();
        }
    }

    public class Instructions : Instruction
    {
        public List<Instruction> List { get; } = new List<Instruction>();
        public int Count => List.Count;
        public void Add(Instruction instruction) => List.Add(instruction);
        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns) { foreach (var i in List) i.Apply(ctx, returns); }
    }

    /// <summary>Updates the row of the table whose number (no_&lt;table&gt;) is the key.</summary>
    public class InstructionUpdate : Instruction
    {
        public string Table { get; }
        public Field[] Fields { get; }
        public string Key { get; }
        public InstructionUpdate(string table, Field[] fields, string key) { Table = table; Fields = fields; Key = key; }

        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns) => Update(ctx, Table, Fields, $"no_{Table}::text = @key", Key);
    }

    /// <summary>Inserts the row, or updates it when a row with the same keys (by default the table's key, else the first field) exists.</summary>
    public class InstInsertToUpdateMagic : Instruction
    {
        public string Table { get; }
        public string[] Keys { get; }
        public Field[] Fields { get; }
        public InstInsertToUpdateMagic(string table, params Field[] fields) : this(table, (string[])null, fields) { }
        public InstInsertToUpdateMagic(string table, string[] keys, params Field[] fields) { Table = table; Keys = keys; Fields = fields; }
        internal override void Apply(ContexteMetier ctx, RepGestionBase.NoReturns returns) => Upsert(ctx, Table, Fields, Keys ?? MagicField.DefaultKeys(ctx, Table, Fields), returns);
    }

    /// <summary>A replication operation, as stored in "operations".</summary>
    public class RepJob
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public RepPriorities Priority { get; set; }
        public JobTypes JobType { get; set; }
        public string Instructions { get; set; }
        public RepJob() { }
        public RepJob(DataVega row)
        {
            Id = row.GetInt64("op_id");
            Date = row.GetDateTime("op_date");
            Priority = (RepPriorities)row.GetInt32("priority");
            JobType = (JobTypes)row.GetInt32("jobtype");
            Instructions = row.GetString("instructions");
        }
    }
}

namespace RepGestionBase
{
    public class MagicReturn
    {
        public string IDMagic { get; set; }
        public string Valeur { get; set; }
    }

    /// <summary>What applying instructions gave back: the numbers given to magic fields.</summary>
    public class NoReturns
    {
        public List<MagicReturn> ListMagic { get; } = new List<MagicReturn>();
    }

    public partial class ContexteMetier
    {
        public NoReturns SendToReplicateur(Instruction instruction, RepPriorities priority = RepPriorities.UI, JobTypes type = JobTypes.Single, object unused = null, bool b1 = false, bool b2 = false)
        {
            var returns = new NoReturns();
            using (var cmd = Command("INSERT INTO operations (priority, jobtype, instructions) VALUES (@p0, @p1, @p2)", (int)priority, (int)type,
                JsonConvert.SerializeObject(new { Type = instruction.GetType().Name, Instruction = instruction })))
                cmd.ExecuteNonQuery();
            instruction.Apply(this, returns);
            return returns;
        }

        public NoReturns SendToReplicateur(int batch, Instructions instructions, RepPriorities priority, JobTypes type, object unused = null)
            => SendToReplicateur(instructions, priority, type);
    }
}

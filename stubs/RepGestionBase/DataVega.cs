// Stand-in for the missing RepGestionBase/RepGestionSQL libraries (readers): only the members this back end calls.
using System;
using System.Collections;
using System.Data.Common;

namespace RepGestionBase
{
    /// <summary>A data reader that also reads columns by name.</summary>
    public class DataVega : DbDataReader
    {
        private readonly DbDataReader r;
        public DataVega(DbDataReader reader) { r = reader; }

        public override object this[int i] => r[i];
        public override object this[string name] => r[name];
        public override int Depth => r.Depth;
        public override int FieldCount => r.FieldCount;
        public override bool HasRows => r.HasRows;
        public override bool IsClosed => r.IsClosed;
        public override int RecordsAffected => r.RecordsAffected;
        public override bool GetBoolean(int i) => r.GetBoolean(i);
        public override byte GetByte(int i) => r.GetByte(i);
        public override long GetBytes(int i, long o, byte[] b, int bo, int l) => r.GetBytes(i, o, b, bo, l);
        public override char GetChar(int i) => r.GetChar(i);
        public override long GetChars(int i, long o, char[] b, int bo, int l) => r.GetChars(i, o, b, bo, l);
        public override string GetDataTypeName(int i) => r.GetDataTypeName(i);
        public override DateTime GetDateTime(int i) => r.GetDateTime(i);
        public override decimal GetDecimal(int i) => r.GetDecimal(i);
        public override double GetDouble(int i) => r.GetDouble(i);
        public override IEnumerator GetEnumerator() => r.GetEnumerator();
        public override Type GetFieldType(int i) => r.GetFieldType(i);
        public override float GetFloat(int i) => r.GetFloat(i);
        public override Guid GetGuid(int i) => r.GetGuid(i);
        public override short GetInt16(int i) => r.GetInt16(i);
        public override int GetInt32(int i) => Convert.ToInt32(r.GetValue(i));
        public override long GetInt64(int i) => Convert.ToInt64(r.GetValue(i));
        public override string GetName(int i) => r.GetName(i);
        public override int GetOrdinal(string name) => r.GetOrdinal(name);
        // numbers are read as text too (the code reads key columns as strings); NULL as null
        public override string GetString(int i) => r.IsDBNull(i) ? null : r.GetFieldType(i) == typeof(string) ? r.GetString(i) : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        public override object GetValue(int i) => r.GetValue(i);
        public override int GetValues(object[] values) => r.GetValues(values);
        public override bool IsDBNull(int i) => r.IsDBNull(i);
        public override bool NextResult() => r.NextResult();
        public override bool Read() => r.Read();

        public bool HasColumnName(string name)
        {
            for (int i = 0; i < r.FieldCount; i++)
                if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public bool Has(string name) => HasColumnName(name);
        public object GetValue(string name) => r.GetValue(r.GetOrdinal(name));
        public bool IsDBNull(string name) => r.IsDBNull(r.GetOrdinal(name));
        public string GetString(string name) => IsDBNull(name) ? null : Convert.ToString(GetValue(name));
        public string GetStr(string name) => GetString(name);
        public int GetInt32(string name) => Convert.ToInt32(GetValue(name));
        public long GetInt64(string name) => Convert.ToInt64(GetValue(name));
        public decimal GetDecimal(string name) => Convert.ToDecimal(GetValue(name));
        public double GetDouble(string name) => Convert.ToDouble(GetValue(name));
        public bool GetBoolean(string name) => Convert.ToBoolean(GetValue(name));
        public DateTime GetDateTime(string name) => Convert.ToDateTime(GetValue(name));
    }
}

namespace RepGestionSQL
{
    /// <summary>One row handed to a SQLReader callback.</summary>
    public class SQLReaderResult
    {
        public RepGestionBase.DataVega DataReader { get; }
        public SQLReaderResult(RepGestionBase.DataVega reader) { DataReader = reader; }
        public bool Has(string name) => DataReader.HasColumnName(name);
        public bool HasColumnName(string name) => DataReader.HasColumnName(name);
        /// <summary>The column's value, null for SQL NULL or a column the row does not have.</summary>
        public object GetValue(string name) => DataReader.HasColumnName(name) && !DataReader.IsDBNull(name) ? DataReader.GetValue(name) : null;
        public bool IsDBNull(string name) => DataReader.IsDBNull(name);
        public string GetStr(string name) => DataReader.GetString(name);
        public int GetInt32(string name) => DataReader.GetInt32(name);
        public double GetDouble(string name) => DataReader.GetDouble(name);
    }
}

// Stand-in for the missing TemplateObjet library (reader helpers): only the members this back end calls.
using System;
using System.Data;

namespace TemplateObjet.API
{
    public static partial class ExtDataReader
    {
        public static int GetInt32(this IDataReader reader, string name) => Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)));
        public static long GetInt64(this IDataReader reader, string name) => Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)));
    }
}

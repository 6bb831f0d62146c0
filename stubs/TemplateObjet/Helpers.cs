// Stand-in for the missing TemplateObjet and RepCommon libraries (text, SQL and JSON helpers): only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TemplateObjet
{
    public class SerializableJSON<T>
    {
        /// <summary>An untyped dictionary comes back with nested Dictionary&lt;string, object&gt; objects and ArrayList arrays.</summary>
        public static T LoadFromJSON(string json) => json == null ? default(T)
            : typeof(T) == typeof(Dictionary<string, object>) ? (T)Plain(Newtonsoft.Json.Linq.JToken.Parse(json)) : JsonConvert.DeserializeObject<T>(json);

        private static object Plain(Newtonsoft.Json.Linq.JToken t) => t switch
        {
            Newtonsoft.Json.Linq.JObject o => o.Properties().ToDictionary(p => p.Name, p => Plain(p.Value)),
            Newtonsoft.Json.Linq.JArray a => new System.Collections.ArrayList(a.Select(Plain).ToList()),
            Newtonsoft.Json.Linq.JValue v => v.Value,
            _ => null,
        };
        public static string ToJSON(T value) => JsonConvert.SerializeObject(value);
        public string ToJSON() => JsonConvert.SerializeObject(this);
    }

    public class SerializableXml<T>
    {
        public static T LoadFromXML(string xml)
        {
            using var reader = new StringReader(xml);
            return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public class TmpStream : FileStream
    {
        private TmpStream() : base(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose) { }
        /// <summary>A seekable scratch stream (a temporary file, deleted on close).</summary>
        public static TmpStream CreateWithMb(int mb) => new TmpStream();
    }
}

namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        /// <summary>Capitalised words ("JEAN-PAUL dupont" → "Jean-Paul Dupont").</summary>
        public static string Style(string s) => s == null ? null : Regex.Replace(s.Trim().ToLowerInvariant(), @"(^|[\s\-'])(\p{L})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        public static string StylePrenom(string s) => Style(s);
        public static string UcFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        public static string SqlEscape(this string s) => s?.Replace("'", "''");
        public static bool IsMail(string s) => s != null && Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        public static bool IsEntier(this string s) => s != null && Regex.IsMatch(s, @"^-?\d+$");
    }

    public static partial class ExtDataReader
    {
        public static object GetValue(this IDataReader reader, string name)
        {
            var v = reader.GetValue(reader.GetOrdinal(name));
            return v is DBNull ? null : v;
        }

        public static int GetInt32(this IDataReader reader, string name) => Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)));
        public static long GetInt64(this IDataReader reader, string name) => Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)));
    }
}

namespace RepCommon
{
    public static partial class StringSQL
    {
        public static string GenerationIN(IEnumerable<long> values) => string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        public static string GenerationINCote(IEnumerable<string> values) => string.Join(",", values.Select(v => "'" + v.Replace("'", "''") + "'"));
        public static string FormatSQLDate(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static string FormatSQLDateTime(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        public static DateTime FromSQLDateTime(string s) => DateTime.Parse(s.Trim('\''), CultureInfo.InvariantCulture);
    }
}

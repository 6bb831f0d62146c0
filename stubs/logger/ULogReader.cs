// Stand-in for the missing logger library (log reader): only the members this back end calls.
// Reads the day files "service-yyyyMMdd.log" of the log folder, lines "date|LEVEL|NUR|text".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace logger
{
    public class ULogParsedLine
    {
        public string CtxLogId { get; set; }
        public string CtxId { get; set; }
        public LogLevel Level { get; set; }
        public DateTimeOffset Horodatage { get; set; }
        public string LineBody { get; set; }
    }

    public class ULogReader : IDisposable
    {
        private readonly IEnumerator<ULogParsedLine> lines;

        public ULogReader(string folder, int[] nurs, DateTime from, DateTime to, bool ascending)
        {
            lines = Read(folder, nurs, from.Date, to.Date).GetEnumerator();
        }

        private static IEnumerable<ULogParsedLine> Read(string folder, int[] nurs, DateTime from, DateTime to)
        {
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                string path = Path.Combine(folder, $"service-{day:yyyyMMdd}.log");
                if (!File.Exists(path)) continue;
                string[] text;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                    text = sr.ReadToEnd().Split('\n');
                foreach (var l in text)
                {
                    var p = l.TrimEnd('\r').Split('|', 4);
                    if (p.Length < 4 || !DateTimeOffset.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) continue;
                    if (!int.TryParse(p[2], out int nur) || (nurs != null && !nurs.Contains(nur))) continue;
                    Enum.TryParse(p[1], out LogLevel level);
                    yield return new ULogParsedLine { Horodatage = date, Level = level, LineBody = p[3] };
                }
            }
        }

        public Task<ULogParsedLine> ReadNextAsync() => Task.FromResult(lines.MoveNext() ? lines.Current : null);

        public void Dispose() => lines.Dispose();
    }
}

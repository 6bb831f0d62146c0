// Stand-in for the missing logger library: only the members this back end calls.
// Each line goes to the console and to one file a day in the settings' log folder.
using System;
using System.IO;

namespace RepGestionBase
{
    public partial class ULog
    {
        private static readonly object fileLock = new object();
        public string LogSystem { get; }
        public int NUR { get; }

        public ULog(string folder, int nur) { LogSystem = folder; NUR = nur; }

        private void Write(string level, string text)
        {
            string line = $"{DateTimeOffset.Now:O}|{level}|{NUR}|{text?.Replace('\n', ' ')}";
            Console.WriteLine(line);
            lock (fileLock)
                File.AppendAllText(Path.Combine(LogSystem, $"service-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
        }

        private static string F(string fmt, object[] args) => args == null || args.Length == 0 ? fmt : string.Format(fmt, args);

        public void Debug(string fmt, params object[] args) => Write("DEBUG", F(fmt, args));
        public void Info(string fmt, params object[] args) => Write("INFO", F(fmt, args));
        public void Info(Exception e) => Write("INFO", e.ToString());
        public void Audit(string fmt, params object[] args) => Write("AUDIT", F(fmt, args));
        public void Warning(string fmt, params object[] args) => Write("WARNING", F(fmt, args));
        public void Warning(Exception e) => Write("WARNING", e.ToString());
        public void Warning(Exception e, string text) => Write("WARNING", text + " " + e);
        public void Error(Exception e) => Write("ERROR", e.ToString());
        public void Error(Exception e, string text) => Write("ERROR", text + " " + e);
    }
}

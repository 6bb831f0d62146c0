// Stand-in for the missing RepGestionBase/RepDaemon library (the daemon): only the members this back end calls.
using System;
using System.IO;
using System.Threading.Tasks;
using EmbeddedHttpServer.Core;
using Newtonsoft.Json.Linq;
using RepDaemon.WebService2;
using TemplateObjet;

namespace RepGestionBase
{
    public class DaemonEnv
    {
        public string Domain { get; set; }
        public int SecuredPort { get; set; }
        public string TLRUrl { get; set; }
    }

    public partial class DaemonConfig
    {
        public string ZonePath { get; set; }
    }

    /// <summary>The service: its settings, database, logs and background tasks.</summary>
    public partial class ReplicationDaemon
    {
        public JObject Settings { get; }
        public string ConnectionString { get; }
        public ULog Logs { get; }
        public HttpServer HttpServer { get; } = new HttpServer();
        public DaemonEnv Env { get; }
        public DaemonConfig Config { get; }
        public bool IsTLR { get; }
        public static object dicVente { get; set; }
        public RepGestionSQL.SqlConnectionsPool SqlPool { get; }

        public ReplicationDaemon(JObject settings, string connectionString)
        {
            Settings = settings;
            ConnectionString = connectionString;
            Logs = new ULog(Folder("Logs"), (int?)settings["Shop"]?["NUR"] ?? 0);
            Logs.NF525 = new logger.AuditNF525(connectionString, Logs.NUR);
            Env = settings["Env"]?.ToObject<DaemonEnv>() ?? new DaemonEnv();
            Config = new DaemonConfig { ZonePath = Folder("Zone"), Proxy = settings["Proxy"]?.ToObject<ProxyConfig>() };
            IsTLR = (bool?)settings["Shop"]?["IsTLR"] ?? false;
            SqlPool = new RepGestionSQL.SqlConnectionsPool(connectionString);
            Current = this;
        }

        /// <summary>A folder named in the settings' "Folders", created when absent.</summary>
        public string Folder(string name)
        {
            string path = (string)Settings["Folders"]?[name] ?? Path.Combine(Path.GetTempPath(), "backend", name);
            Directory.CreateDirectory(path);
            return path;
        }

        public ContexteReplicateur CreateContext(ProgressTraitment tt) => new ContexteReplicateur(this, null, tt);

        public Task<ContexteReplicateur> CreateContextAsync(ProgressTraitment tt) => Task.FromResult(CreateContext(tt));

        public string GetNewTmpFilename() => Path.Combine(Folder("Tmp"), Guid.NewGuid().ToString("N") + ".tmp");

        public void BackgroundTaskRun(Func<ProgressTraitment, Task> work) => BackgroundTaskRun<object>((tt, o) => work(tt), null);

        public void BackgroundTaskRun<T>(Func<ProgressTraitment, T, Task> work, T arg)
        {
            var tt = new ProgressTraitment(Logs);
            Task.Run(async () =>
            {
                try { await work(tt, arg); }
                catch (Exception e) { Logs.Error(e); }
            });
        }
    }
}

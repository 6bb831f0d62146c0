/*
 * Starts the service from a settings JSON file. It opens the ConnectionString database and runs
 * schema.sql only when the operations table is missing. It then builds the daemon, builds the
 * router on that daemon and registers every concrete IRestAPI class of this assembly before
 * listening on the Listen address. Main blocks until Ctrl+C or process exit, then stops the
 * router.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Npgsql;
using WebServiceCore.RestApi;

namespace ApiPolaris
{
    /// <summary>The start: settings, database, daemon, HTTP server and REST router.</summary>
    public class Program
    {
        public RepDaemon.RepDaemon Daemon { get; private set; }
        public RestRouter Router { get; private set; }

        public static JObject LoadSettings(string path = null)
        {
            // With no path, settings.json is read from the program's folder. Main passes the first
            // command-line argument when there is one.
            path ??= Path.Combine(AppContext.BaseDirectory, "settings.json");
            return JObject.Parse(File.ReadAllText(path));
        }

        /// <summary>Applies schema.sql when the database is empty, then serves every IRestAPI class of this assembly.</summary>
        public static Program Start(JObject settings)
        {
            string cnx = (string)settings["ConnectionString"];
            using (var db = new NpgsqlConnection(cnx))
            {
                db.Open();
                // to_regclass gives null when no table named operations exists, so that table
                // stands for the whole schema. A database that already has it is left unchanged.
                using var check = new NpgsqlCommand("SELECT to_regclass('operations') IS NULL", db);
                if ((bool)check.ExecuteScalar())
                    using (var schema = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), db))
                        schema.ExecuteNonQuery();
            }
            // The router is built on the daemon, so the daemon must exist first.
            var p = new Program { Daemon = new RepDaemon.RepDaemon(settings, cnx) };
            p.Router = new RestRouter(p.Daemon);
            // Interfaces and abstract classes that implement IRestAPI are skipped, so only
            // instantiable endpoint classes are registered.
            foreach (var t in Assembly.GetExecutingAssembly().GetTypes().Where(t => typeof(IRestAPI).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                p.Router.Register(t);
            p.Router.Listen((string)settings["Listen"]);
            p.Daemon.Logs.Info("Service à l'écoute sur {0}", (string)settings["Listen"]);
            return p;
        }

        public void Stop() => Router.Stop();

        public static void Main(string[] args)
        {
            var program = Start(LoadSettings(args.FirstOrDefault()));
            var stop = new ManualResetEventSlim();
            // Setting e.Cancel keeps Ctrl+C from ending the process at once, so Main can go on to
            // program.Stop().
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            program.Stop();
        }
    }
}

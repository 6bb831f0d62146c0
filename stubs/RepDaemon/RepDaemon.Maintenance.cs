// Stand-in for the missing RepDaemon library (maintenance): only the members this back end calls.
using System;
using System.Data.Common;
using System.Net;
using Npgsql;
using RepCommon;
using RepGestionBase;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>The proxy the service goes out through (settings "Proxy": {"Url": ...}).</summary>
    public class ProxyConfig
    {
        public string Url { get; set; }
        public IWebProxy CreateProxyFromURL() => new WebProxy(Url);
    }

    public partial class DaemonConfig
    {
        public ProxyConfig Proxy { get; set; }
    }
}

namespace RepDaemon
{
    /// <summary>The service-wide settings: profile 0's rows of "parametres".</summary>
    public class GlobalParams
    {
        private readonly string connectionString;
        public GlobalParams(string connectionString) { this.connectionString = connectionString; }

        public string GetString(string key)
        {
            using var cnx = new NpgsqlConnection(connectionString);
            cnx.Open();
            using var cmd = new NpgsqlCommand("SELECT valeur FROM parametres WHERE no_profil = 0 AND cle = @cle", cnx);
            cmd.Parameters.AddWithValue("cle", key);
            return cmd.ExecuteScalar() as string ?? "";
        }

        public bool GetBool(string key) => GetString(key) is var s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
    }

    public class DaemonEnvironment
    {
        public int NUR { get; set; }
    }

    public partial class RepDaemon
    {
        public GlobalParams CurrentGlobalParams => new GlobalParams(ConnectionString);

        public DaemonEnvironment Environment => new DaemonEnvironment { NUR = (int?)Settings["Shop"]?["NUR"] ?? 0 };

        /// <summary>Plans the repair of the missing photos (a row of "photorepair"), then looks in the background for the photos
        /// whose file is missing from the folder "Photos". No replication source exists here and the backup service is not
        /// called: the missing photos are counted on the row.</summary>
        public void PlanPhotoRepair(ContexteReplicateur ctx, PhotoSize? size, string backupServiceUrl, bool force)
        {
            long no = ctx.SqlGet<long>("INSERT INTO photorepair (size, backupserviceurl, force) VALUES ({0}, {1}, {2}) RETURNING no_photorepair", size?.ToString(), backupServiceUrl, force);
            ctx.Logs.Info("Réparation des photos n°{0} planifiée (taille {1}, sauvegarde {2})", no, size?.ToString() ?? "auto", backupServiceUrl ?? "aucune");
            BackgroundTaskRun(async tt =>
            {
                using var taskCtx = await CreateContextAsync(tt);
                string folder = Folder("Photos");
                int missing = 0;
                using (var cmd = taskCtx.Command("SELECT no_photo, COALESCE(format, 'jpg') FROM photo WHERE quarantaine = 0 AND size > 0"))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!System.IO.File.Exists(System.IO.Path.Combine(folder, r.GetInt64(0) + "." + r.GetString(1)))) missing++;
                taskCtx.SqlGet<object>("UPDATE photorepair SET missing = {0}, done = now() WHERE no_photorepair = {1}", missing, no);
            });
        }

        /// <summary>Opens maintenance access for a token the licence server gave: recorded in "maintenanceaccess".</summary>
        public void AccesMaintenance(ProgressTraitment tt, DbConnection cnx, string user, IOLicence.TokenKind kind, string token)
        {
            using var cmd = new NpgsqlCommand("INSERT INTO maintenanceaccess (utilisateur, kind, token) VALUES (@u, @k, @t)", (NpgsqlConnection)cnx);
            cmd.Parameters.AddWithValue("u", user);
            cmd.Parameters.AddWithValue("k", kind.ToString());
            cmd.Parameters.AddWithValue("t", token);
            cmd.ExecuteNonQuery();
            tt.Logs.Audit("Accès maintenance ouvert pour {0}", user);
        }
    }
}

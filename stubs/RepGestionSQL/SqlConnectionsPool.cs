// Stand-in for the missing RepGestionSQL library: only the members this back end calls.
using System;
using Npgsql;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>The daemon's connections (Npgsql's pool underneath).</summary>
    public partial class SqlConnectionsPool
    {
        public class SqlConnectionInfo
        {
            public string Database { get; set; }
            public string State { get; set; }
        }

        private readonly string connectionString;
        public SqlConnectionsPool(string connectionString) { this.connectionString = connectionString; }

        public Uri DbURL => new Uri("postgresql://" + new NpgsqlConnectionStringBuilder(connectionString).Host + "/");

        public Version VersionSGBDM
        {
            get
            {
                using var cnx = new NpgsqlConnection(connectionString);
                cnx.Open();
                return cnx.PostgreSqlVersion;
            }
        }

        public void CloseConnections(ProgressTraitment tt) => NpgsqlConnection.ClearAllPools();
    }
}

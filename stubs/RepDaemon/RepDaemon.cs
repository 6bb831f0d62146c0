// Stand-in for the missing RepDaemon library: only the members this back end calls.
using System;
using Newtonsoft.Json.Linq;
using Npgsql;
using RepGestionBase;

namespace RepDaemon
{
    /// <summary>The service daemon.</summary>
    public partial class RepDaemon : ReplicationDaemon
    {
        public IOLicence.IOLicence Licence { get; }

        public RepDaemon(JObject settings, string connectionString) : base(settings, connectionString)
        {
            Licence = settings["Licence"]?.ToObject<IOLicence.IOLicence>() ?? new IOLicence.IOLicence();
            MetricsManager.App = new MetricsManager(connectionString);
        }
    }

    public class MetricData
    {
        public string Code { get; set; }
        public double Value { get; set; }
    }

    /// <summary>Keeps each metric collected in the "metrics" table.</summary>
    public class MetricsManager
    {
        public static MetricsManager App { get; internal set; }
        private readonly string connectionString;
        public MetricsManager(string connectionString) { this.connectionString = connectionString; }

        public void Collect(string code, double value, bool push)
        {
            using var cnx = new NpgsqlConnection(connectionString);
            cnx.Open();
            using var cmd = new NpgsqlCommand("INSERT INTO metrics (code, value, pushed) VALUES (@code, @value, @push)", cnx);
            cmd.Parameters.AddWithValue("code", (object)code ?? DBNull.Value);
            cmd.Parameters.AddWithValue("value", value);
            cmd.Parameters.AddWithValue("push", push);
            cmd.ExecuteNonQuery();
        }
    }
}

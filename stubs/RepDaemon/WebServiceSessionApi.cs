// Stand-in for the missing RepDaemon library (application sessions): only the members this back end calls.
using Npgsql;
using RepGestionBase;

namespace RepDaemon.WebService2
{
    public partial class WebServiceSessionApi
    {
        public long NoAppAccess { get; private set; }

        /// <summary>The session of a paired application, from its stored access; null when none matches.</summary>
        internal static WebServiceSessionApi Open(ReplicationDaemon daemon, string guid, string secret)
        {
            using var cnx = new NpgsqlConnection(daemon.ConnectionString);
            cnx.Open();
            using var cmd = new NpgsqlCommand("SELECT no_appaccess FROM appaccess WHERE guid = @guid AND secret = @secret", cnx);
            cmd.Parameters.AddWithValue("guid", guid);
            cmd.Parameters.AddWithValue("secret", secret);
            var no = cmd.ExecuteScalar();
            return no == null ? null : new WebServiceSessionApi { NoAppAccess = (long)no, Access = piu_Systeme.Core.MetierAppAccess.LoadFromNo(daemon, (long)no) };
        }
    }
}

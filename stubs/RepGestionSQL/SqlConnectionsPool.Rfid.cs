// Stand-in for the missing RepGestionSQL library (connection pool): only the members this back end calls.
using System.Data.Common;
using Npgsql;
using TemplateObjet;

namespace RepGestionSQL
{
    public partial class SqlConnectionsPool
    {
        /// <summary>An open connection taken from the pool; hand it back with Delock.</summary>
        public DbConnection GetConnection(ProgressTraitment tt)
        {
            var cnx = new NpgsqlConnection(connectionString);
            cnx.Open();
            return cnx;
        }

        public void Delock(DbConnection cnx) => cnx.Dispose();
    }
}

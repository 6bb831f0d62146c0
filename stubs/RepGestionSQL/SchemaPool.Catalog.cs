// Stand-in for the missing RepGestionSQL library: only the members this back end calls.
using System.Data.Common;
using System.Threading.Tasks;
using RepGestionSQL.SqlOld;
using TemplateObjet;

namespace RepGestionSQL.SqlOld
{
    /// <summary>Planner limits set on a connection for a heavy query, then put back.</summary>
    public interface ISqlConnectionsPoolPrimaire
    {
        Task SetOptimisationAsync(ProgressTraitment tt, DbConnection cnx, int geqo, int fromCollapse, int joinCollapse);
        Task RestaureOptimisationAsync(ProgressTraitment tt, DbConnection cnx);
    }
}

namespace RepGestionSQL.Meta
{
    public partial class SchemaPool : ISqlConnectionsPoolPrimaire
    {
        public async Task SetOptimisationAsync(ProgressTraitment tt, DbConnection cnx, int geqo, int fromCollapse, int joinCollapse)
        {
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = $"SET geqo_threshold = {geqo}; SET from_collapse_limit = {fromCollapse}; SET join_collapse_limit = {joinCollapse}";
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task RestaureOptimisationAsync(ProgressTraitment tt, DbConnection cnx)
        {
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = "RESET geqo_threshold; RESET from_collapse_limit; RESET join_collapse_limit";
            await cmd.ExecuteNonQueryAsync();
        }
    }
}

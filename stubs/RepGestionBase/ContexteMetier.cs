// Stand-in for the missing RepGestionBase library (data context): only the members this back end calls.
// One Npgsql connection per context (Npgsql pools them).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IOLicence;
using Npgsql;
using RepDaemon.WebService2;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase
{
    public partial class ContexteMetier : IDisposable
    {
        public class ContextEventCommitArgs : EventArgs { }

        /// <summary>A transaction whose EvCloture fires after its commit.</summary>
        public class ContextTransaction
        {
            internal NpgsqlTransaction Inner;
            public event EventHandler<ContextEventCommitArgs> EvCloture;
            internal void Closed(ContexteMetier ctx) => EvCloture?.Invoke(ctx, new ContextEventCommitArgs());
        }

        private readonly NpgsqlConnection cnx;
        private ContextTransaction transaction;
        public ReplicationDaemon Daemon { get; }
        public WebServiceSession Session { get; }
        public ProgressTraitment ProgressTraitment { get; }
        public ULog Logs => Daemon.Logs;
        public IOLicence.IOLicence IOLicence { get; }
        public HashSet<CSTRights> Rights { get; }
        public int NUR { get; }
        public string RepNoMagasin { get; }
        public string NoReplicateur { get; }
        public bool IsTLR => Daemon.IsTLR;
        public bool IsolatedMode { get; set; }
        public bool ModeEcoleCaisse { get; set; }
        public int ConnectionGetTimeout { get; set; } = 30000;
        public DbConnection SqlConnection => cnx;

        public ContexteMetier(ReplicationDaemon daemon, WebServiceSession session, ProgressTraitment tt)
        {
            Daemon = daemon;
            Session = session;
            ProgressTraitment = tt ?? new ProgressTraitment(daemon.Logs);
            var shop = daemon.Settings["Shop"];
            NUR = (int?)shop?["NUR"] ?? 0;
            RepNoMagasin = (string)shop?["RepNoMagasin"] ?? "0";
            NoReplicateur = (string)shop?["NoReplicateur"] ?? "0";
            IOLicence = daemon.Settings["Licence"]?.ToObject<IOLicence.IOLicence>() ?? new IOLicence.IOLicence();
            Rights = session?.Rights ?? new HashSet<CSTRights>();
            cnx = new NpgsqlConnection(daemon.ConnectionString);
            cnx.Open();
        }

        public void Dispose()
        {
            transaction?.Inner.Dispose();
            cnx.Dispose();
        }

        public IDisposable Doing(string fmt, params object[] args) => ProgressTraitment.Doing(fmt, args);
        public IDisposable LogDoing(string fmt, params object[] args) => ProgressTraitment.Doing(fmt, args);

        internal NpgsqlCommand Command(string sql, params object[] args)
        {
            var cmd = new NpgsqlCommand(sql, cnx);
            if (args != null && args.Length > 0)
            {
                // {n} placeholders become parameters
                cmd.CommandText = Regex.Replace(sql, @"'?\{(\d+)\}'?", m => "@p" + m.Groups[1].Value);
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        internal static T Convert<T>(object value)
        {
            if (value == null || value is DBNull) return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return value is T t ? t : (T)System.Convert.ChangeType(value, type);
        }

        /// <summary>First column of the first row, null for no row or SQL NULL.</summary>
        public object SQLReader(string sql)
        {
            using var cmd = Command(sql);
            var value = cmd.ExecuteScalar();
            return value is DBNull ? null : value;
        }

        /// <summary>Each row to onRow; a cancel of the context's treatment stops the query with a CancelException.</summary>
        public void SQLReader(string sql, Action<SQLReaderResult> onRow)
        {
            using var cmd = Command(sql);
            var token = ProgressTraitment.CancellationToken;
            using var cancel = token.Register(() => { try { cmd.Cancel(); } catch (Exception) { } });
            try
            {
                using var reader = cmd.ExecuteReader();
                var row = new SQLReaderResult(new DataVega(reader));
                while (reader.Read() && !token.IsCancellationRequested) onRow(row);
            }
            catch (Exception) when (token.IsCancellationRequested) { }
            if (token.IsCancellationRequested) throw new CancelException();
        }

        /// <summary>With the planner limits geqo_threshold, from_collapse_limit and join_collapse_limit.</summary>
        public void SQLReader(string sql, int geqo, int fromCollapse, int joinCollapse, Action<SQLReaderResult> onRow)
        {
            SQLExecute($"SET geqo_threshold = {geqo}; SET from_collapse_limit = {fromCollapse}; SET join_collapse_limit = {joinCollapse}");
            SQLReader(sql, onRow);
        }

        public int SQLExecute(string sql)
        {
            using var cmd = Command(sql);
            return cmd.ExecuteNonQuery();
        }

        public async Task SqlExecuteAsync(string sql)
        {
            using var cmd = Command(sql);
            await cmd.ExecuteNonQueryAsync();
        }

        public T SqlGet<T>(string sql, params object[] args)
        {
            using var cmd = Command(sql, args);
            return Convert<T>(cmd.ExecuteScalar());
        }

        public T SqlQueryScalar<T>(string sql) => SqlGet<T>(sql);

        public List<T> SqlList<T>(string sql) => SqlListAsync<T>(sql).Result;

        public async Task<List<T>> SqlListAsync<T>(string sql, params object[] args)
        {
            var list = new List<T>();
            using var cmd = Command(sql, args);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(Convert<T>(reader.GetValue(0)));
            return list;
        }

        /// <summary>The rows are read first, so that the callback may query the same connection.</summary>
        public async Task SqlForEachAsync(string sql, Action<DataVega> onRow)
        {
            var table = new System.Data.DataTable();
            using (var cmd = Command(sql))
            using (var reader = await cmd.ExecuteReaderAsync())
            {
                for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i) + (table.Columns.Contains(reader.GetName(i)) ? "#" + i : ""), reader.GetFieldType(i));
                while (await reader.ReadAsync()) { var values = new object[reader.FieldCount]; reader.GetValues(values); table.Rows.Add(values); }
            }
            using var rows = table.CreateDataReader();
            var row = new DataVega(rows);
            while (rows.Read()) onRow(row);
        }

        public Task<DbConnection> GetDbConnectionAsync() => Task.FromResult<DbConnection>(cnx);

        public ContextTransaction Transaction()
        {
            transaction = new ContextTransaction { Inner = cnx.BeginTransaction() };
            return transaction;
        }

        public void Commit()
        {
            var t = transaction;
            transaction = null;
            t?.Inner.Commit();
            t?.Closed(this);
        }

        public void RollBack()
        {
            var t = transaction;
            transaction = null;
            t?.Inner.Rollback();
        }

        /// <summary>A second context on its own connection.</summary>
        public ContexteMetier GetNewConnexion() => new ContexteReplicateur(Daemon, Session, ProgressTraitment);
    }

    /// <summary>The context the router hands to endpoints.</summary>
    public class ContexteReplicateur : ContexteMetier
    {
        public ContexteReplicateur(ReplicationDaemon daemon, WebServiceSession session, ProgressTraitment tt) : base(daemon, session, tt) { }
    }
}

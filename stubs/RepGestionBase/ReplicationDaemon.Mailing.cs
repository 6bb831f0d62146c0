// Stand-in for the missing RepGestionBase library: only the members this back end calls.
namespace RepGestionBase
{
    public partial class ReplicationDaemon
    {
        /// <summary>The running daemon, for outside-server stand-ins that keep their state in its database.</summary>
        public static ReplicationDaemon Current { get; private set; }
    }
}

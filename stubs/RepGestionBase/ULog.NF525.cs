// Stand-in for the missing logger library: only the members this back end calls.
namespace RepGestionBase
{
    public partial class ULog
    {
        /// <summary>The NF525 audit log (set by the daemon at start).</summary>
        public logger.AuditNF525 NF525 { get; set; }
    }
}

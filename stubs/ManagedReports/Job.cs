// Stand-in for the missing ManagedReports library: only the members this back end calls.
namespace ManagedReports.Configuration
{
    /// <summary>A report job (named by an alias in App.cs, no member used).</summary>
    public partial class Job { }
}

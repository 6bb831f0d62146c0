// Stand-in for the missing RepDaemon library (application sessions): only the members this back end calls.
namespace RepDaemon.WebService2
{
    public partial class WebServiceSessionApi
    {
        /// <summary>The stored access of the paired application.</summary>
        public piu_Systeme.Core.MetierAppAccess Access { get; internal set; }
    }
}

// Stand-in for the missing RepDaemon library (hosting manager link): only the members this back end calls.
// No hosting manager is called: a service URL is answered only from the settings "Manager": {"ProductCode", "Services": {name: url}}.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RepDaemon
{
    public class ServiceUrlInfo
    {
        public string Url { get; set; }
    }

    public class ManagerClient
    {
        private readonly RepDaemon daemon;
        public ManagerClient(RepDaemon daemon) { this.daemon = daemon; }

        public Task<ServiceUrlInfo> PublicGetServiceUrlAsync(string productCode, string licenceId, string serviceName)
        {
            daemon.Logs.Info("Gestionnaire : URL du service {0} de {1} ({2}) demandée", serviceName, licenceId, productCode);
            string url = (string)daemon.Settings["Manager"]?["Services"]?[serviceName];
            if (url == null) throw new InvalidOperationException("Service inconnu du gestionnaire : " + serviceName);
            return Task.FromResult(new ServiceUrlInfo { Url = url });
        }
    }

    public class ManagerLink
    {
        public string ProductCode { get; set; }
        public ManagerClient Manager { get; set; }
    }

    public partial class RepDaemon
    {
        private ManagerLink managerLink;
        public ManagerLink ManagerLink => managerLink ??= new ManagerLink { ProductCode = (string)Settings["Manager"]?["ProductCode"], Manager = new ManagerClient(this) };
    }
}

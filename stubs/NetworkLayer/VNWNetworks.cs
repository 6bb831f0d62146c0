// Stand-in for the missing NetworkLayer library: only the members this back end calls.
using System;
using System.Linq;
using System.Net;

namespace NetworkLayer.Comm
{
    public static class VNWNetworks
    {
        /// <summary>True when the host names this machine (loopback, its name or one of its addresses).</summary>
        public static bool IsLocalMachine(string host)
        {
            if (string.IsNullOrEmpty(host) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!IPAddress.TryParse(host, out var ip)) return false;
            return IPAddress.IsLoopback(ip) || Dns.GetHostAddresses(Dns.GetHostName()).Contains(ip);
        }
    }
}

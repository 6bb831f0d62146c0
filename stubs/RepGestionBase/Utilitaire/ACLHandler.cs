// Stand-in for the missing RepGestionBase library: only the members this back end calls.
// An ACL file holds lines "principal=Right,Right"; principals: "admin", "user:<right number>",
// "password:<text>", "ip:<address>", "any".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RepDaemon.WebService2;

namespace EmbeddedHttpServer.Utils
{
    public class ACLHandler
    {
        [Flags]
        public enum AccessRight { None = 0, Read = 1, Write = 2, Delete = 4, All = 7 }
    }
}

namespace RepGestionBase.Utilitaire
{
    public class ACLHandler : EmbeddedHttpServer.Utils.ACLHandler
    {
        private readonly List<KeyValuePair<string, AccessRight>> entries = new List<KeyValuePair<string, AccessRight>>();

        public static ACLHandler Create() => new ACLHandler();

        public ACLHandler LoadFrom(string path)
        {
            foreach (var line in File.ReadAllLines(path))
            {
                var i = line.IndexOf('=');
                if (i > 0 && Enum.TryParse<AccessRight>(line.Substring(i + 1), true, out var right))
                    entries.Add(new KeyValuePair<string, AccessRight>(line.Substring(0, i).Trim(), right));
            }
            return this;
        }

        public ACLHandler AllowAllForAdmin() => AllowFor(AccessRight.All, "admin");

        public ACLHandler AllowFor(AccessRight right, string principal)
        {
            entries.Add(new KeyValuePair<string, AccessRight>(principal, right));
            return this;
        }

        /// <summary>The rights granted to a caller: its address, its session (admin = maintenance level 3), the password given.</summary>
        public AccessRight WhatCanIDo(IPAddress address, string unifiedId, string passwd)
        {
            var session = unifiedId == null ? null : WebServiceSession.Opened.Values.FirstOrDefault(s => s.UnifiedID == unifiedId);
            var result = AccessRight.None;
            foreach (var e in entries)
            {
                var p = e.Key;
                bool match = p == "any"
                    || (p == "admin" && (session as WebServiceSessionProfil)?.MaintenanceLevelAccess >= 3)
                    || (p.StartsWith("user:") && session != null && int.TryParse(p.Substring(5), out var r) && session.Rights.Contains((IOLicence.CSTRights)r))
                    || (p.StartsWith("password:") && passwd != null && p.Substring(9) == passwd)
                    || (p.StartsWith("ip:") && address != null && p.Substring(3) == address.ToString());
                if (match) result |= e.Value;
            }
            return result;
        }
    }
}

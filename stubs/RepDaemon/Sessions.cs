// Stand-in for the missing RepDaemon library (sessions): only the members this back end calls.
// Profile sessions come from the tokens of settings.json; no other sign-in is built.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using IOLicence;
using Newtonsoft.Json.Linq;
using RepGestionBase;

namespace RepDaemon.WebService2
{
    public class OperatorId
    {
        public string SessionId { get; set; }
    }

    public partial class WebServiceSession
    {
        /// <summary>Open sessions by bearer token.</summary>
        public static readonly ConcurrentDictionary<string, WebServiceSession> Opened = new ConcurrentDictionary<string, WebServiceSession>();

        public class Notification
        {
            public string UID { get; set; } = Guid.NewGuid().ToString("N");
            public string Message { get; set; }
            public DateTime Date { get; set; } = DateTime.Now;
        }

        public string ID { get; set; } = Guid.NewGuid().ToString("N");
        public string NoProfil { get; set; } = "0";
        public long NoOperateur { get; set; }
        public string UnifiedID => ID;
        public OperatorId operatorID { get; } = new OperatorId();
        public HashSet<CSTRights> Rights { get; } = new HashSet<CSTRights>();
        private readonly ConcurrentDictionary<string, object> data = new ConcurrentDictionary<string, object>();
        protected readonly List<Notification> pending = new List<Notification>();

        public WebServiceSession() { operatorID.SessionId = ID; }

        /// <summary>The session of an "Authorization: Bearer" header, or null.</summary>
        public static WebServiceSession Resolve(string authorization, ReplicationDaemon daemon)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            string token = authorization.Substring(7).Trim();
            if (Opened.TryGetValue(token, out var known)) return known;
            WebServiceSession session = null;
            var cfg = daemon.Settings["Sessions"]?[token] as JObject;
            if (cfg != null) session = WebServiceSessionProfil.FromSettings(cfg);
            else if (token.Contains(':')) session = WebServiceSessionApi.Open(daemon, token.Substring(0, token.IndexOf(':')), token.Substring(token.IndexOf(':') + 1));
            return session == null ? null : Opened.GetOrAdd(token, session);
        }

        public T GetMandatoryData<T>(string key)
        {
            if (!data.ContainsKey(key)) throw new HttpErrorException(HttpStatusCode.Forbidden, "Donnée de session absente : " + key, false);
            return GetData<T>(key);
        }

        public T GetData<T>(string key) => GetData<T>(key, default(T));

        public T GetData<T>(string key, T defaultValue)
        {
            if (!data.TryGetValue(key, out var value) || value == null) return defaultValue;
            if (value is JToken token)
            {
                value = token.ToObject<T>();
                data[key] = value;
            }
            return (T)value;
        }

        public void SetData(string key, object value) => data[key] = value;

        public void AddNotification(string message)
        {
            lock (pending) pending.Add(new Notification { Message = message });
        }

        public Notification[] ConsumePendingNotifications()
        {
            lock (pending)
            {
                var result = pending.ToArray();
                pending.Clear();
                return result;
            }
        }
    }

    /// <summary>A session opened with a profile's token.</summary>
    public class WebServiceSessionProfil : WebServiceSession
    {
        public string SessionName { get; set; }
        public int MaintenanceLevelAccess { get; set; }

        internal static WebServiceSessionProfil FromSettings(JObject cfg)
        {
            var session = new WebServiceSessionProfil
            {
                SessionName = (string)cfg["Name"] ?? "",
                NoProfil = (string)cfg["NoProfil"] ?? "0",
                NoOperateur = (long?)cfg["NoOperateur"] ?? 0,
                MaintenanceLevelAccess = (int?)cfg["MaintenanceLevel"] ?? 0,
            };
            foreach (var right in cfg["Rights"] ?? new JArray())
                session.Rights.Add(Enum.Parse<CSTRights>((string)right, true));
            if (cfg["Data"] is JObject d)
                foreach (var p in d.Properties()) session.SetData(p.Name, p.Value);
            return session;
        }
    }

    /// <summary>A session opened by a paired application.</summary>
    public partial class WebServiceSessionApi : WebServiceSession
    {
        public List<Notification> GetPendingNotifications()
        {
            lock (pending) return pending.ToList();
        }

        public void DismissNotifications(string[] uids)
        {
            lock (pending) pending.RemoveAll(n => uids.Contains(n.UID));
        }
    }
}

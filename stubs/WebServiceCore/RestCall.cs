// Stand-in for the missing WebServiceCore library: only the members this back end calls.
using System;
using System.Collections.Generic;
using System.Threading;
using RepDaemon.WebService2;
using RepGestionBase;

namespace WebServiceCore.RestApi
{
    /// <summary>The call being served (its session, and the contexts opened for it, closed when it ends).</summary>
    public class RestCall : IDisposable
    {
        private static readonly AsyncLocal<RestCall> current = new AsyncLocal<RestCall>();
        public static RestCall Current { get => current.Value; internal set => current.Value = value; }

        private readonly List<IDisposable> owned = new List<IDisposable>();
        public ReplicationDaemon Daemon { get; }
        public WebServiceSession Session { get; }

        public RestCall(ReplicationDaemon daemon, WebServiceSession session) { Daemon = daemon; Session = session; }

        /// <summary>A context on the given session, closed with the call.</summary>
        public ContexteReplicateur NewContext(WebServiceSession session)
        {
            var ctx = new ContexteReplicateur(Daemon, session, null);
            lock (owned) owned.Add(ctx);
            return ctx;
        }

        public void Dispose()
        {
            lock (owned) { foreach (var o in owned) o.Dispose(); owned.Clear(); }
        }
    }

    /// <summary>Documents an answer of an endpoint (status, type, text).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RestApiResultAttribute : Attribute
    {
        public RestApiResultAttribute(int status, Type type, string description) { }
    }
}

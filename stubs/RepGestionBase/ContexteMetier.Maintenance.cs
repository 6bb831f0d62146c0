// Stand-in for the missing RepGestionBase library (data context): only the members this back end calls.
using System;

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        private class LogScope : IDisposable
        {
            private readonly ContexteMetier ctx;
            private readonly string name;
            public LogScope(ContexteMetier ctx, string name) { this.ctx = ctx; this.name = name; }
            public void Dispose() => ctx.Logs.Info("[{0}] fin", name);
        }

        /// <summary>Marks the lines logged until disposal as belonging to the named log.</summary>
        public IDisposable UseLog(string name, bool append)
        {
            Logs.Info("[{0}] début", name);
            return new LogScope(this, name);
        }
    }
}

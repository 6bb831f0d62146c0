// Stand-in for the missing RepGestionBase library (cache of stores): only the members this back end calls.
// Minimal form written by rfid (owner: lists, whose fuller form replaces it at merge).
using System;

namespace RepGestionBase
{
    public partial class UserParams
    {
        private SystemCache systemCache;
        public SystemCache SystemCache => systemCache ??= new SystemCache(ctx);
    }

    public class SystemCache
    {
        public Magasins Magasins { get; }
        public SystemCache(ContexteMetier ctx) { Magasins = new Magasins(ctx); }
    }

    public class Magasin
    {
        public long NoMagasin { get; set; }
        public int CodeMagasin { get; set; }
    }

    public class Magasins
    {
        private readonly ContexteMetier ctx;
        public Magasins(ContexteMetier ctx) { this.ctx = ctx; }

        /// <summary>The store of that code; unknown: an error when asked, else null.</summary>
        public Magasin GetByCode(int code, bool exception)
        {
            long? no = ctx.SqlGet<long?>("SELECT no_magasin FROM magasin WHERE code_magasin = {0} ORDER BY quarantaine LIMIT 1", code);
            if (no == null) return exception ? throw new Exception("Magasin inconnu : " + code) : null;
            return new Magasin { NoMagasin = no.Value, CodeMagasin = code };
        }
    }
}

// Stand-in for the missing RepGestionBase library (system cache): only the members this back end calls.
// Stores are read from table magasin at each call (no cache is kept).
using RepGestionBase;

namespace TemplateObjet.SystemCaches
{
    public class Magasin
    {
        public long NoMagasin { get; set; }
        public int Code { get; set; }
        public string Nom { get; set; }
    }

    public class Magasins
    {
        private readonly ContexteMetier ctx;
        public Magasins(ContexteMetier ctx) { this.ctx = ctx; }

        private Magasin Get(string where, object value)
        {
            Magasin m = null;
            using (var cmd = ctx.Command("SELECT no_magasin, code_magasin, nom FROM magasin WHERE " + where + " = {0}", value))
            using (var r = cmd.ExecuteReader())
                if (r.Read()) m = new Magasin { NoMagasin = r.GetInt64(0), Code = r.IsDBNull(1) ? 0 : r.GetInt32(1), Nom = r.IsDBNull(2) ? null : r.GetString(2) };
            return m;
        }

        public Magasin GetByCode(int code) => Get("code_magasin", code);
        public Magasin GetByNo(long no) => Get("no_magasin", no);
    }

    public class SystemCache
    {
        public Magasins Magasins { get; }
        public SystemCache(ContexteMetier ctx) { Magasins = new Magasins(ctx); }
    }
}

namespace RepGestionBase
{
    public partial class UserParams
    {
        private TemplateObjet.SystemCaches.SystemCache systemCache;
        public TemplateObjet.SystemCaches.SystemCache SystemCache => systemCache ??= new TemplateObjet.SystemCaches.SystemCache(ctx);
    }
}

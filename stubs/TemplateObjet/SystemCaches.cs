// Stand-in for the missing TemplateObjet library (shops and profiles caches): only the members this back end calls.
// Read from the tables "magasin" and "profil".
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;

namespace TemplateObjet.SystemCaches
{
    public partial class Magasin
    {
        public long No { get; set; }
        public long NoMagasin { get => No; set => No = value; }
        public int Code { get; set; }
        public string Nom { get; set; }
        public string Ville { get; set; }
        public string EMail { get; set; }
        public int OrdreMagasin { get; set; }
        public string NomSociete { get; set; }
    }

    public class Profil
    {
        public long No { get; set; }
        public string Nom { get; set; }

        /// <summary>The shops this profile receives goods for: every shop not in quarantine.</summary>
        public IEnumerable<Magasin> GetMagasinsRecepteur(Magasins magasins) => magasins.All;
    }

    public partial class Magasins
    {
        private readonly ContexteMetier ctx;
        private List<Magasin> all;
        internal Magasins(ContexteMetier ctx) { this.ctx = ctx; }

        public List<Magasin> All
        {
            get
            {
                if (all != null) return all;
                var list = new List<Magasin>();
                ctx.SQLReader("SELECT m.no_magasin, m.code_magasin, m.nom, m.ville, m.email, m.ordermagasin, s.nom AS nomsociete FROM magasin m LEFT JOIN societe s USING (no_societe) WHERE m.quarantaine = 0 ORDER BY m.ordermagasin, m.code_magasin", r =>
                    list.Add(new Magasin
                    {
                        No = r.DataReader.GetInt64("no_magasin"),
                        Code = r.IsDBNull("code_magasin") ? 0 : r.GetInt32("code_magasin"),
                        Nom = r.GetStr("nom") ?? "",
                        Ville = r.GetStr("ville") ?? "",
                        EMail = r.GetStr("email") ?? "",
                        OrdreMagasin = r.IsDBNull("ordermagasin") ? 0 : r.GetInt32("ordermagasin"),
                        NomSociete = r.GetStr("nomsociete") ?? "",
                    }));
                return all = list;
            }
        }

        public Magasin GetByNo(long no) => All.FirstOrDefault(m => m.No == no);
        public Magasin GetByNo(string no) => long.TryParse(no, out var n) ? GetByNo(n) : null;
        /// <summary>With mustExist, an unknown number throws.</summary>
        public Magasin GetByNo(string no, bool mustExist) => GetByNo(no) ?? (mustExist ? throw new KeyNotFoundException("Magasin inconnu : " + no) : null);
        public Magasin GetByCode(int code) => All.FirstOrDefault(m => m.Code == code);
        /// <summary>With exception, an unknown code throws.</summary>
        public Magasin GetByCode(int code, bool exception) => GetByCode(code) ?? (exception ? throw new KeyNotFoundException("Magasin inconnu : " + code) : null);
    }

    public class Profils
    {
        private readonly ContexteMetier ctx;
        internal Profils(ContexteMetier ctx) { this.ctx = ctx; }

        public Profil GetByNo(string no) => GetByNo(no, false);

        public Profil GetByNo(string no, bool mustExist)
        {
            long n = Convert.ToInt64(no);
            string nom = ctx.SqlGet<string>("SELECT nom FROM profil WHERE no_profil = {0}", n);
            if (nom == null && !ctx.SqlGet<bool>("SELECT EXISTS (SELECT 1 FROM profil WHERE no_profil = {0})", n))
                return mustExist ? throw new KeyNotFoundException("Profil inconnu : " + no) : null;
            return new Profil { No = n, Nom = nom ?? "" };
        }
    }

    public class SystemCache
    {
        public Magasins Magasins { get; }
        public Profils Profils { get; }
        public SystemCache(ContexteMetier ctx) { Magasins = new Magasins(ctx); Profils = new Profils(ctx); }
    }
}

// Stand-in for the missing piu_Systeme library: only the members this back end calls.
// The central exchange ("Méta"): its behaviour comes from the session data "cfg.MetaComportement".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EmbeddedHttpServer.Exceptions;
using RepGestionBase;

namespace piu_Systeme
{
    public class MetaCentral
    {
        /// <summary>How the central works with this server: the store receiving imports without one, and the
        /// stores of each licence (server) it exchanges with.</summary>
        public class MetaComportement
        {
            public long NoMagasin;
            public Dictionary<string, List<long>> Serveurs = new Dictionary<string, List<long>>();
        }

        /// <summary>The state of a server: its stores, its last movement tag and its last sale day.</summary>
        public class EtatServeur
        {
            public string LicenceID;
            public List<long> NoMagasins = new List<long>();
            public string TagMax;
            public DateTime? DerniereVente;
            public DateTime Date;
        }

        public static EtatServeur RechercheEtatServeur(ContexteMetier ctx, MetaComportement meta, string licenceId)
        {
            if (licenceId == null || !meta.Serveurs.TryGetValue(licenceId, out var stores))
                throw new HttpErrorException(HttpStatusCode.NotFound, "Serveur inconnu : " + licenceId, false);
            var ids = stores.ToArray();
            return new EtatServeur
            {
                LicenceID = licenceId,
                NoMagasins = stores,
                TagMax = ctx.SqlGet<string>("SELECT max(tag) FROM mvtmagasin WHERE quarantaine = 0 AND no_magasin = ANY({0})", ids),
                DerniereVente = ctx.SqlGet<DateTime?>("SELECT max(date_vte)::timestamp FROM entvte WHERE quarantaine = 0 AND no_magasin = ANY({0})", ids),
                Date = DateTime.Now,
            };
        }
    }
}

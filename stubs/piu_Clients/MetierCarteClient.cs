// Stand-in for the missing piu_Clients library: only the members this back end calls.
using System;
using System.Collections.Generic;
using RepGestionBase;

namespace piu_Clients
{
    /// <summary>A loyalty card (table carteclient), with its member when it has one.</summary>
    public partial class MetierCarteClient
    {
        public long NoCarte { get; set; }
        public long? NoMembre { get; set; }
        public string Code { get; set; }
        public long? NoMagasin { get; set; }
        public decimal Points { get; set; }
        public DateTime? DateFin { get; set; }

        public long GetCarteClientNoCarte() => NoCarte;
        public long? GetCarteClientNoMembre() => NoMembre;

        /// <summary>Cards by number, member, store and/or code (each null = any).</summary>
        public static List<MetierCarteClient> LoadFromCarteClient(ContexteMetier ctx, long? noCarte, long? noMembre, long? noMagasin = null, string strCode = null)
        {
            var list = new List<MetierCarteClient>();
            using var cmd = ctx.Command("SELECT no_carte, no_membre, code, no_magasin, points, date_fin FROM carteclient WHERE ({0}::bigint IS NULL OR no_carte = {0}) AND ({1}::bigint IS NULL OR no_membre = {1}) AND ({2}::bigint IS NULL OR no_magasin = {2}) AND ({3}::varchar IS NULL OR code = {3}) ORDER BY no_carte", noCarte, noMembre, noMagasin, strCode);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new MetierCarteClient
                {
                    NoCarte = r.GetInt64(0),
                    NoMembre = r.IsDBNull(1) ? null : r.GetInt64(1),
                    Code = r.IsDBNull(2) ? null : r.GetString(2),
                    NoMagasin = r.IsDBNull(3) ? null : r.GetInt64(3),
                    Points = r.IsDBNull(4) ? 0 : r.GetDecimal(4),
                    DateFin = r.IsDBNull(5) ? null : r.GetDateTime(5),
                });
            return list;
        }
    }
}

// Stand-in for the missing RepGestionBase library (user settings): only the members this back end calls.
// Values come from the "parametres" table: the session profile's row first, then profile 0's (the default).
using System;
using System.Collections.Generic;
using System.Globalization;
using RepDaemon.WebService2;

namespace RepGestionBase
{
    public partial class UserParams
    {
        private readonly ContexteMetier ctx;
        private readonly Dictionary<string, string> changed = new Dictionary<string, string>();
        public string No_Profil { get; }
        public string No_Magasin { get; }
        public string Username { get; }

        public UserParams(ContexteMetier ctx, WebServiceSession session)
        {
            this.ctx = ctx;
            No_Profil = session?.NoProfil ?? "0";
            No_Magasin = ctx.RepNoMagasin;
            Username = (session as WebServiceSessionProfil)?.SessionName ?? "";
        }

        public object GetValue(string key)
        {
            if (changed.TryGetValue(key, out var v)) return v;
            return Typed(key, ctx.SqlGet<string>("SELECT valeur FROM parametres WHERE cle = {0} AND no_profil IN ({1}, 0) ORDER BY no_profil DESC LIMIT 1", key, Convert.ToInt64(No_Profil))
                ?? (Defaults.TryGetValue(key, out var d) ? d : null));
        }

        public string GetString(string key) => GetValue(key)?.ToString() ?? "";
        public int GetInt32(string key) => int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;
        public bool GetBool(string key) => GetString(key) is var s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
        public void SetValue(string key, string value) => changed[key] = value;

        /// <summary>Writes the values set since loading, for the session's profile.</summary>
        public void Sauvegarde(ContexteMetier target)
        {
            foreach (var kv in changed)
            {
                target.SqlGet<int>("DELETE FROM parametres WHERE no_profil = {0} AND cle = {1}", Convert.ToInt64(No_Profil), kv.Key);
                target.SqlGet<int>("INSERT INTO parametres (no_profil, cle, valeur) VALUES ({0}, {1}, {2})", Convert.ToInt64(No_Profil), kv.Key, kv.Value);
            }
        }
    }

    public partial class ContexteMetier
    {
        private UserParams userParams;
        public UserParams UserParams => userParams ??= new UserParams(this, Session);
    }
}

// Stand-in for the missing RepGestionBase library (user settings: list options, filters, profile, caches): only the members this back end calls.
using System;
using System.Collections.Generic;
using IOLicence;
using TemplateObjet.ParamsControl;
using TemplateObjet.SystemCaches;

namespace RepGestionBase
{
    public partial class UserParams
    {
        /// <summary>The product's values of the settings no row of "parametres" gives.</summary>
        public static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["SepOptionsListes"] = ";",
            ["Paramscote"] = "\"",
            ["Paramsspedecimal"] = ",",
            ["ParamsArrondi"] = "{}",
            ["ParamsOrderNiveau"] = "+niveau1|",
        };

        private readonly Dictionary<string, string> guids = new Dictionary<string, string>();
        private SystemCache systemCache;

        /// <summary>The list options of the profile (table "userguid"), else the default ones (no_profil NULL), else "".</summary>
        public string getGuid(string guid)
        {
            if (guids.TryGetValue(guid, out var o)) return o;
            return guids[guid] = ctx.SqlGet<string>("SELECT option FROM userguid WHERE guid = {0} AND (no_profil = {1} OR no_profil IS NULL) ORDER BY no_profil NULLS LAST LIMIT 1", guid, Convert.ToInt64(No_Profil)) ?? "";
        }

        public void addGuid(string guid, string option) => guids[guid] = option;

        /// <summary>The user's saved filter (setting "XmlFilter").</summary>
        public string XmlFilter => GetString("XmlFilter");

        /// <summary>The kind of the session's profile (session data "ProfilToken"), null when not given.</summary>
        public TokenKind? ProfilToken => Enum.TryParse<TokenKind>(ctx.Session?.GetData<string>("ProfilToken", null), true, out var k) ? k : (TokenKind?)null;

        private LocalComportement localComportement;
        public LocalComportement LocalComportement => localComportement ??= new LocalComportement(this);

        public SystemCache SystemCache => systemCache ??= new SystemCache(ctx);
    }
}

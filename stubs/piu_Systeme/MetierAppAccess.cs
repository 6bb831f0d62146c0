// Stand-in for the missing piu_Systeme library: only the members this back end calls.
// An application access is a row of the table "appaccess"; pairing goes through a PIN valid 48 hours and used once.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Npgsql;
using RepGestionBase;
using WebPush;

namespace piu_Systeme.Core
{
    public partial class MetierAppAccess
    {
        public class AppBindResponse
        {
            public string CFP { get; set; }
            public string URL { get; set; }
            public string PinCode { get; set; }
        }

        public class AppIdResponse
        {
            public string URL { get; set; }
            public string AccessURL { get; set; }
            public string Guid { get; set; }
            public string SharedKey { get; set; }
            public string Secret { get; set; }
        }

        /// <summary>One application reachable through the access (the JSON list of column "apps").</summary>
        public class AppAccessInfo
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Url { get; set; }
            public string Version { get; set; }
        }

        private const string Columns = "SELECT no_appaccess, guid, titre, api, url, no_rep_replicateur, secret, sharedkey, pin, pindate, pushsubscription, apps FROM appaccess ";

        private long no;
        private string guid, titre, url, secret, sharedKey, pin, pushSubscription;
        private long noRepReplicateur;
        private DateTime? pinDate;
        public bool IsApi { get; private set; }
        public List<AppAccessInfo> AppsInfo { get; private set; } = new List<AppAccessInfo>();

        private static MetierAppAccess Load(ContexteMetier ctx, string where, object arg)
        {
            using var cmd = ctx.Command(Columns + where, arg);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new MetierAppAccess
            {
                no = r.GetInt64(0),
                guid = r.GetString(1),
                titre = r.IsDBNull(2) ? null : r.GetString(2),
                IsApi = !r.IsDBNull(3) && r.GetBoolean(3),
                url = r.IsDBNull(4) ? null : r.GetString(4),
                noRepReplicateur = r.IsDBNull(5) ? 0 : r.GetInt64(5),
                secret = r.IsDBNull(6) ? null : r.GetString(6),
                sharedKey = r.IsDBNull(7) ? null : r.GetString(7),
                pin = r.IsDBNull(8) ? null : r.GetString(8),
                pinDate = r.IsDBNull(9) ? null : r.GetDateTime(9),
                pushSubscription = r.IsDBNull(10) ? null : r.GetString(10),
                AppsInfo = r.IsDBNull(11) ? new List<AppAccessInfo>() : JsonConvert.DeserializeObject<List<AppAccessInfo>>(r.GetString(11)) ?? new List<AppAccessInfo>(),
            };
        }

        public static MetierAppAccess LoadFromGuid(ContexteMetier ctx, string guid) => Load(ctx, "WHERE guid = {0}", guid ?? "");

        /// <summary>The access whose PIN, given less than 48 hours ago, is this one.</summary>
        public static MetierAppAccess LoadFromPinCode(ContexteMetier ctx, int pinCode) => Load(ctx, "WHERE pin = {0} AND pindate > now() - interval '48 hours'", pinCode.ToString());

        public static MetierAppAccess LoadFromNo(ContexteMetier ctx, long no) => Load(ctx, "WHERE no_appaccess = {0}", no);

        public static MetierAppAccess LoadFromNo(ReplicationDaemon daemon, long no)
        {
            using var ctx = daemon.CreateContext(null);
            return LoadFromNo(ctx, no);
        }

        public long GetAppAccessNo() => no;
        public string GetAppAccessTitle() => titre;
        public long GetAppAccessNoRepReplicateur() => noRepReplicateur;
        public byte[] GetAppAccessSharedKey() => sharedKey == null ? null : Convert.FromBase64String(sharedKey);
        public PushSubscription GetAppAccessPushSubscription() => pushSubscription == null ? null : JsonConvert.DeserializeObject<PushSubscription>(pushSubscription);
        public void SetAppAccessPushSubscription(PushSubscription subscription) => pushSubscription = subscription == null ? null : JsonConvert.SerializeObject(subscription);

        /// <summary>The access's own URL, else its first application's, else the server's.</summary>
        public string GetAppUrl(ContexteMetier ctx) => url ?? (AppsInfo.Count > 0 ? AppsInfo[0].Url : null) ?? ctx.Daemon.Env.TLRUrl;

        /// <summary>A new 6-digit PIN, unique among the PINs given, valid 48 hours.</summary>
        public string NewAssociation(ContexteMetier ctx)
        {
            do { pin = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(); }
            while (ctx.SqlGet<long>("SELECT count(*) FROM appaccess WHERE pin = {0}", pin) > 0);
            pinDate = DateTime.Now;
            Sauvegarde(ctx, false);
            return pin;
        }

        /// <summary>Uses up the PIN, gives the access a new secret (and a shared key when it has none): (guid, shared key, secret).</summary>
        public Tuple<string, string, string> ValidateAssociation(ContexteMetier ctx)
        {
            pin = null;
            pinDate = null;
            secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            sharedKey ??= Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            Sauvegarde(ctx, false);
            return Tuple.Create(guid, sharedKey, secret);
        }

        public void Sauvegarde(ContexteMetier ctx, bool replicate)
        {
            using var cmd = ctx.Command("UPDATE appaccess SET secret = {1}, sharedkey = {2}, pin = {3}, pindate = {4}, pushsubscription = {5} WHERE no_appaccess = {0}",
                no, secret, sharedKey, pin, pinDate, pushSubscription);
            cmd.ExecuteNonQuery();
        }
    }
}

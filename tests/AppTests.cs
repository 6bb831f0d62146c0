/*
 * Exercises the application, print-queue and maintenance endpoints through TestAPIWeb, which sends
 * HTTP calls to the running server and runs SQL on its database. The tests seed rows with
 * TestAPIWeb.Sql, call the endpoints, and then check the status, the body and the rows left
 * behind. Some work runs later on the server, such as the welcome push, the pairing mail and the
 * photo count. Those tests poll in Thread.Sleep loops with a fixed number of tries before they
 * assert. Calls made with "clerk-token" show what a session with fewer rights is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ApiPolaris.Core;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;
using RepGestionBase.Replication;

namespace ApiPolaris
{
    [TestClass]
    public class AppTests
    {
        /// <summary>
        /// Route prefixes joined to action names; App and Queue end with a slash, so App +
        /// "Binding" gives the full route.
        /// </summary>
        const string App = "/api/Core/App/";
        const string Queue = "/api/Core/PrintQueue/";
        const string Maint = "/api/Core/Maintenance/";

        /// <summary>
        /// Inserts one appaccess row offering two applications, where only the second carries a
        /// Version. A null secret becomes SQL NULL and any other value is quoted, so callers must
        /// pass secrets without quotes. The doubled braces and quotes are escapes of the
        /// interpolated verbatim string.
        /// </summary>
        static void Access(string guid, string secret, bool api = false) => TestAPIWeb.Sql($@"INSERT INTO appaccess (guid, titre, api, secret, apps) VALUES ('{guid}', 'Tablette {guid}', {api}, {(secret == null ? "NULL" : "'" + secret + "'")},
'[{{""Id"":""caisse"",""Title"":""Caisse"",""Url"":""http://127.0.0.1/app/caisse""}},{{""Id"":""stock"",""Title"":""Stock"",""Url"":""http://127.0.0.1/app/stock"",""Version"":""2.1.0""}}]')");

        [TestMethod]
        public void PairingByPin()
        {
            // No secret yet: the pairing below is what gives this application one.
            Access("app-9101", null);
            // The body is the application guid as a JSON string. The sendto query names the
            // recipient of the pairing message, which the response and the operations queue must
            // both reflect.
            var put = TestAPIWeb.Call("PUT", App + "Binding?sendto=gerant9101@boutique.test", "\"app-9101\"");
            Assert.AreEqual(HttpStatusCode.OK, put.Status, put.Body);
            var bind = JObject.Parse(put.Body);
            // This PIN is what the later GET must present, and it works only once.
            string pin = (string)bind["PinCode"];
            string thumbprint = TestAPIWeb.Server.Daemon.HttpServer.SSLCertificate.Thumbprint;
            // CFP must equal the thumbprint of the server's own TLS certificate, so a device can
            // pin the certificate it paired with.
            Assert.AreEqual(thumbprint, (string)bind["CFP"]);
            // Sending the PIN is queued as a replication operation holding an
            // InstructionMsgBinding with the recipient, rather than sent inline.
            Assert.AreEqual(1L, TestAPIWeb.Sql("SELECT count(*) FROM operations WHERE instructions LIKE '%InstructionMsgBinding%gerant9101@boutique.test%'"));

            // a wrong PIN is refused and counted on the guard
            var guard = TestAPIWeb.Server.Daemon.HttpServer.Guard.Fails;
            // The guard may already hold failures for this address from earlier calls, so the
            // count is read first and only the increment is checked.
            int fails = guard.TryGetValue("127.0.0.1", out var n) ? n : 0;
            // Picks a PIN sure to differ from the real one: if the real PIN is 999999 the wrong
            // one is 999998, otherwise it is 999999.
            Assert.AreEqual(HttpStatusCode.Unauthorized, TestAPIWeb.Call("GET", App + "Binding?pinCode=" + (pin == "999999" ? "999998" : "999999"), null, null).Status);
            Assert.AreEqual(fails + 1, guard["127.0.0.1"]);

            var get = TestAPIWeb.Call("GET", App + "Binding?pinCode=" + pin, null, null);
            Assert.AreEqual(HttpStatusCode.OK, get.Status, get.Body);
            var id = JObject.Parse(get.Body);
            Assert.AreEqual("app-9101", (string)id["Guid"]);
            // The secret handed to the device is the one now stored for it.
            Assert.AreEqual(id["Secret"].ToString(), TestAPIWeb.Sql("SELECT secret FROM appaccess WHERE guid = 'app-9101'"));
            // the PIN is used once
            Assert.AreEqual(HttpStatusCode.Unauthorized, TestAPIWeb.Call("GET", App + "Binding?pinCode=" + pin, null, null).Status);

            // proof of the server certificate with the shared key; nothing for an unknown application
            using var hmac = new HMACSHA256(Convert.FromBase64String((string)id["SharedKey"]));
            // The proof is the Base64 HMAC-SHA256 of the UTF-8 thumbprint, keyed with the
            // SharedKey from pairing. Matching it shows that both sides hold the same key and see
            // the same certificate.
            Assert.AreEqual(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(thumbprint))), TestAPIWeb.Call("GET", App + "SharedKeyProof?guid=app-9101", null, null).Body);
            var unknown = TestAPIWeb.Call("GET", App + "SharedKeyProof?guid=app-inconnue", null, null);
            // The whole (status, body) tuple is compared: an unknown guid gets OK with an empty
            // body, not an error status.
            Assert.AreEqual((HttpStatusCode.OK, ""), unknown);
        }

        [TestMethod]
        public void PairingMailWithQrCodeOnTheServer()
        {
            // the mail goes out from the central server (IsTLR): a daemon of that kind on the same database
            var settings = ApiPolaris.Program.LoadSettings();
            // The daemon is pointed at the test database, so the mail it writes comes from the
            // same data the API uses.
            settings["ConnectionString"] = TestAPIWeb.ConnectionString;
            settings["Shop"]["IsTLR"] = true;
            string folder = Path.Combine(Path.GetTempPath(), "app-tests-mail-" + Guid.NewGuid().ToString("N"));
            // A fresh temporary folder per run, so the file found below can only be this test's
            // mail.
            settings["Folders"]["Mail"] = folder;
            Directory.CreateDirectory(folder);
            // The second daemon is only the environment of the instruction run next; the
            // TestAPIWeb server is not involved.
            var tlr = new RepDaemon.RepDaemon(settings, TestAPIWeb.ConnectionString);
            // Runs the binding instruction directly, with the PIN 482913 that the mail body must
            // show.
            new InstructionMsgBinding().Run(new Operation { Environment = new OperationEnvironment { Daemon = tlr } }, null, "admin", "gerant@boutique.test", "http://127.0.0.1/app/", "482913", "app", "Tablette 9102");

            string file = null;
            // Up to 100 tries of 100 ms, about 10 s, for the mail file to appear.
            for (int i = 0; i < 100 && file == null; i++) { Thread.Sleep(100); file = Directory.GetFiles(folder, "*.json").FirstOrDefault(); }
            Assert.IsNotNull(file, "no mail written");
            var mail = JObject.Parse(File.ReadAllText(file));
            Assert.AreEqual("gerant@boutique.test", (string)mail["To"][0]);
            string body = (string)mail["Body"];
            StringAssert.Contains(body, ">482913</span>");
            // Takes the text after "base64," (7 characters) up to the next double quote, i.e. the
            // data URI of the embedded QR image.
            string png = body.Substring(body.IndexOf("base64,") + 7);
            png = png.Substring(0, png.IndexOf('"'));
            // The first four bytes are the PNG signature, which shows the QR code was rendered as
            // a PNG image inside the mail.
            CollectionAssert.AreEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(png).Take(4).ToArray());
        }

        [TestMethod]
        public void AppSession()
        {
            Access("app-9103", "secret9103");
            // The session token is the guid and the secret joined by a colon, so "app-9103:faux"
            // above fails on the secret alone.
            string token = "app-9103:secret9103";
            Assert.AreEqual(HttpStatusCode.Unauthorized, TestAPIWeb.Call("GET", App + "Applications", null, "app-9103:faux").Status);

            var apps = JArray.Parse(TestAPIWeb.Call("GET", App + "Applications", null, token).Body);
            // The first stored application has no Version, yet "1.0.0" comes back, while the
            // second keeps its stored "2.1.0".
            Assert.AreEqual("1.0.0", (string)apps[0]["Version"]);
            Assert.AreEqual("2.1.0", (string)apps[1]["Version"]);
            Assert.AreEqual("LIC-0001", (string)JObject.Parse(TestAPIWeb.Call("GET", App + "CurrentEndpointInfo", null, token).Body)["LicenceID"]);

            // A Web Push subscription: endpoint plus P256DH and Auth keys.
            const string sub = "{\"Endpoint\":\"https://push.test/9103\",\"P256DH\":\"k\",\"Auth\":\"a\"}";
            Assert.AreEqual(HttpStatusCode.OK, TestAPIWeb.Call("PUT", App + "PushSubscription", sub, token).Status);
            StringAssert.Contains((string)TestAPIWeb.Sql("SELECT pushsubscription FROM appaccess WHERE guid = 'app-9103'"), "https://push.test/9103");
            // the welcome push comes 5 s later, recorded and handed to the session
            JArray notes = null;
            // Up to 40 tries of 250 ms, about 10 s, which leaves room for the 5 s delay.
            for (int i = 0; i < 40 && (notes == null || notes.Count == 0); i++) { Thread.Sleep(250); notes = JArray.Parse(TestAPIWeb.Call("GET", App + "Notifications", null, token).Body); }
            Assert.AreEqual(1, notes.Count);
            // The push is also logged in webpush for that endpoint.
            Assert.AreEqual(1L, TestAPIWeb.Sql("SELECT count(*) FROM webpush WHERE endpoint = 'https://push.test/9103'"));
            // Notifications are handed out once; a second read is empty.
            Assert.AreEqual("[]", TestAPIWeb.Call("GET", App + "Notifications", null, token).Body);
        }

        [TestMethod]
        public void PrintQueueTurns()
        {
            // Tickets are keyed by Cle (the printer). TtlMs is how long a granted turn lasts
            // before renewal.
            const string ticket = "{\"Cle\":\"ip://imprimante-9104:9100\",\"Titre\":\"Etiquettes\",\"TtlMs\":20000}";
            // The first ticket on a free key is granted at once, to the session making the call.
            var first = JObject.Parse(TestAPIWeb.Call("POST", Queue + "Ticket", ticket).Body);
            var second = JObject.Parse(TestAPIWeb.Call("POST", Queue + "Ticket", ticket, "clerk-token").Body);
            Assert.AreEqual("Accorde", (string)first["Etat"]);
            Assert.AreEqual("admin", (string)first["Porteur"]);
            Assert.AreEqual("EnAttente", (string)second["Etat"]);
            // A ticket without Cle has no queue to join.
            Assert.AreEqual(HttpStatusCode.BadRequest, TestAPIWeb.Call("POST", Queue + "Ticket", "{\"Titre\":\"sans clé\"}").Status);
            // Both tickets, granted and waiting, are listed under the key.
            Assert.AreEqual(2, JArray.Parse(TestAPIWeb.Call("GET", Queue + "All?cle=ip://imprimante-9104:9100", null).Body).Count);

            // a ticket belongs to its session
            Assert.AreEqual("false", TestAPIWeb.Call("POST", Queue + "Release?noTicket=" + first["NoTicket"], "", "clerk-token").Body);
            // To another session a ticket it doesn't own reads as Inconnu, not as its real state.
            Assert.AreEqual("Inconnu", (string)JObject.Parse(TestAPIWeb.Call("GET", Queue + "Ticket?noTicket=" + first["NoTicket"], null, "clerk-token").Body)["Etat"]);
            // The owner renews with a new TTL, and the reply shows the value now applied.
            Assert.AreEqual(30000, (int)JObject.Parse(TestAPIWeb.Call("POST", Queue + "Renew?noTicket=" + first["NoTicket"] + "&ttlMs=30000", "").Body)["TtlMs"]);
            Assert.AreEqual("true", TestAPIWeb.Call("POST", Queue + "Release?noTicket=" + first["NoTicket"], "").Body);
            // Releasing the granted ticket passes the turn to the waiting one.
            Assert.AreEqual("Accorde", (string)JObject.Parse(TestAPIWeb.Call("GET", Queue + "Ticket?noTicket=" + second["NoTicket"], null, "clerk-token").Body)["Etat"]);
        }

        [TestMethod]
        public void MaintenanceQueriesAndPool()
        {
            Assert.AreEqual(HttpStatusCode.OK, TestAPIWeb.Call("POST", Maint + "ReinitDb", "").Status);
            // Reinitialising the database is denied to the clerk session.
            Assert.AreEqual(HttpStatusCode.Forbidden, TestAPIWeb.Call("POST", Maint + "ReinitDb", "", "clerk-token").Status);
            // A photo row with no file on disk, for the repair to count. ON CONFLICT keeps reruns
            // from failing.
            TestAPIWeb.Sql("INSERT INTO photo (no_photo, size, format) VALUES (910500, 1234, 'jpg') ON CONFLICT DO NOTHING");
            Assert.AreEqual(HttpStatusCode.OK, TestAPIWeb.Call("POST", Maint + "PhotoRepair?size=MEDIUM&backupServiceUrl=http://127.0.0.1:9/b9105", "").Status);
            // The requested size is recorded against the backup URL.
            Assert.AreEqual("MEDIUM", TestAPIWeb.Sql("SELECT size FROM photorepair WHERE backupserviceurl = 'http://127.0.0.1:9/b9105'"));
            // the planned repair counts the photos whose file is missing (this one has none)
            object missing = null;
            // Missing stays null or non-int until the planned repair has counted; up to 40 tries
            // of 100 ms.
            for (int i = 0; i < 40 && missing is not int; i++) { Thread.Sleep(100); missing = TestAPIWeb.Sql("SELECT missing FROM photorepair WHERE backupserviceurl = 'http://127.0.0.1:9/b9105'"); }
            Assert.IsTrue(missing is int m && m >= 1);

            // a script runs only with a reason, and leaves its audit line
            Assert.AreEqual(HttpStatusCode.BadRequest, TestAPIWeb.Call("POST", Maint + "QueryAsync?Replicate=false", "INSERT INTO profil (no_profil) VALUES (9105);").Status);
            // The first statement is preceded by a comment line and holds a ';' inside a quoted
            // string. The call still succeeds, with the script's two INSERT statements as separate
            // steps.
            var run = TestAPIWeb.Call("POST", Maint + "QueryAsync?Replicate=false&Reason=Profils%209105", "-- profils\nINSERT INTO profil (no_profil, nom) VALUES (9105, 'a;b');\nINSERT INTO profil (no_profil, nom) VALUES (9106, 'c')");
            Assert.AreEqual(HttpStatusCode.OK, run.Status, run.Body);
            // The URL-encoded Reason, decoded to "Profils 9105", is the text of the audit row.
            Assert.AreEqual(1L, TestAPIWeb.Sql("SELECT count(*) FROM nf525_audit WHERE informations = 'Profils 9105'"));

            // With one row per page, page 2 of the two ordered rows (9105, 9106) is the 9106 row
            // alone.
            var select = TestAPIWeb.Call("GET", Maint + "QueryAsync?nbPerPage=1&page=2&sqlQuery=" + Uri.EscapeDataString("SELECT no_profil, nom FROM profil WHERE no_profil IN (9105, 9106) ORDER BY no_profil"), null);
            var result = JObject.Parse(select.Body);
            Assert.AreEqual("nom", (string)result["Columns"][1]["Name"]);
            // Rows come back as arrays of values, in the order of Columns.
            Assert.AreEqual("[[9106,\"c\"]]", result["Rows"].ToString(Newtonsoft.Json.Formatting.None));
            // GET runs reads only; a DELETE is refused.
            Assert.AreEqual(HttpStatusCode.BadRequest, TestAPIWeb.Call("GET", Maint + "QueryAsync?sqlQuery=DELETE%20FROM%20profil", null).Status);
            // one statement only: what follows a ';' would run unchecked
            Assert.AreEqual(HttpStatusCode.BadRequest, TestAPIWeb.Call("GET", Maint + "QueryAsync?sqlQuery=" + Uri.EscapeDataString("SELECT 1; INSERT INTO profil (no_profil, nom) VALUES (9107, 'x'); SELECT 2"), null).Status);
            // Proves the INSERT hidden after the ';' never ran.
            Assert.AreEqual(0L, TestAPIWeb.Sql("SELECT count(*) FROM profil WHERE no_profil = 9107"));
            Assert.AreEqual(HttpStatusCode.Forbidden, TestAPIWeb.Call("GET", Maint + "QueryAsync?sqlQuery=SELECT%201", null, "clerk-token").Status);
        }

        [TestMethod]
        public void LogFiltersLineRangesAndDefaultDay()
        {
            // an open end or a part that is no number doesn't fail the search
            var nf525 = new ApiPolaris.Core.Models.NF525LogFilter { LineRanges = "5-,x-3,7-9" };
            // "5-" gives {5, int.MaxValue}, and "7-9" gives {7, 9}. "x-3" gives {0, 0}: the whole
            // pair is zero, even though 3 is a number.
            CollectionAssert.AreEqual(new[,] { { 5, int.MaxValue }, { 0, 0 }, { 7, 9 } }, nf525.GetLinesRange());

            // with no start, the day searched is the service's local day (a zone whose day differs from UTC's now)
            string tz = Environment.GetEnvironmentVariable("TZ");
            try
            {
                // Picks a zone whose calendar day differs from UTC now. At 13:00 UTC, Etc/GMT-14
                // (UTC+14, the tz sign being inverted) is 03:00 the next day. At 05:00 UTC,
                // Etc/GMT+12 (UTC-12) is 17:00 the day before.
                Environment.SetEnvironmentVariable("TZ", DateTime.UtcNow.Hour >= 12 ? "Etc/GMT-14" : "Etc/GMT+12");
                // Without clearing the cache, .NET would keep the local zone it had already read.
                TimeZoneInfo.ClearCachedData();
                var filter = new ApiPolaris.Core.Models.LogFilter { NURs = new[] { 1 } };
                // No start date given, so the default is set from local time.
                filter.ApplyLimitsAndDefaults(null);
                Assert.AreEqual(DateTime.Now.Date, filter.StartDate);
            }
            finally
            {
                // Restores the previous TZ, even after a failed assert, so later tests see the
                // usual zone.
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [TestMethod]
        public void RemoteMaintenancePinIsRefused()
        {
            // remote maintenance allowed: the licence server (a proxy on this machine in the settings) confirms nothing
            TestAPIWeb.Sql("INSERT INTO parametres (no_profil, cle, valeur) VALUES (0, 'ParamsRemoteMaintenance', 'true') ON CONFLICT DO NOTHING");
            var r = TestAPIWeb.Call("PUT", "/api/Maintenance/Maintenance/GenerateurArticle?pinCode=123456", "", null);
            // The refused PIN still answers OK, with "0" as the body.
            Assert.AreEqual((HttpStatusCode.OK, "0"), r);
            // No maintenance access was granted.
            Assert.AreEqual(0L, TestAPIWeb.Sql("SELECT count(*) FROM maintenanceaccess"));
            // With nothing started, the progress reads "0.0".
            Assert.AreEqual("0.0", TestAPIWeb.Call("GET", "/api/Maintenance/Maintenance/PoucentageTraitemement", null, null).Body);
        }
    }
}

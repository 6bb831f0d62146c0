using System.IO;
using System.Linq;
using System.Net;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ApiPolaris
{
    [TestClass]
    public class SmsMetaTests
    {
        static (HttpStatusCode Status, string Body) Call(string method, string path, string body = null, string token = "admin-token") => TestAPIWeb.Call(method, path, body, token);

        /// <summary>A tiny valid PNG (1x1).</summary>
        static readonly byte[] Png = System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        static void SmsAccount()
        {
            var key = System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes("SMS_API_SALT_PLACEHOLDERdemo"))).ToLower();
            TestAPIWeb.Sql($"INSERT INTO smsaccount (code, apikey, sendername, credits) VALUES ('C0001', '{key}', 'SHOP', 500) ON CONFLICT DO NOTHING;"
                + "INSERT INTO smscampaign (id, accountcode, name, creationdate, senddate, isadvertising, status, creditused) VALUES "
                + "(88501, 'C0001', 'Sent88', '2030-01-01', '2030-01-02 10:00', true, 2, 4), (88502, 'C0001', 'Ready88', '2030-01-03', NULL, false, 3, 0), (88503, 'OTHER', 'Other88', '2030-01-03', NULL, false, 3, 0) ON CONFLICT DO NOTHING;"
                + "INSERT INTO smsmessage (idcampaign, address, status) SELECT 88501, '+3388000001', 'Delivered' WHERE NOT EXISTS (SELECT 1 FROM smsmessage WHERE idcampaign = 88501)");
        }

        [TestMethod]
        public void Sms_Campaigns_ListedReplannedCancelled()
        {
            SmsAccount();
            var list = Call("GET", "/api/Mailing/SMS/Campaigns?Nb=100");
            StringAssert.Contains(list.Body, "Ready88");
            Assert.IsFalse(list.Body.Contains("Other88"));
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Mailing/SMS/Campaign?campaignId=88503").Status);
            StringAssert.Contains(Call("POST", "/api/Mailing/SMS/ChangeCampaignExpeditionDate?campaignId=88502", "\"2030-02-01T09:00:00\"").Body, "2030-02-01T09:00:00");
            Assert.AreEqual(HttpStatusCode.Conflict, Call("POST", "/api/Mailing/SMS/CancelCampaign?campaignId=88501", "").Status);
            Call("POST", "/api/Mailing/SMS/CancelCampaign?campaignId=88502", "");
            Assert.AreEqual(1, (int)TestAPIWeb.Sql("SELECT status FROM smscampaign WHERE id = 88502"));
            StringAssert.Contains(Call("POST", "/api/Mailing/SMS/DeliveryCheck?idCampaign=88501", "[\"+3388000001\"]").Body, "Delivered");
            StringAssert.Contains(Call("GET", "/api/Mailing/SMS/AddressDeliveries?address=%2B3388000001").Body, "Sent88");
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/Mailing/SMS/Campaigns", token: "clerk-token").Status);
        }

        [TestMethod]
        public void Sms_Account_SenderAuditedAndSignedStatement()
        {
            SmsAccount();
            StringAssert.Contains(Call("PUT", "/api/Mailing/SMS/Account", "{\"SenderNameForSMS\":\"SHOP88\"}").Body, "\"SenderNameForSMS\":\"SHOP88\"");
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("PUT", "/api/Mailing/SMS/Account", "{\"SenderNameForSMS\":\"FAR TOO LONG NAME\"}").Status);
            StringAssert.Contains(File.ReadAllText(Path.Combine(TestAPIWeb.Server.Daemon.Folder("Logs"), $"service-{System.DateTime.Now:yyyyMMdd}.log")), "→ SHOP88");
            StringAssert.Contains(Call("GET", "/api/Mailing/SMS/Statistics").Body, "\"CreditsUsedTotal\":4");
            var link = Call("GET", "/api/Mailing/SMS/ReportDownloadLink?from=2030-01-01&to=2030-01-31").Body.Trim('"');
            var pdf = Call("GET", link, token: null);
            Assert.AreEqual(HttpStatusCode.OK, pdf.Status);
            StringAssert.StartsWith(pdf.Body, "%PDF");
            StringAssert.Contains(pdf.Body, "Sent88");
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", link.Substring(0, link.Length - 1) + "x", token: null).Status);
        }

        [TestMethod]
        public void PolarisPlus_StoresAndPeriodFigures()
        {
            TestAPIWeb.Sql(@"INSERT INTO monnaies (no_monnaies, code_int, code_int_a, nom, symbole) VALUES (88001, 978, 'EUR', 'euro', 'E') ON CONFLICT DO NOTHING;
                INSERT INTO magasin (no_magasin, code_magasin, nom, ordre, no_monnaies) VALUES (88081, 881, 'S1', 1, 88001), (88082, 882, 'S2', 2, 88001);
                INSERT INTO reglement (no_reglement, type_reg, libelle) VALUES (88001, 'CB88', 'Carte') ON CONFLICT DO NOTHING;
                INSERT INTO entvte (no_entvte, no_magasin, date_vte, libelle) VALUES (88001, 88081, '2031-03-10', 'S1');
                INSERT INTO ligvte (no_ligvte, no_entvte, ndebit, heure, annulation) VALUES (88001, 88001, 1, '2031-03-10 10:15', false), (88002, 88001, 2, '2031-03-10 11:00', true);
                INSERT INTO detvte (no_ligvte, pvtttc, qt_vte) VALUES (88001, 40, 2), (88002, 999, 1);
                INSERT INTO modreg (no_ligvte, no_reglement, rg) VALUES (88001, 88001, 40);
                INSERT INTO compterpassage (no_magasin, date, heure, passage, sens) VALUES (88081, '2031-03-10', '10:00', 9, 0), (88081, '2031-03-10', '10:00', 5, 2);
                INSERT INTO objectif (no_magasin, date_vte, ca_prev) VALUES (88081, '2031-03-10', 100)");
            var d = Call("GET", "/api/PolarisPlus/PolarisPlus/DescriptionSysteme").Body;
            StringAssert.Contains(d, "\"Code\":-978,\"Nom\":\"Total\"");
            StringAssert.Contains(d, "CB88");
            var r = Call("GET", "/api/PolarisPlus/PolarisPlus/InfosPeriode?Periodes=" + System.Uri.EscapeDataString("[{\"CodePeriode\":\"J\",\"DateDebut\":\"2031-03-10\",\"DateFin\":\"2031-03-10\"}]"));
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            var s1 = Newtonsoft.Json.Linq.JArray.Parse(r.Body).First(i => (int)i["CodeMagasin"] == 881);
            Assert.AreEqual(40m, (decimal)s1["CAnetTTC"]);
            Assert.AreEqual(1, (int)s1["NbTickets"]);
            Assert.AreEqual(9, (int)s1["NbVisites"]);
            Assert.AreEqual(100m, (decimal)s1["Objectif"]);
            Assert.AreEqual(40m, (decimal)s1["DetailPaiements"][0]["Montant"]);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/PolarisPlus/PolarisPlus/DescriptionSysteme", token: "clerk-token").Status);
        }

        [TestMethod]
        public void Photos_ListedSinceDate_AndServedResized()
        {
            File.WriteAllBytes(Path.Combine(TestAPIWeb.Server.Daemon.Folder("Photos"), "88101.png"), Png);
            TestAPIWeb.Sql("INSERT INTO photo (no_photo, size, format, t_lastmaj) VALUES (88101, 70, 'png', '2030-01-02'), (88102, 0, 'jpg', '2030-01-03')");
            var list = Call("GET", "/api/Files/Media/PhotosList?lastMaj=2030-01-01");
            Assert.AreEqual("[88101]", list.Body);
            Assert.AreEqual(HttpStatusCode.OK, Call("GET", "/api/Files/Media/Photo?noPhoto=88101&photoSize=SMALL", token: null).Status);
            Assert.IsTrue(File.Exists(Path.Combine(TestAPIWeb.Server.Daemon.Folder("Photos"), "SMALL", "88101.jpg")));
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Files/Media/Photo?noPhoto=88199").Status);
            Assert.AreEqual(HttpStatusCode.ServiceUnavailable, Call("GET", "/api/Files/Media/Photo?noPhoto=88102").Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/Files/Media/PhotosList", token: "clerk-token").Status);
        }

        [TestMethod]
        public void Archives_DownloadAndDelete_FollowAcl()
        {
            var zone = TestAPIWeb.Server.Daemon.Config.ZonePath;
            Directory.CreateDirectory(Path.Combine(zone, "archives"));
            Directory.CreateDirectory(Path.Combine(zone, "backups"));
            File.WriteAllText(Path.Combine(zone, "archives", "t88.txt"), "Z88");
            File.WriteAllText(Path.Combine(zone, "archives", "p88.txt"), "P88");
            File.WriteAllText(Path.Combine(zone, "archives", "p88.txt.acl"), "password:pw88=Read\n");
            File.WriteAllText(Path.Combine(zone, "backups", "b88.zip"), "B88");
            Assert.AreEqual("Z88", Call("GET", "/api/Files/Archives/Resource?path=archives/t88.txt").Body);
            Assert.AreEqual(HttpStatusCode.Unauthorized, Call("GET", "/api/Files/Archives/Resource?path=archives/t88.txt", token: null).Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/Files/Archives/Resource?path=archives/t88.txt", token: "clerk-token").Status);
            Assert.AreEqual("P88", Call("GET", "/api/Files/Archives/Resource?path=archives/p88.txt&passwd=pw88", token: null).Body);
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Files/Archives/Resource?path=archives/p88.txt.acl").Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("DELETE", "/api/Files/Archives/Resource?filename=archives/t88.txt").Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("DELETE", "/api/Files/Archives/Resource?filename=backups/b88.zip", token: "clerk-token").Status);
            Assert.AreEqual("true", Call("DELETE", "/api/Files/Archives/Resource?filename=backups/b88.zip").Body);
            Assert.IsFalse(File.Exists(Path.Combine(zone, "backups", "b88.zip")));
        }
    }
}

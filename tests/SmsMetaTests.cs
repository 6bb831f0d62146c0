/*
 * Exercises the SMS, PolarisPlus, Meta, photo and archive endpoints end to end. Each test seeds
 * PostgreSQL rows with fixed ids, mostly in the 88xxx range, through TestAPIWeb.Sql, then calls
 * the running server over HTTP through TestAPIWeb.Call. It then checks status codes, JSON bodies,
 * database rows or files on disk. Every test shares one database and one server, so rows written
 * by one test stay visible to the others. The admin, clerk and missing tokens show which callers
 * each endpoint accepts.
 */
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace ApiPolaris
{
    [TestClass]
    public class SmsMetaTests
    {
        /// <summary>
        /// Defaults to the admin token; a null token sends no Authorization header at all, which is
        /// how the anonymous cases below are built.
        /// </summary>
        static (HttpStatusCode Status, string Body) Call(string method, string path, string body = null, string token = "admin-token") => TestAPIWeb.Call(method, path, body, token);

        /// <summary>A tiny valid PNG (1x1).</summary>
        static readonly byte[] Png = System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        /// <summary>
        /// Uses ON CONFLICT DO NOTHING and a NOT EXISTS guard, so both SMS tests can call it in
        /// either order without duplicate-key failures.
        /// </summary>
        static void SmsAccount()
        {
            // The stored API key is the lowercase hex SHA-1 of the UTF-8 bytes of a fixed string.
            var key = System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes("SMS_API_SALT_PLACEHOLDERdemo"))).ToLower();
            // Seeds campaign 88501 (status 2, sent, 4 credits used) and 88502 (status 3, not sent
            // yet) for account C0001, plus 88503 under another account, which should stay
            // invisible to C0001. It also seeds one delivered message for 88501.
            TestAPIWeb.Sql($"INSERT INTO smsaccount (code, apikey, sendername, credits) VALUES ('C0001', '{key}', 'SHOP', 500) ON CONFLICT DO NOTHING;"
                + "INSERT INTO smscampaign (id, accountcode, name, creationdate, senddate, isadvertising, status, creditused) VALUES "
                + "(88501, 'C0001', 'Sent88', '2030-01-01', '2030-01-02 10:00', true, 2, 4), (88502, 'C0001', 'Ready88', '2030-01-03', NULL, false, 3, 0), (88503, 'OTHER', 'Other88', '2030-01-03', NULL, false, 3, 0) ON CONFLICT DO NOTHING;"
                + "INSERT INTO smsmessage (idcampaign, address, status) SELECT 88501, '+3388000001', 'Delivered' WHERE NOT EXISTS (SELECT 1 FROM smsmessage WHERE idcampaign = 88501)");
        }

        /// <summary>
        /// Covers listing, account isolation, rescheduling, cancelling and delivery lookups, and
        /// the refusal of the clerk token.
        /// </summary>
        [TestMethod]
        public void Sms_Campaigns_ListedReplannedCancelled()
        {
            SmsAccount();
            var list = Call("GET", "/api/Mailing/SMS/Campaigns?Nb=100");
            StringAssert.Contains(list.Body, "Ready88");
            Assert.IsFalse(list.Body.Contains("Other88"));
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Mailing/SMS/Campaign?campaignId=88503").Status);
            StringAssert.Contains(Call("POST", "/api/Mailing/SMS/ChangeCampaignExpeditionDate?campaignId=88502", "\"2030-02-01T09:00:00\"").Body, "2030-02-01T09:00:00");
            // A campaign already sent (88501) is expected to refuse cancellation with 409.
            Assert.AreEqual(HttpStatusCode.Conflict, Call("POST", "/api/Mailing/SMS/CancelCampaign?campaignId=88501", "").Status);
            Call("POST", "/api/Mailing/SMS/CancelCampaign?campaignId=88502", "");
            // After cancelling, the not-yet-sent campaign is expected to move from status 3 to
            // status 1.
            Assert.AreEqual(1, (int)TestAPIWeb.Sql("SELECT status FROM smscampaign WHERE id = 88502"));
            StringAssert.Contains(Call("POST", "/api/Mailing/SMS/DeliveryCheck?idCampaign=88501", "[\"+3388000001\"]").Body, "Delivered");
            // The leading plus of the address is URL-encoded as %2B, so it is not read as a space.
            StringAssert.Contains(Call("GET", "/api/Mailing/SMS/AddressDeliveries?address=%2B3388000001").Body, "Sent88");
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/Mailing/SMS/Campaigns", token: "clerk-token").Status);
        }

        /// <summary>
        /// Covers the sender name update with its length check, the audit log line, the credit
        /// statistics and the signed, token-free PDF report link.
        /// </summary>
        [TestMethod]
        public void Sms_Account_SenderAuditedAndSignedStatement()
        {
            SmsAccount();
            StringAssert.Contains(Call("PUT", "/api/Mailing/SMS/Account", "{\"SenderNameForSMS\":\"SHOP88\"}").Body, "\"SenderNameForSMS\":\"SHOP88\"");
            // SHOP88 (6 characters) is accepted and "FAR TOO LONG NAME" (17 characters) gets 400,
            // so the limit lies between those lengths.
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("PUT", "/api/Mailing/SMS/Account", "{\"SenderNameForSMS\":\"FAR TOO LONG NAME\"}").Status);
            // The log file is named after today's local date, and the line logged for the change
            // above is expected to end with the new name.
            StringAssert.Contains(File.ReadAllText(Path.Combine(TestAPIWeb.Server.Daemon.Folder("Logs"), $"service-{System.DateTime.Now:yyyyMMdd}.log")), "→ SHOP88");
            // Only 88501 used credits (4) and 88502 used 0, so C0001's total is 4.
            StringAssert.Contains(Call("GET", "/api/Mailing/SMS/Statistics").Body, "\"CreditsUsedTotal\":4");
            // The link comes back as a JSON string, so its surrounding quotes are trimmed before
            // it is used as a path.
            var link = Call("GET", "/api/Mailing/SMS/ReportDownloadLink?from=2030-01-01&to=2030-01-31").Body.Trim('"');
            var pdf = Call("GET", link, token: null);
            Assert.AreEqual(HttpStatusCode.OK, pdf.Status);
            StringAssert.StartsWith(pdf.Body, "%PDF");
            StringAssert.Contains(pdf.Body, "Sent88");
            // Changing the link's last character must give 403, so the link's tail acts as a check
            // value.
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", link.Substring(0, link.Length - 1) + "x", token: null).Status);
        }

        /// <summary>
        /// Checks the store and currency description and the day figures of one store, built from
        /// sales lines, payments, footfall and target rows.
        /// </summary>
        [TestMethod]
        public void PolarisPlus_StoresAndPeriodFigures()
        {
            // Store 88081 gets one live sale line (40, quantity 2) and one cancelled line (999).
            // It also gets footfall rows of 9 (sens 0) and 5 (sens 2) and a target of 100.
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
            // The total entry for a currency carries the negated numeric currency code, 978
            // becoming -978.
            StringAssert.Contains(d, "\"Code\":-978,\"Nom\":\"Total\"");
            StringAssert.Contains(d, "CB88");
            var r = Call("GET", "/api/PolarisPlus/PolarisPlus/InfosPeriode?Periodes=" + System.Uri.EscapeDataString("[{\"CodePeriode\":\"J\",\"DateDebut\":\"2031-03-10\",\"DateFin\":\"2031-03-10\"}]"));
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            var s1 = Newtonsoft.Json.Linq.JArray.Parse(r.Body).First(i => (int)i["CodeMagasin"] == 881);
            // The expected 40 is the pvtttc of the live line, not 40 × 2, and the cancelled 999
            // line is left out.
            Assert.AreEqual(40m, (decimal)s1["CAnetTTC"]);
            Assert.AreEqual(1, (int)s1["NbTickets"]);
            // Only the sens 0 row (9) is expected to count, not the 5 of sens 2.
            Assert.AreEqual(9, (int)s1["NbVisites"]);
            Assert.AreEqual(100m, (decimal)s1["Objectif"]);
            Assert.AreEqual(40m, (decimal)s1["DetailPaiements"][0]["Montant"]);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/PolarisPlus/PolarisPlus/DescriptionSysteme", token: "clerk-token").Status);

            // Two currencies with the same code share one total, as the description lists one per code
            TestAPIWeb.Sql(@"INSERT INTO monnaies (no_monnaies, code_int, code_int_a, nom, symbole) VALUES (88002, 756, 'CHF', 'franc', 'F'), (88003, 756, 'CHF', 'franc suisse', 'F');
                INSERT INTO magasin (no_magasin, code_magasin, nom, ordre, no_monnaies) VALUES (88083, 883, 'S3', 3, 88002), (88084, 884, 'S4', 4, 88003)");
            // The session token's configuration names stores 88083 and 88084, whose currencies are
            // different rows sharing code 756.
            r = Call("GET", "/api/PolarisPlus/PolarisPlus/InfosPeriode?Periodes=" + System.Uri.EscapeDataString("[{\"CodePeriode\":\"J\",\"DateDebut\":\"2031-03-11\",\"DateFin\":\"2031-03-11\"}]"),
                token: TestAPIWeb.Session("polarisplus-t22-chf", "PolarisPlus.Cfg", "{\"Nom\":\"CHF\",\"NoMagasins\":[88083,88084]}"));
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // One -756 entry rather than two confirms the total is grouped by currency code, not
            // by currency row.
            Assert.AreEqual(1, Newtonsoft.Json.Linq.JArray.Parse(r.Body).Count(i => (int)i["CodeMagasin"] == -756));
        }

        /// <summary>
        /// Idempotent seeding for both Meta tests. Article 88601 points at store 88081, which is
        /// inserted by PolarisPlus_StoresAndPeriodFigures, not here.
        /// </summary>
        static void MetaData()
        {
            // The barcode 8800000000017 reaches critmod 88501 through critcode. Article 88601
            // (stock 3) is in store 88081 and 88602 (stock 9) is in store 88091.
            TestAPIWeb.Sql(@"INSERT INTO magasin (no_magasin, code_magasin, nom) VALUES (88091, 891, 'M1') ON CONFLICT DO NOTHING;
                INSERT INTO classification (no_classification, libelle, t_lastmodif) VALUES (88010, 'C88', '2032-01-01') ON CONFLICT DO NOTHING;
                INSERT INTO modele (no_modele, code_modele, libelle, no_classification) VALUES (88500, 'M88', 'Modele 88', 88010) ON CONFLICT DO NOTHING;
                INSERT INTO critmod (no_critmod, no_modele, coderef, t_lastmodif) VALUES (88501, 88500, '001', '2032-01-02') ON CONFLICT DO NOTHING;
                INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (88001, 'T88', 1) ON CONFLICT DO NOTHING;
                INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, stock) VALUES (88601, 88501, 88081, 88001, 3), (88602, 88501, 88091, 88001, 9) ON CONFLICT DO NOTHING;
                INSERT INTO code (no_code, code) VALUES (88001, '8800000000017') ON CONFLICT DO NOTHING;
                INSERT INTO critcode (no_code, no_critmod, no_libtaille) SELECT 88001, 88501, 88001 WHERE NOT EXISTS (SELECT 1 FROM critcode WHERE no_code = 88001);
                INSERT INTO reglement (no_reglement, type_reg, libelle) VALUES (88002, 'ESP88', 'Especes') ON CONFLICT DO NOTHING;
                INSERT INTO membre (no_membre, nom, t_lastmodif) VALUES (88701, 'Client88', '2032-01-03') ON CONFLICT DO NOTHING");
        }

        /// <summary>
        /// Covers the server state by licence, modification-date filters and barcode lookup limited
        /// to given stores.
        /// </summary>
        [TestMethod]
        public void Meta_ServerStateReferencesAndModels()
        {
            MetaData();
            StringAssert.Contains(Call("GET", "/api/Meta/Structure/EtatServeur?LicenceID=LIC-88").Body, "\"NoMagasins\":[88081,88082]");
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Meta/Structure/EtatServeur?LicenceID=LIC-XX").Status);
            var cls = Call("GET", "/api/Meta/Structure/Classifications?DateModif=2032-01-01").Body;
            // A filter date equal to the classification's own date (2032-01-01) still returns it,
            // so the bound is inclusive.
            Assert.AreEqual("[{\"No\":88010,\"Libelle\":\"C88\",\"DerniereModification\":\"2032-01-01T00:00:00\"}]", cls);
            var models = Newtonsoft.Json.Linq.JArray.Parse(Call("GET", "/api/Meta/Referencier/Modele?Gencod=8800000000017&NoMagasins=88081,88082").Body);
            Assert.AreEqual(88501L, (long)models[0]["NoCritmod"]);
            // Stock 3 comes from 88601 alone; 88602's 9 is left out because store 88091 is not in
            // NoMagasins.
            Assert.AreEqual(3, (int)models[0]["Tailles"][0]["Stock"], "only the server's stores count");
            // The classification (2032-01-01) and critmod (2032-01-02) both predate 2032-01-03, so
            // an empty list is expected.
            Assert.AreEqual("[]", Call("GET", "/api/Meta/Referencier/Modeles?DateModif=2032-01-03&NoMagasins=88081").Body);
            StringAssert.Contains(Call("GET", "/api/Meta/Client/Clients?DateRef=2032-01-02").Body, "Client88");
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/Meta/Client/Clients", token: "clerk-token").Status);
        }

        /// <summary>
        /// Covers imports of customers, sales, stock movements, footfall and stock levels,
        /// including the repeated sends that must not apply twice.
        /// </summary>
        [TestMethod]
        public void Meta_ImportsCustomersSalesMovementsFootfallStock()
        {
            MetaData();
            // The first entry updates member 88701 by its number; the second has no number and is
            // expected to create a new member.
            Call("PUT", "/api/Meta/Client/Clients", "[{\"NoMembre\":88701,\"Nom\":\"Client88\",\"Ville\":\"Lille88\"},{\"Nom\":\"New88\"}]");
            Assert.AreEqual("Lille88", TestAPIWeb.Sql("SELECT ville FROM membre WHERE no_membre = 88701"));
            Assert.AreEqual(88081L, TestAPIWeb.Sql("SELECT no_magasin FROM membre WHERE nom = 'New88'"));
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("PUT", "/api/Meta/Client/Client", "{\"Prenom\":\"x\"}").Status);
            // MT is replaced below by the payment amount; the only line totals 1 × 25.
            var ticket = "{\"Date\":\"2032-02-01T10:00:00\",\"Tag\":\"V88\",\"Lignes\":[{\"NoArticle\":88601,\"Qte\":1,\"PvTTC\":25}],\"Reglements\":[{\"TypeReg\":\"ESP88\",\"Montant\":MT}]}";
            // A payment of 20 against a 25 total is expected to be rejected.
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("PUT", "/api/Meta/Mouvement/Vente", ticket.Replace("MT", "20")).Status);
            Call("PUT", "/api/Meta/Mouvement/Vente", ticket.Replace("MT", "25"));
            Call("PUT", "/api/Meta/Mouvement/Vente", ticket.Replace("MT", "25"));
            // The ticket was sent twice with tag V88, and only one line is expected, so the tag
            // deduplicates.
            Assert.AreEqual(1L, TestAPIWeb.Sql("SELECT count(*) FROM ligvte WHERE tag = 'V88'"));
            var mvt = "{\"Tag\":\"ZZ88\",\"Type\":32,\"NoMagasin\":88081,\"Lignes\":[{\"NoArticle\":88601,\"Qte\":5}]}";
            Assert.AreEqual(HttpStatusCode.OK, Call("PUT", "/api/Meta/Mouvement/Mouvement", mvt, token: null).Status);
            Call("PUT", "/api/Meta/Mouvement/Mouvement", mvt, token: null);
            Assert.AreEqual(7, TestAPIWeb.Sql("SELECT stock FROM article WHERE no_article = 88601"), "3 - 1 sold + 5 received once");
            // Posting tag ZZ87 is expected to return the movement tagged ZZ88.
            StringAssert.Contains(Call("POST", "/api/Meta/Mouvement/Mouvement", "\"ZZ87\"").Body, "\"Tag\":\"ZZ88\"");
            Call("PUT", "/api/Meta/Mouvement/Passage", "[{\"Date\":\"2032-02-01\",\"Heure\":\"10:00:00\",\"Nombre\":4}]");
            Call("PUT", "/api/Meta/Mouvement/Passage", "[{\"Date\":\"2032-02-01\",\"Heure\":\"10:00:00\",\"Nombre\":6}]");
            // Two sends for the same date and hour (4, then 6) are expected to sum to 6, not 10,
            // so the second replaces the first.
            Assert.AreEqual(6L, TestAPIWeb.Sql("SELECT sum(passage) FROM compterpassage WHERE no_magasin = 88081 AND date = '2032-02-01'"));
            // Stock here is set as an absolute value, overriding the 7 reached above.
            Call("PUT", "/api/Meta/Mouvement/Stock", "{\"Stocks\":[{\"NoArticle\":88601,\"Stock\":2}]}");
            Assert.AreEqual(2, TestAPIWeb.Sql("SELECT stock FROM article WHERE no_article = 88601"));
            // Article 88602 lies in store 88091, and a 404 is expected for it.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("PUT", "/api/Meta/Mouvement/Stock", "{\"Stocks\":[{\"NoArticle\":88602,\"Stock\":1}]}").Status);
        }

        /// <summary>
        /// Checks the photo list by date and the resized serving of a photo, which is also saved
        /// under a size subfolder.
        /// </summary>
        [TestMethod]
        public void Photos_ListedSinceDate_AndServedResized()
        {
            File.WriteAllBytes(Path.Combine(TestAPIWeb.Server.Daemon.Folder("Photos"), "88101.png"), Png);
            // Photo 88101 has its file written above. Photo 88102 has size 0 and no file.
            TestAPIWeb.Sql("INSERT INTO photo (no_photo, size, format, t_lastmaj) VALUES (88101, 70, 'png', '2030-01-02'), (88102, 0, 'jpg', '2030-01-03')");
            var list = Call("GET", "/api/Files/Media/PhotosList?lastMaj=2030-01-01");
            // Photo 88102 is newer than 88101 yet is expected to be left out, as its size is 0.
            Assert.AreEqual("[88101]", list.Body);
            Assert.AreEqual(HttpStatusCode.OK, Call("GET", "/api/Files/Media/Photo?noPhoto=88101&photoSize=SMALL", token: null).Status);
            // Serving the SMALL size is expected to leave a JPEG copy in the SMALL subfolder, even
            // though the source is a PNG.
            Assert.IsTrue(File.Exists(Path.Combine(TestAPIWeb.Server.Daemon.Folder("Photos"), "SMALL", "88101.jpg")));
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Files/Media/Photo?noPhoto=88199").Status);
            // A photo row without a usable file is expected to give 503, not 404.
            Assert.AreEqual(HttpStatusCode.ServiceUnavailable, Call("GET", "/api/Files/Media/Photo?noPhoto=88102").Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/Files/Media/PhotosList", token: "clerk-token").Status);
        }

        /// <summary>
        /// Checks that archive reads and deletes follow the token's rights, the password granted in
        /// a .acl file and the split between the archives and backups folders.
        /// </summary>
        [TestMethod]
        public void Archives_DownloadAndDelete_FollowAcl()
        {
            var zone = TestAPIWeb.Server.Daemon.Config.ZonePath;
            Directory.CreateDirectory(Path.Combine(zone, "archives"));
            Directory.CreateDirectory(Path.Combine(zone, "backups"));
            File.WriteAllText(Path.Combine(zone, "archives", "t88.txt"), "Z88");
            File.WriteAllText(Path.Combine(zone, "archives", "p88.txt"), "P88");
            // This ACL file grants Read to whoever supplies the password pw88.
            File.WriteAllText(Path.Combine(zone, "archives", "p88.txt.acl"), "password:pw88=Read\n");
            File.WriteAllText(Path.Combine(zone, "backups", "b88.zip"), "B88");
            Assert.AreEqual("Z88", Call("GET", "/api/Files/Archives/Resource?path=archives/t88.txt").Body);
            Assert.AreEqual(HttpStatusCode.Unauthorized, Call("GET", "/api/Files/Archives/Resource?path=archives/t88.txt", token: null).Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/Files/Archives/Resource?path=archives/t88.txt", token: "clerk-token").Status);
            Assert.AreEqual("P88", Call("GET", "/api/Files/Archives/Resource?path=archives/p88.txt&passwd=pw88", token: null).Body);
            // The ACL file itself is expected to be hidden as 404, even from the admin token.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Files/Archives/Resource?path=archives/p88.txt.acl").Status);
            // The admin token may not delete from archives, though it may delete from backups
            // below.
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("DELETE", "/api/Files/Archives/Resource?filename=archives/t88.txt").Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("DELETE", "/api/Files/Archives/Resource?filename=backups/b88.zip", token: "clerk-token").Status);
            Assert.AreEqual("true", Call("DELETE", "/api/Files/Archives/Resource?filename=backups/b88.zip").Body);
            Assert.IsFalse(File.Exists(Path.Combine(zone, "backups", "b88.zip")));

            // the path stays inside its zone, even when what a cleaning removes leaves a "/../"
            File.WriteAllText(Path.Combine(zone, "z2088.txt"), "Z2088");
            // The target sits at the zone root, beside the archives and backups folders rather
            // than inside them.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Files/Archives/Resource?path=archives/./~/./z2088.txt").Status);
            Assert.AreEqual(HttpStatusCode.NotFound, Call("DELETE", "/api/Files/Archives/Resource?filename=backups/./~/./z2088.txt").Status);
            // The file still existing confirms the DELETE above did not reach it.
            Assert.IsTrue(File.Exists(Path.Combine(zone, "z2088.txt")));
        }
    }
}

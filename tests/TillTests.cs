/*
 * Tests of the till sale and digital receipt APIs, run over HTTP through TestAPIWeb after seeding
 * rows with SQL. Day seeds the shared sales day and its reference data, and NewTicket builds on it
 * to give each test an open ticket holding one 30.00 article. Tests then add lines, payments and a
 * client, save or cancel, and check the saved rows in the database. All tests share the session's
 * open ticket and the seeded day, so any test that sets a flag on the day clears it again in a
 * finally block.
 */
using System.Linq;
using System.Net;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;

namespace ApiPolaris
{
    [TestClass]
    public class TillTests
    {
        /// <summary>
        /// Route prefixes for the sale endpoints (V) and the receipt endpoints (T); each call
        /// appends an action name and an optional query string.
        /// </summary>
        const string V = "/api/VenteApi/Vente/";
        const string T = "/api/Ticket/Ticket/";

        /// <summary>Today's sales day of store 1, payment types, one article with its barcode, a card, vouchers, the cashier and the printer.</summary>
        static long Day()
        {
            // Every insert is guarded by ON CONFLICT DO NOTHING or WHERE NOT EXISTS, so Day can
            // run before each test, and several times within one test, without duplicate-key
            // errors; rows already present are left unchanged.
            TestAPIWeb.Sql(@"INSERT INTO entvte (no_entvte, no_magasin, libelle) SELECT 970001, 1, 'Till tests' WHERE NOT EXISTS (SELECT 1 FROM entvte WHERE no_entvte = 970001);
INSERT INTO reglement VALUES (97901, 'ESP', 'Espèces', 1), (97902, 'CB', 'Carte bancaire', 1), (97903, 'BON', 'Bon d''achat', 1) ON CONFLICT DO NOTHING;
INSERT INTO critmod (no_critmod, libelle) VALUES (97101, 'Pull till') ON CONFLICT DO NOTHING;
INSERT INTO libtaille VALUES (97201, 'L') ON CONFLICT DO NOTHING;
INSERT INTO code (no_code, code) VALUES (97301, '9700000000011') ON CONFLICT DO NOTHING;
INSERT INTO critcode SELECT 97301, 97101, 97201 WHERE NOT EXISTS (SELECT 1 FROM critcode WHERE no_code = 97301);
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, stock, pva) VALUES (97401, 97101, 1, 97201, 10, 30.00) ON CONFLICT DO NOTHING;
INSERT INTO carteclient VALUES (97501, 97601, 'C97501', 1, 0, NULL) ON CONFLICT DO NOTHING;
INSERT INTO parametres VALUES (0, 'paramscaissiervendeur', '7'), (0, 'paramsParamsTicket', '{""OptionPort"":{""Imprimante"":""caisse-t""}}') ON CONFLICT DO NOTHING;");
            // The key of the seeded day, used by callers to set and clear its cloture and
            // mode_ecole flags.
            return 970001;
        }

        static JObject Post(string path, string body)
        {
            // The response body is the assertion message, so a non-OK status shows the server's
            // error text.
            var r = TestAPIWeb.Call("POST", V + path, body);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // JObject.Parse throws on bodies such as "true" or "null", so endpoints that answer
            // that way are called through TestAPIWeb.Call directly.
            return JObject.Parse(r.Body);
        }

        /// <summary>Drops the session's open ticket and opens a new one with one article; gives its magic number.</summary>
        static long NewTicket()
        {
            Day();
            // Its result is ignored, so a session with no open ticket does not fail the helper.
            TestAPIWeb.Call("POST", V + "TicketAnnulation", "{}");
            long m = (long)Post("Ticket", "{}")["MagicTicket"];
            // A scan without Qte adds one unit; the returned Montant must equal the seeded price
            // 30.00.
            Assert.AreEqual(30.00m, (decimal)Post("Detail", $"{{\"MagicTicket\":{m},\"CodeBarre\":\"9700000000011\"}}")["Montant"]);
            return m;
        }

        [TestMethod]
        public void TillSaleStepByStep()
        {
            TestAPIWeb.Sql("INSERT INTO bon (no_bon, code, montant, solde) VALUES (97701, 'B97701', 25, 25) ON CONFLICT DO NOTHING");
            long m = NewTicket();
            // A second line of 3 units is added and then cancelled by its MagicDetail, leaving
            // only the first line; the Details count of 1 below confirms the cancelled line is not
            // saved.
            long d2 = (long)Post("Detail", $"{{\"MagicTicket\":{m},\"CodeBarre\":\"9700000000011\",\"Qte\":3}}")["MagicDetail"];
            Assert.AreEqual("true", TestAPIWeb.Call("POST", V + "DetailAnnulation", $"{{\"MagicTicket\":{m},\"MagicDetail\":{d2}}}").Body);
            // The voucher code pays its balance of 25, and CB with no amount takes the remainder:
            // 30.00 - 25 = 5.
            Assert.AreEqual(25m, (decimal)Post("Reglement", $"{{\"MagicTicket\":{m},\"CodeBarre\":\"B97701\"}}")["Rg"]);
            Assert.AreEqual(5m, (decimal)Post("Reglement", $"{{\"MagicTicket\":{m},\"Type\":\"CB\"}}")["Rg"]);
            Assert.AreEqual(HttpStatusCode.OK, TestAPIWeb.Call("POST", V + "Client", $"{{\"MagicTicket\":{m},\"NoCarte\":97501}}").Status);
            // The failed lookup of an unknown member leaves card 97501 on the ticket, as the
            // no_carte check on the saved row shows.
            Assert.AreEqual(HttpStatusCode.NotFound, TestAPIWeb.Call("POST", V + "Client", $"{{\"MagicTicket\":{m},\"NoMembre\":97999}}").Status);
            // NoLigVte keys the saved row, and NoDebit is used below to build the print document
            // name.
            var saved = Post("Ticket?sauvegarde=true", $"{{\"MagicTicket\":{m}}}");
            long no = (long)saved["NoLigVte"];
            Assert.AreEqual(30.00m, (decimal)TestAPIWeb.Sql($"SELECT montant FROM ligvte WHERE no_ligvte = {no} AND no_carte = 97501 AND nom_logiciel = 'CaisseWeb'"));
            // Saving draws the voucher balance down to 0.
            Assert.AreEqual(0m, (decimal)TestAPIWeb.Sql("SELECT solde FROM bon WHERE no_bon = 97701"));
            var read = JObject.Parse(TestAPIWeb.Call("GET", V + $"Ticket?NoTicket={no}").Body);
            Assert.AreEqual(1, ((JArray)read["Details"]).Count);
            Assert.AreEqual(2, ((JArray)read["Reglements"]).Count);
            // an unknown ticket number reads as null
            Assert.AreEqual("null", TestAPIWeb.Call("GET", V + "Ticket?NoTicket=97999999").Body);
            // The print leaves an impression row named Ticket_ plus today's yyyyMMdd date plus
            // NoDebit; its printer comes from the parameter seeded by Day.
            Assert.AreEqual("true", TestAPIWeb.Call("PUT", V + $"TicketPrint?NoTicket={no}&TypePrint=4", "").Body);
            Assert.AreEqual("caisse-t", TestAPIWeb.Sql($"SELECT imprimante FROM impression WHERE document = 'Ticket_{System.DateTime.Today:yyyyMMdd}_{saved["NoDebit"]}' ORDER BY no_impression DESC LIMIT 1"));
            // At least 1 rather than an exact count, since other tests add tickets to the same
            // day.
            Assert.IsTrue((long)JObject.Parse(TestAPIWeb.Call("GET", V + "Journee").Body)["NbTickets"] >= 1);
        }

        [TestMethod]
        public void UnbalancedTicketIsNotSaved()
        {
            long m = NewTicket();
            // ESP with no amount takes the whole 30.00, and CB then takes the remainder; setting
            // that payment to 12 makes 30 + 12 = 42.00 against a total of 30.00.
            Post("Reglement", $"{{\"MagicTicket\":{m},\"Type\":\"ESP\"}}");
            long r = (long)Post("Reglement", $"{{\"MagicTicket\":{m},\"Type\":\"CB\"}}")["MagicReg"];
            Post("Reglement", $"{{\"MagicTicket\":{m},\"MagicReg\":{r},\"Rg\":12}}");
            var refused = TestAPIWeb.Call("POST", V + "Ticket?sauvegarde=true", $"{{\"MagicTicket\":{m}}}");
            Assert.AreEqual(HttpStatusCode.InternalServerError, refused.Status);
            StringAssert.Contains(refused.Body, "(42.00) ne correspond pas au total du ticket (30.00)");
            // Cancelling the 12.00 payment brings the payments back to 30.00, so the same ticket
            // now saves.
            Assert.AreEqual("true", TestAPIWeb.Call("POST", V + "ReglementAnnulation", $"{{\"MagicTicket\":{m},\"MagicReg\":{r}}}").Body);
            Assert.IsNotNull(Post("Ticket?sauvegarde=true", $"{{\"MagicTicket\":{m}}}")["NoLigVte"]);
        }

        [TestMethod]
        public void ClosedDayRefusesTheSaleAndCancelIsAudited()
        {
            long m = NewTicket();
            Post("Reglement", $"{{\"MagicTicket\":{m},\"Type\":\"ESP\"}}");
            // The day is closed only after the payment is added, so only the save meets the
            // refusal.
            TestAPIWeb.Sql($"UPDATE entvte SET cloture = true WHERE no_entvte = {Day()}");
            try
            {
                var refused = TestAPIWeb.Call("POST", V + "Ticket?sauvegarde=true", $"{{\"MagicTicket\":{m}}}");
                Assert.AreEqual(HttpStatusCode.InternalServerError, refused.Status);
                StringAssert.Contains(refused.Body, "clôturée ou protégée");
                StringAssert.Contains(refused.Body, "\"Error\":1001");
            }
            finally { TestAPIWeb.Sql($"UPDATE entvte SET cloture = false WHERE no_entvte = {Day()}"); }

            // the refused ticket is dropped; a cancelled ticket with lines leaves two chained NF525 lines
            Assert.AreEqual("false", TestAPIWeb.Call("POST", V + "TicketAnnulation", $"{{\"MagicTicket\":{m}}}").Body);
            // A fresh ticket with one line, so the cancel below has lines to audit.
            m = NewTicket();
            Assert.AreEqual("true", TestAPIWeb.Call("POST", V + "TicketAnnulation", $"{{\"MagicTicket\":{m}}}").Body);
            // Takes the newest audit row whose informations begin with this ticket's magic number
            // and checks it has operation 320, that the row with the previous id on the same
            // terminal has operation 90, and that the first row's derniere_signature equals that
            // row's signature.
            Assert.AreEqual(true, TestAPIWeb.Sql($@"SELECT a.operation = 320 AND a.derniere_signature = b.signature AND b.operation = 90 FROM nf525_audit a JOIN nf525_audit b ON b.terminal = a.terminal AND b.id = a.id - 1
WHERE a.informations LIKE 'Ticket {m} %' ORDER BY a.id DESC LIMIT 1"));

            // a ticket begun in the other mode is dropped as the message says: the next entry starts afresh
            TestAPIWeb.Call("POST", V + "TicketAnnulation", "{}");
            // The finally block clears the flag even if the assertion fails; the Post afterwards
            // asserts OK, so opening a ticket works again in normal mode.
            TestAPIWeb.Sql($"UPDATE entvte SET mode_ecole = true WHERE no_entvte = {Day()}");
            try { StringAssert.Contains(TestAPIWeb.Call("POST", V + "Ticket", "{}").Body, "\"Error\":10003"); }
            finally { TestAPIWeb.Sql($"UPDATE entvte SET mode_ecole = false WHERE no_entvte = {Day()}"); }
            Post("Ticket", "{}");
        }

        [TestMethod]
        public void DigitalReceiptByPin()
        {
            Day();
            // A saved sale is seeded directly: 2 units at 30 make 60, and the signature column is
            // tab-separated with sig970101 as one of its fields.
            TestAPIWeb.Sql(@"INSERT INTO ligvte (no_ligvte, no_entvte, ndebit, montant, signature) VALUES (970101, 970001, 9001, 60, E'1\t20260101120000\tsig970101\t') ON CONFLICT DO NOTHING;
INSERT INTO detvte (no_ligvte, no_article, libelle, qt_vte, pvt, pvtttc) SELECT 970101, 97401, 'Pull till L', 2, 30, 60 WHERE NOT EXISTS (SELECT 1 FROM detvte WHERE no_ligvte = 970101)");
            var actif = TestAPIWeb.Call("POST", T + "TicketActif", "{\"noTicket\":970101,\"Signature\":\"sig970101\",\"Montant\":60}");
            int pin = (int)JObject.Parse(actif.Body)["CodePin"];
            // The PIN is a four-digit code from 0 to 9999.
            Assert.IsTrue(pin >= 0 && pin < 10000);
            var info = JObject.Parse(TestAPIWeb.Call("GET", T + $"Ticket?CodePin={pin}", null, null).Body);
            Assert.AreEqual(970101, (long)info["noTicket"]);
            Assert.AreEqual("sig970101", (string)info["Signature"]);
            // a wrong PIN is counted on the server's guard
            var guard = TestAPIWeb.Server.Daemon.HttpServer.Guard.Fails;
            int fails = guard.TryGetValue("127.0.0.1", out var n) ? n : 0;
            // (pin + 1) % 10000 always differs from pin and stays in range; for example, 9999
            // becomes 0. The lookup answers noTicket 0 and raises the count by one.
            Assert.AreEqual(0, (long)JObject.Parse(TestAPIWeb.Call("GET", T + $"Ticket?CodePin={(pin + 1) % 10000}", null, null).Body)["noTicket"]);
            Assert.AreEqual(fails + 1, guard["127.0.0.1"]);
            // guessing stops: after ten wrong PINs in a row, even the right one is refused for a while
            try
            {
                // PINs of 10000 and up never match, so each call adds a failure until the count
                // reaches MaxFails.
                for (int i = guard["127.0.0.1"]; i < EmbeddedHttpServer.Core.HttpGuard.MaxFails; i++)
                    TestAPIWeb.Call("GET", T + $"Ticket?CodePin={10000 + i}", null, null);
                Assert.AreEqual(HttpStatusCode.TooManyRequests, TestAPIWeb.Call("GET", T + $"Ticket?CodePin={pin}", null, null).Status);
            }
            finally { guard.Clear(); }

            var pdf = TestAPIWeb.Call("GET", T + "TicketPDF?noticket=970101&signature=sig970101", null, null);
            // Checks the raw PDF text: each detail line is drawn with Tj as quantity x label, unit
            // price and line total, while the gift receipt leaves out prices.
            StringAssert.StartsWith(pdf.Body, "%PDF-1.4");
            StringAssert.Contains(pdf.Body, "(2 x Pull till L   30.00   60.00) Tj");
            var gift = TestAPIWeb.Call("GET", T + "TicketCadeauxPDF?noticket=970101&signature=sig970101", null, null);
            StringAssert.Contains(gift.Body, "(2 x Pull till L) Tj");
            Assert.IsFalse(gift.Body.Contains("60.00"));
            // A signature that does not match the ticket gives 404.
            Assert.AreEqual(HttpStatusCode.NotFound, TestAPIWeb.Call("GET", T + "TicketPDF?noticket=970101&signature=other", null, null).Status);

            // A malformed address answers false; a valid mixed-case one is saved lower-cased with
            // a .json file.
            Assert.AreEqual("false", TestAPIWeb.Call("POST", T + "TicketEmail?email=not-a-mail", "{\"noTicket\":970101,\"Signature\":\"sig970101\"}", null).Body);
            Assert.AreEqual("true", TestAPIWeb.Call("POST", T + "TicketEmail?email=Till.Client@Example.org", "{\"noTicket\":970101,\"Signature\":\"sig970101\"}", null).Body);
            StringAssert.EndsWith((string)TestAPIWeb.Sql("SELECT fichier FROM impression WHERE email = 'till.client@example.org' ORDER BY no_impression DESC LIMIT 1"), ".json");
        }

        [TestMethod]
        public void PendingTicketsKeepTheirOwnPin()
        {
            // more pending tickets than the 200 last codes (called in process: 800 calls over HTTP are slow)
            var api = new Ticket.Ticket();
            var pending = new System.Collections.Generic.List<Ticket.Ticket.TicketInfo>();
            // Ticket numbers 972000 to 972799, each with its own signature.
            for (int i = 0; i < 800; i++)
                pending.Add(api.PostTicketActif(null, null, new Ticket.Ticket.TicketInfo { noTicket = 972000 + i, Signature = "sig-pin-" + i }));
            // Counted while all 800 are still pending, before any is released.
            int distinct = pending.Select(t => t.CodePin).Distinct().Count();
            foreach (var t in pending) // collected, then released as the till does
            {
                t.Activer = true;
                api.PostTicketActif(null, null, t);
            }
            // The assertion comes after the release loop, so the codes are released even when it
            // fails.
            Assert.AreEqual(800, distinct);
        }
    }
}

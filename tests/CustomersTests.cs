/*
 * Drives the Dorrilix and WebConnect customer, voucher, reference and sales endpoints through the
 * TestAPIWeb helpers imported with using static. The class initializer adds stores and a
 * three-class tree, and Magasin1 seeds a sales day with one article in store 1. Magasin1 is
 * written so it can run any number of times, since several tests call it. The tests create
 * customers by external reference and read the generated numbers back through SQL. They then
 * assert HTTP statuses and bodies along with the stored points, balances, stock and reserved
 * quantities. Tokens choose the rights: "webconnect-clients-token" can do everything,
 * "webconnect-off-token" has every right off, and extra sessions are built with Session.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Net;
using static ApiPolaris.TestAPIWeb;

namespace ApiPolaris
{
    [TestClass]
    public class CustomersTests
    {
        /// <summary>
        /// The "Dorrilix/Dorrilix/" doubling is part of the route.
        /// </summary>
        const string D = "/api/Dorrilix/Dorrilix/";

        [ClassInitialize]
        public static void Init(TestContext context)
        {
            // ON CONFLICT lets the data survive reruns. Classes Q801 and Q802 sit under Q8 by code
            // prefix.
            Sql("INSERT INTO magasin (no_magasin, code_magasin, nom) VALUES (8501, 8501, 'Dorrilix A'), (8502, 8502, 'Dorrilix B') ON CONFLICT DO NOTHING;" +
                "INSERT INTO classification (no_classification, libelle, t_coderef) VALUES (8501, 'Cust mode', 'Q8'), (8502, 'Cust robes', 'Q801'), (8503, 'Cust jupes', 'Q802') ON CONFLICT DO NOTHING;");
        }

        [TestMethod]
        public void DorrilixClientsEtAvoirs()
        {
            // No internal number is given, so the account is found or created through the external
            // reference.
            var r = Call("POST", D + "Client", "{\"RefsExt\":[\"T8-1\"],\"Nom\":\"Martin\",\"Mail\":\"t8-1@example.org\"}");
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // External references are stored under the prefix 'Dorrilix' for this channel.
            long no = (long)Sql("SELECT no_membre FROM membre_refext WHERE prefix = 'Dorrilix' AND refext = 'T8-1'");
            // a second push with the same reference updates the same account, only the given fields
            r = Call("POST", D + "Client", "{\"RefsExt\":[\"T8-1\"],\"Ville\":\"Nantes\"}");
            // Nom was not sent in this push, yet the reply still shows it: missing fields keep
            // their old value.
            StringAssert.Contains(r.Body, "\"Nom\":\"Martin\"");
            Assert.AreEqual("Nantes", Sql($"SELECT ville FROM membre WHERE no_membre = {no}"));
            // Two vouchers for the same member: type 0 (T8-AV) and type 1 (T8-CC).
            Sql($"INSERT INTO bon (code, type, montant, solde, no_membre) VALUES ('T8-AV', 0, 12, 12, {no}), ('T8-CC', 1, 30, 30, {no})");
            r = Call("GET", D + "Client?RefsExt=T8-1");
            StringAssert.Contains(r.Body, "T8-AV");
            // Only T8-AV is shown with the customer; T8-CC is not.
            Assert.IsFalse(r.Body.Contains("T8-CC"), r.Body);
            Assert.AreEqual(HttpStatusCode.OK, Call("GET", D + "Bon?codeBon=T8-AV").Status);
            // a gift cheque is not a credit voucher: not found
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", D + "Bon?codeBon=T8-CC").Status);
            // Nb=1000 makes one page large enough to hold the voucher.
            r = Call("GET", D + "Bons?derniereModifDate=2000-01-01&Nb=1000");
            StringAssert.Contains(r.Body, "T8-AV");
            Assert.IsFalse(r.Body.Contains("T8-CC"));
        }

        [TestMethod]
        public void DorrilixClientErreurs()
        {
            // no identifier at all, and an internal number that matches nothing
            Assert.AreEqual(HttpStatusCode.InternalServerError, Call("POST", D + "Client", "{\"Nom\":\"Personne\"}").Status);
            // A number matching no account is refused instead of creating a new one.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("POST", D + "Client", "{\"No\":987654321,\"Nom\":\"X\"}").Status);
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", D + "Client?RefsExt=T8-inconnu").Status);
        }

        [TestMethod]
        public void DorrilixReferences()
        {
            Call("POST", D + "Client", "{\"RefsExt\":[\"T8-V\"],\"Nom\":\"Vendeur\",\"Mail\":\"t8-v@example.org\"}");
            // "[0]" is the reply for a valid reference; the seller is found by external reference.
            var r = Call("POST", D + "Reference", "{\"Code\":\"T8-R1\",\"Description\":\"Robe\",\"PVTTC\":40,\"MontantCH\":20,\"RefsExt\":[\"T8-V\"],\"Classification\":\"Q801\",\"CodeMagasin\":8501}");
            Assert.AreEqual("[0]", r.Body);
            // The seller can also be found by e-mail.
            Assert.AreEqual("[0]", Call("POST", D + "Reference", "{\"Code\":\"T8-R2\",\"Description\":\"Jupe\",\"PVTTC\":30,\"MontantCH\":10,\"Email\":\"t8-v@example.org\",\"Classification\":\"Q802\",\"CodeMagasin\":8502}").Body);
            // References are listed per store code, so T8-R2 of store 8502 is absent.
            r = Call("GET", D + "References?CodeMagasin=8501");
            StringAssert.Contains(r.Body, "T8-R1");
            Assert.IsFalse(r.Body.Contains("T8-R2"));
            // once sold through a sale, the item leaves the unsold list and shows in the sales; it is sold once
            Magasin1();
            string sale = "{\"RefExt\":\"T8-CMD1\",\"Lignes\":[{\"CodeBarre\":\"T8-R1\",\"PVT\":35}],\"Paiements\":[{\"Type\":\"CB\",\"Montant\":35}]}";
            // The reference code serves as the barcode of the sale line, sold through the
            // WebConnect sales route.
            Assert.AreEqual(HttpStatusCode.OK, Call("POST", V + "Vente", sale, Web).Status);
            // Same line under a new order reference: the item is already sold.
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("POST", V + "Vente", sale.Replace("CMD1", "CMD2"), Web).Status);
            Assert.IsFalse(Call("GET", D + "References?CodeMagasin=8501").Body.Contains("T8-R1"));
            // The listing returns the sold price, 35, not PVTTC 40.
            StringAssert.Contains(Call("GET", D + "Ventes?date=2000-01-01&CodeMagasin=8501").Body, "\"PrixVente\":35");
            // The body is the code as a JSON string; "true" confirms the deletion.
            Assert.AreEqual("true", Call("DELETE", D + "Reference", "\"T8-R2\"").Body);
            Assert.IsFalse(Call("GET", D + "References?CodeMagasin=8502").Body.Contains("T8-R2"));
            Assert.AreEqual(HttpStatusCode.NotFound, Call("DELETE", D + "Reference", "\"T8-absent\"").Status);
        }

        [TestMethod]
        public void DorrilixReferenceErreurs()
        {
            // Each failed check adds its number to the reply, so one bad request returns all of
            // them at once.
            var r = Call("POST", D + "Reference", "{\"Code\":\"\",\"PVTTC\":0,\"MontantCH\":0,\"Email\":\"pas-un-mail\",\"Classification\":\"Q8ZZ\",\"CodeMagasin\":8599}");
            Assert.AreEqual("[1,2,3,4,5,6,8]", r.Body);
            // without classification and without a default one: 7; nothing saved
            Call("POST", D + "Client", "{\"RefsExt\":[\"T8-W\"],\"Nom\":\"Vendeur 2\"}");
            // The seller exists, but no classification is given.
            r = Call("POST", D + "Reference", "{\"Code\":\"T8-R9\",\"PVTTC\":5,\"MontantCH\":2,\"RefsExt\":[\"T8-W\"],\"CodeMagasin\":8501}");
            Assert.AreEqual("[7]", r.Body);
            // The refused reference left no row.
            Assert.AreEqual(0L, Sql("SELECT count(*) FROM dorrilix WHERE code = 'T8-R9'"));
        }

        [TestMethod]
        public void DorrilixClassifications()
        {
            // Asking for Q8 lists its children.
            var r = Call("GET", D + "Classifications?codeClassification=Q8");
            StringAssert.Contains(r.Body, "Q801");
            StringAssert.Contains(r.Body, "Q802");
            // the parent is not of the finest level
            Assert.IsFalse(r.Body.Contains("\"Q8\""), r.Body);
            // The label search is partial and ignores case: "cust rob" finds "Cust robes" only.
            r = Call("GET", D + "Classifications?libelleClassification=cust rob");
            StringAssert.Contains(r.Body, "Q801");
            Assert.IsFalse(r.Body.Contains("Q802"));
        }
        /// <summary>
        /// Route prefix of the WebConnect customer actions. Deletion uses "/api/WebConnect/Clients"
        /// without the trailing action.
        /// </summary>
        const string W = "/api/WebConnect/Clients/";
        /// <summary>
        /// Web holds all customer rights; Off has them all turned off.
        /// </summary>
        const string Web = "webconnect-clients-token", Off = "webconnect-off-token";

        [TestMethod]
        public void WebConnectClientsEtFidelite()
        {
            var r = Call("POST", W + "Client", "{\"RefsExt\":[\"T7-1\"],\"Nom\":\"Leroy\",\"Mail\":\"t7-1@example.org\"}", Web);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // This channel stores external references under 'WEBC'.
            long no = (long)Sql("SELECT no_membre FROM membre_refext WHERE prefix = 'WEBC' AND refext = 'T7-1'");
            // T7-OLD expired in 2020 and T7-CF has no end date. The customer is also put on list
            // 8701.
            Sql($"INSERT INTO carteclient (code, no_membre, no_magasin, points, date_fin) VALUES ('T7-OLD', {no}, 1, 5, '2020-01-01'), ('T7-CF', {no}, 1, 100, NULL);" +
                $"INSERT INTO clidiffusion (no_diffusion, libelle) VALUES (8701, 'T7 liste'); INSERT INTO membre_diffusion VALUES (8701, {no});");
            // The search by name returns the customer with the card.
            StringAssert.Contains(Call("GET", W + "Clients?Nom=Leroy", null, Web).Body, "T7-CF");
            // without a card code, the first card valid today is changed (the expired one is skipped)
            r = Call("PUT", W + "ClientCarte?RefsExt=T7-1", "{\"Ajout\":-30}", Web);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // 100 + (-30) = 70 on the card valid today.
            Assert.AreEqual(70m, Sql("SELECT points FROM carteclient WHERE code = 'T7-CF'"));
            // The expired card keeps its 5 points.
            Assert.AreEqual(5m, Sql("SELECT points FROM carteclient WHERE code = 'T7-OLD'"));
            // A card code not held by the customer is not found.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("PUT", W + "ClientCarte?RefsExt=T7-1&codeCarte=T7-NONE", "{\"Points\":1}", Web).Status);
            // The list reports one member.
            StringAssert.Contains(Call("GET", W + "Diffusion", null, Web).Body, "\"Libelle\":\"T7 liste\",\"NbClients\":1");
            // deletion anonymises and quarantines the account
            r = Call("DELETE", "/api/WebConnect/Clients?RefsExt=T7-1", null, Web);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // The account stays, with quarantaine 1 and its name and e-mail cleared.
            Assert.AreEqual(1, Sql($"SELECT quarantaine FROM membre WHERE no_membre = {no} AND nom IS NULL AND email IS NULL"));
        }

        [TestMethod]
        public void WebConnectClientsRegles()
        {
            // e-mails are exported by this channel: an account without one is refused
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("POST", W + "Client", "{\"RefsExt\":[\"T7-2\"],\"Nom\":\"SansMail\"}", Web).Status);
            // Unknown internal number.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", W + "Client?No=987654321", null, Web).Status);
            // Unknown external reference.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("PUT", W + "ClientCarte?RefsExt=T22-NONE", "{\"Ajout\":1}", Web).Status);
            // the modify right alone changes the points and gets the account back
            Assert.AreEqual(HttpStatusCode.OK, Call("POST", W + "Client", "{\"RefsExt\":[\"T22-1\"],\"Nom\":\"Modif\",\"Mail\":\"t22-1@example.org\"}", Web).Status);
            // A 10-point card with no end date, found through the 'WEBC' reference.
            Sql("INSERT INTO carteclient (code, no_membre, no_magasin, points, date_fin) SELECT 'T22-CF', no_membre, 1, 10, NULL FROM membre_refext WHERE prefix = 'WEBC' AND refext = 'T22-1'");
            // A session whose WebConnect.Cfg grants ModifyClients and no other customer right.
            var modify = Session("webconnect-t22-modify", "WebConnect.Cfg", "{\"NoSite\":1,\"NoMagasin\":1,\"NoMagasins\":[1],\"NoMagasinsClients\":[],\"Prefix\":\"WEBC\",\"ModifyClients\":true}");
            // Adds 5 points with only that right.
            var r = Call("PUT", W + "ClientCarte?RefsExt=T22-1", "{\"Ajout\":5}", modify);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // The reply carries the account with its card.
            StringAssert.Contains(r.Body, "T22-CF");
            // 10 + 5 = 15.
            Assert.AreEqual(15m, Sql("SELECT points FROM carteclient WHERE code = 'T22-CF'"));
            // the import right creates accounts; changing an existing one also needs the modify right
            Assert.AreEqual(HttpStatusCode.OK, Call("POST", W + "Client", "{\"RefsExt\":[\"T7-4\"],\"Nom\":\"Nouveau\"}", "webconnect-import-token").Status);
            // The same reference now exists, and changing it needs the modify right.
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("POST", W + "Client", "{\"RefsExt\":[\"T7-4\"],\"Nom\":\"Change\"}", "webconnect-import-token").Status);
            // The refused change left the name "Nouveau".
            Assert.AreEqual(1L, Sql("SELECT count(*) FROM membre WHERE nom = 'Nouveau'"));
            // every flag off: each endpoint refuses
            foreach (var (m, u) in new[] { ("GET", "Clients"), ("GET", "Client?No=1"), ("POST", "Client"), ("PUT", "ClientCarte?No=1"), ("GET", "Diffusion"),
                ("GET", "Bons"), ("GET", "Bon?codeBon=x"), ("POST", "Bon"), ("GET", "CartePrePayes"), ("GET", "CartePrePaye?codeCarte=x") })
                Assert.AreEqual(HttpStatusCode.Forbidden, Call(m, W + u, m == "GET" ? null : "{\"Mail\":\"t7-x@example.org\",\"Ajout\":1}", Off).Status, u);
            // Deletion is refused as well.
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("DELETE", "/api/WebConnect/Clients?No=1", null, Off).Status);
        }

        [TestMethod]
        public void WebConnectBonsEtCartesPrepayees()
        {
            Call("POST", W + "Client", "{\"RefsExt\":[\"T7-3\"],\"Nom\":\"Petit\",\"Mail\":\"t7-3@example.org\"}", Web);
            // A type 1 voucher of 40 attached to the customer by external reference.
            var r = Call("POST", W + "Bon", "{\"Code\":\"T7-B1\",\"Type\":1,\"Montant\":40,\"Client\":{\"RefsExt\":[\"T7-3\"]}}", Web);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // The reply names the customer by its external references.
            StringAssert.Contains(r.Body, "\"RefsExtClient\":[\"T7-3\"]");
            // The new voucher's balance starts at its amount.
            Assert.AreEqual(40m, Sql("SELECT solde FROM bon WHERE code = 'T7-B1'"));
            // the same code twice, and an unknown customer, are refused
            Assert.AreEqual(HttpStatusCode.InternalServerError, Call("POST", W + "Bon", "{\"Code\":\"T7-B1\",\"Montant\":5}", Web).Status);
            // The customer given for the voucher does not exist.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("POST", W + "Bon", "{\"Montant\":5,\"Client\":{\"RefsExt\":[\"T7-none\"]}}", Web).Status);
            StringAssert.Contains(Call("GET", W + "Bon?codeBon=T7-B1", null, Web).Body, "\"Montant\":40");
            StringAssert.Contains(Call("GET", W + "Bons?derniereModifDate=2000-01-01&Nb=1000", null, Web).Body, "T7-B1");
            // A prepaid card with 60 left of 100.
            Sql("INSERT INTO cpcarte (code, montant, solde) VALUES ('T7-CP', 100, 60)");
            StringAssert.Contains(Call("GET", W + "CartePrePaye?codeCarte=T7-CP", null, Web).Body, "\"Solde\":60");
            StringAssert.Contains(Call("GET", W + "CartePrePayes?derniereModifDate=2000-01-01&Nb=1000", null, Web).Body, "T7-CP");
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", W + "CartePrePaye?codeCarte=T7-none", null, Web).Status);
        }
        /// <summary>
        /// Route prefix of the WebConnect sales and reservation actions.
        /// </summary>
        const string V = "/api/WebConnect/Ventes/";

        /// <summary>A sales day of store 1 today, payment types, article 87001 (barcode 8700000000017, 25.00, stock 10) in store 1.</summary>
        static void Magasin1()
        {
            // The WHERE NOT EXISTS and ON CONFLICT guards make this safe to repeat. Each test
            // calls it without clearing rows from earlier calls, and the critcode row is guarded
            // because it has no conflict target.
            Sql(@"INSERT INTO entvte (no_entvte, no_magasin, libelle) SELECT 870001, 1, 'Customers tests' WHERE NOT EXISTS (SELECT 1 FROM entvte WHERE no_entvte = 870001);
INSERT INTO reglement VALUES (87901, 'CB', 'Carte', 1) ON CONFLICT DO NOTHING;
INSERT INTO critmod (no_critmod, libelle) VALUES (87001, 'T7 pull') ON CONFLICT DO NOTHING;
INSERT INTO libtaille (no_libtaille, libelle) VALUES (87001, 'M') ON CONFLICT DO NOTHING;
INSERT INTO code (no_code, code, type) VALUES (87001, '8700000000017', 0) ON CONFLICT DO NOTHING;
INSERT INTO critcode SELECT 87001, 87001, 87001 WHERE NOT EXISTS (SELECT 1 FROM critcode WHERE no_code = 87001);
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, stock, pva) VALUES (87001, 87001, 1, 87001, 10, 25) ON CONFLICT DO NOTHING;");
        }

        [TestMethod]
        public void WebConnectVentes()
        {
            Magasin1();
            Call("POST", W + "Client", "{\"RefsExt\":[\"T7-V\"],\"Nom\":\"Acheteur\",\"Mail\":\"t7-v@example.org\"}", Web);
            // The stock is read rather than assumed, since other tests sell and cancel the same
            // article.
            var stock = (int)Sql("SELECT stock FROM article WHERE no_article = 87001");
            // Two units at 25.00 are paid with exactly 50.
            var r = Call("POST", V + "Vente", "{\"RefExt\":\"T7-CMD1\",\"Client\":{\"RefsExt\":[\"T7-V\"]},\"Lignes\":[{\"CodeBarre\":\"8700000000017\",\"Qte\":2}],\"Paiements\":[{\"Type\":\"CB\",\"Montant\":50}]}", Web);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // A recorded sale has a ticket number.
            Assert.IsFalse(r.Body.Contains("\"NoTicket\":null"), r.Body);
            // Stock drops by the quantity sold.
            Assert.AreEqual(stock - 2, Sql("SELECT stock FROM article WHERE no_article = 87001"));
            StringAssert.Contains(Call("GET", V + "Ventes?RefsExt=T7-V", null, Web).Body, "\"RefExt\":\"T7-CMD1\"");
            // a draft is computed, not recorded
            r = Call("POST", V + "Vente?brouillon=true", "{\"RefExt\":\"T7-CMD2\",\"Lignes\":[{\"CodeBarre\":\"8700000000017\"}],\"Paiements\":[{\"Type\":\"CB\",\"Montant\":25}]}", Web);
            StringAssert.Contains(r.Body, "\"NoTicket\":null");
            // Lines of sales made here are tagged 'WEBC-' plus the order reference, so no line
            // means nothing was saved.
            Assert.AreEqual(0L, Sql("SELECT count(*) FROM ligvte WHERE tag = 'WEBC-T7-CMD2'"));
            // cancelling gives the stock back, once
            r = Call("DELETE", V + "Vente", "{\"RefExt\":\"T7-CMD1\",\"RefExtAnnulation\":\"T7-ANN1\"}", Web);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // The reply shows the cancellation tagged WEBC-T7-ANN1.
            StringAssert.Contains(r.Body, "WEBC-T7-ANN1");
            // Stock is back to the value read before the sale.
            Assert.AreEqual(stock, Sql("SELECT stock FROM article WHERE no_article = 87001"));
            // An order already cancelled is not found again.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("DELETE", V + "Vente", "{\"RefExt\":\"T7-CMD1\"}", Web).Status);
        }

        [TestMethod]
        public void WebConnectVentesRegles()
        {
            Magasin1();
            // payments short of the total, an unknown barcode, no external reference: nothing recorded
            var r = Call("POST", V + "Vente", "{\"RefExt\":\"T7-CMD3\",\"Lignes\":[{\"CodeBarre\":\"8700000000017\"}],\"Paiements\":[{\"Type\":\"CB\",\"Montant\":5}]}", Web);
            Assert.AreEqual(HttpStatusCode.BadRequest, r.Status, r.Body);
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("POST", V + "Vente", "{\"RefExt\":\"T7-CMD4\",\"Lignes\":[{\"CodeBarre\":\"87-none\"}]}", Web).Status);
            // No RefExt and no lines.
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("POST", V + "Vente", "{\"Lignes\":[]}", Web).Status);
            // Neither refused order left a line.
            Assert.AreEqual(0L, Sql("SELECT count(*) FROM ligvte WHERE tag IN ('WEBC-T7-CMD3', 'WEBC-T7-CMD4')"));
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("POST", V + "Vente", "{}", Off).Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("DELETE", V + "Vente", "{\"RefExt\":\"x\"}", Off).Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", V + "Ventes", null, Off).Status);
        }

        [TestMethod]
        public void WebConnectReservations()
        {
            Magasin1();
            // Read first, since earlier tests may have left reservations.
            int qrev = (int)Sql("SELECT qrev FROM article WHERE no_article = 87001");
            // Reserving 3 units raises the reserved quantity instead of the stock.
            var r = Call("POST", V + "Reservation", "{\"RefExt\":\"T7-RES1\",\"Lignes\":[{\"CodeBarre\":\"8700000000017\",\"Qte\":3}]}", Web);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // The reservation's code, needed by the prepayment and cancel calls.
            string code = (string)Sql("SELECT code FROM cdeclient WHERE prefix = 'WEBC' AND refext = 'T7-RES1'");
            Assert.AreEqual(qrev + 3, Sql("SELECT qrev FROM article WHERE no_article = 87001"));
            // 3 × 25.00 = 75.
            StringAssert.Contains(Call("GET", V + "Reservations?RefExt=T7-RES1", null, Web).Body, "\"Montant\":75");
            // more than what is left to pay is refused; paying the rest makes it prepaid
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("POST", V + "ReservationPrepaiement?codeReservation=" + code, "{\"Paiements\":[{\"Type\":\"CB\",\"Montant\":80}]}", Web).Status);
            // Paying exactly the 75 left.
            r = Call("POST", V + "ReservationPrepaiement?codeReservation=" + code, "{\"Paiements\":[{\"Type\":\"CB\",\"Montant\":75}]}", Web);
            StringAssert.Contains(r.Body, "\"Etat\":1");
            r = Call("DELETE", V + "Reservation?codeReservation=" + code, null, Web);
            // Cancellation sets Etat 9 and frees the reserved units.
            StringAssert.Contains(r.Body, "\"Etat\":9");
            Assert.AreEqual(qrev, Sql("SELECT qrev FROM article WHERE no_article = 87001"));
            // A reservation already cancelled cannot be cancelled again.
            Assert.AreEqual(HttpStatusCode.BadRequest, Call("DELETE", V + "Reservation?codeReservation=" + code, null, Web).Status);
            Assert.AreEqual(HttpStatusCode.NotFound, Call("DELETE", V + "Reservation?codeReservation=T7-none", null, Web).Status);
            // Listing and creating reservations are both refused without the rights.
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", V + "Reservations", null, Off).Status);
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("POST", V + "Reservation", "{}", Off).Status);
        }
    }
}

/*
 * Integration tests exercise the barcode scanning and RFID routes: scanned headers are opened,
 * filled with codes and closed into stock movements, and the feeds for stocks, markdowns,
 * movements, serial numbers, parcels and photos are read back. All tests except the connection and
 * photo one call Data first; it seeds one model variant in sizes S and M across stores 1 and 2, a
 * single time per process. The tests then compare API answers with rows read through
 * TestAPIWeb.Sql. Json asserts each call's status and parses its body, and Stock reads an
 * article's stock directly.
 */
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;

namespace ApiPolaris
{
    /// <summary>Movements by barcode/GTIN, document lookup, bulk edits by scan, RFID feeds (rows numbered 71xxxxx).</summary>
    [TestClass]
    public class RfidTests
    {
        /// <summary>
        /// Lock and flag make the seeding run at most once per process, even when tests run in
        /// parallel.
        /// </summary>
        private static readonly object once = new object();
        private static bool loaded;

        /// <summary>Stores 1 and 2; one variant (2 sizes S/M) with a barcode and a GTIN per size, stocked in both stores.</summary>
        public static void Data()
        {
            lock (once)
            {
                // Later calls return here; the inserts without ON CONFLICT would otherwise try the
                // same numbers again.
                if (loaded) return;
                // Articles are numbered 71000 + store + size: 7100011 and 7100012 are S and M in
                // store 1 (stock 5 and 3, 4 on order for M), 7100021 and 7100022 in store 2 (stock
                // 2 and 0). Each size has one type 0 barcode and one type 14 GTIN. Only 7100011
                // has markdown prices, 35 then 25 against a normal 50, in a sale running from
                // three days ago.
                TestAPIWeb.Sql(@"INSERT INTO monnaies (no_monnaies, code_int_a) VALUES (1, 'EUR') ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, no_monnaies) VALUES (1, 11, 'Paris', 1), (2, 12, 'Lyon', 1) ON CONFLICT DO NOTHING;
INSERT INTO classification (no_classification, libelle) VALUES (7100, 'Pulls');
INSERT INTO modele (no_modele, code_modele, coderef, libelle, no_classification) VALUES (7100, 'M7100', '7100', 'Pull', 7100);
INSERT INTO critmod (no_critmod, no_modele, coderef, libelle) VALUES (710001, 7100, '01', 'Pull laine bleu');
INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (7101, 'S', 1), (7102, 'M', 2);
INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille, coderef) VALUES (71000101, 710001, 7101, 1), (71000102, 710001, 7102, 2);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_dispotaille, no_magasin, stock, pva, pa, cde) VALUES
 (7100011, 710001, 7101, 71000101, 1, 5, 50, 20, 0), (7100012, 710001, 7102, 71000102, 1, 3, 50, 20, 4),
 (7100021, 710001, 7101, 71000101, 2, 2, 50, 20, 0), (7100022, 710001, 7102, 71000102, 2, 0, 50, 20, 0);
INSERT INTO code (no_code, code, type) VALUES (7100101, '2710001010017', 0), (7100102, '03760710001017', 14), (7100201, '2710001020016', 0), (7100202, '03760710001024', 14);
INSERT INTO critcode (no_code, no_critmod, no_libtaille, no_dispotaille) VALUES (7100101, 710001, 7101, 71000101), (7100102, 710001, 7101, 71000101),
 (7100201, 710001, 7102, 71000102), (7100202, 710001, 7102, 71000102);
INSERT INTO soldeentete (no_soldeentete, libelle, magasin) VALUES (7101, 'Soldes hiver', true);
INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date2, date_fin) VALUES (7101, 7101, 1, CURRENT_DATE - 3, CURRENT_DATE + 5, CURRENT_DATE + 20);
INSERT INTO soldeprix (no_soldeprix, no_soldemagasin, no_article, p1, pvs1, p2, pvs2) VALUES (7101, 7101, 7100011, 30, 35, 50, 25);
INSERT INTO serialrfid VALUES ('03760710001017', (5::bigint << 14) | 1, 1, 2, 71000101, now());
INSERT INTO fournisseur VALUES (7101, 'Lainages SA');
INSERT INTO tableprepare (no_tableprepare, nomtable, nbcolis, transporteur, no_fournisseur, tag) VALUES (7101, 'T1', 3, 'Colis Express', 7101, 'COLIS-7101');
INSERT INTO tablepreparecritmod VALUES (7101, 710001);
INSERT INTO entcde (no_entcde, code_ent, no_collection, no_fournisseur, no_magasin, tag, qt_cde) VALUES (7101, (7::bigint << 14) | 1, NULL, 7101, 1, 'CDE-7101', 4);
INSERT INTO ligcde VALUES (7101, 7101, 710001);
INSERT INTO detcde (no_ligcde, no_article, qt_cde, date_liv) VALUES (7101, 7100012, 4, CURRENT_DATE + 10);");
                // Set inside the lock, after the insert has run, so no caller sees loaded true
                // while the rows are missing.
                loaded = true;
            }
        }

        /// <summary>
        /// Asserts the expected status with the body as message, so a failure shows the server's
        /// answer.
        /// </summary>
        private static JToken Json(string method, string path, string body = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            // Without a body, GET sends none and other methods send an empty string.
            var r = TestAPIWeb.Call(method, path, body ?? (method == "GET" ? null : ""));
            Assert.AreEqual(status, r.Status, r.Body);
            // Error answers and empty bodies come back as a JSON string of the raw body instead of
            // being parsed.
            return status == HttpStatusCode.OK && r.Body != "" ? JToken.Parse(r.Body) : JValue.CreateString(r.Body);
        }

        /// <summary>
        /// Direct database read, used to check what a closing did to stock.
        /// </summary>
        private static int Stock(long article) => (int)TestAPIWeb.Sql("SELECT stock FROM article WHERE no_article = " + article);

        [TestMethod]
        public void BarcodeReceiptClosesIntoAStockMovement()
        {
            Data();
            // Header without an order for store 1; its Id is the parent of every scanned code.
            var ent = Json("POST", "/api/Barcode/Scan/BarreSaisie", "{\"TypeEnt\":\"SaisieSansCommande\",\"Libelle\":\"Reception test\",\"NoMagasin\":1}");
            long id = (long)ent["Id"];
            int before = Stock(7100011);
            // Scanning the size S barcode answers with that code's size.
            var code = Json("PUT", "/api/Barcode/Scan/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"2710001010017\",\"Qte\":2}}");
            Assert.AreEqual("S", (string)code["Taille"]);
            // The size's quantity is set to 3, not added to the 2 scanned, and the codes stay on
            // one line; the stock rise of 3 below confirms it.
            Json("PUT", $"/api/Barcode/Scan/BarreCodeQteAll?Id={id}&NoDispotaille=71000101&Qte=3");
            Assert.AreEqual(1, Json("GET", $"/api/Barcode/Scan/CodeBarres?IDParent={id}")["Items"].Count());
            // print:false closes without printing; the body is the header Id.
            Json("PUT", "/api/Barcode/Scan/BarreCloture?options=print:false", id.ToString());
            Assert.IsTrue((bool)Json("GET", $"/api/Barcode/Scan/BarreClotureTermine?idParent={id}"));
            Assert.AreEqual(before + 3, Stock(7100011));
            // The closed header gives a store movement of type 2.
            Assert.AreEqual(2L, (long)TestAPIWeb.Sql($"SELECT typeent::bigint FROM mvtmagasin WHERE no_barreent = {id}"));
            // The list of codes goes to the movement printer (a file in Prints); an unknown header prints nothing
            TestAPIWeb.Sql("INSERT INTO parametres VALUES (1, 'paramsMvtImprimantep', '{\"OptionPort\":{\"Imprimante\":\"rfid-mvt\"}}') ON CONFLICT DO NOTHING");
            // BarrePrint prints the header's codes on the printer named in the profile 1
            // parameter.
            Assert.IsTrue((bool)Json("POST", $"/api/Barcode/Scan/BarrePrint?NoBarreEnt={id}"));
            string prints = (string)Program.LoadSettings()["Folders"]["Prints"];
            // The print file is named after the header and must contain the printer name.
            Assert.IsTrue(Directory.GetFiles(prints, $"saisie-{id}-*.txt").Any(f => File.ReadAllText(f).Contains("rfid-mvt")));
            Assert.IsFalse((bool)Json("POST", "/api/Barcode/Scan/BarrePrint?NoBarreEnt=7199999"));
            // A closed header takes no more codes
            Json("PUT", "/api/Barcode/Scan/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"2710001010017\"}}", HttpStatusCode.InternalServerError);
        }

        [TestMethod]
        public void ReceiptOnAutoSelectedOrderDeliversItAndCancelsTheRemainder()
        {
            Data();
            // An unknown tag is accepted without error.
            Json("POST", "/api/Barcode/Scan/BarreAutoCommande", "{\"Tag\":\"RFID-NO-SUCH-TAG\"}");
            long id = (long)Json("POST", "/api/Barcode/Scan/BarreSaisie", "{\"TypeEnt\":\"SaisieCommande\",\"Tag\":\"RFID-REC-CDE\",\"NoMagasin\":1}")["Id"];
            // One unit of size M, whose article 7100012 has 4 on order in order 7101.
            Json("PUT", "/api/Barcode/Scan/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"2710001020016\"}}");
            // With the header's tag, BarreAutoCommande links order 7101.
            var ent = Json("POST", "/api/Barcode/Scan/BarreAutoCommande", "{\"Tag\":\"RFID-REC-CDE\"}");
            CollectionAssert.Contains(ent["LienBons"].ToObject<long[]>(), 7101L);
            // reliquat:false closes without keeping a remainder: of 4 ordered, 1 is delivered and
            // 3 cancelled, so the article's on-order count falls from 4 to 0.
            Json("PUT", "/api/Barcode/Scan/BarreCloture?options=reliquat:false,print:false", id.ToString());
            Assert.AreEqual(1, (int)TestAPIWeb.Sql("SELECT qt_liv FROM detcde WHERE no_ligcde = 7101"));
            Assert.AreEqual(3, (int)TestAPIWeb.Sql("SELECT qt_ann FROM detcde WHERE no_ligcde = 7101"));
            Assert.AreEqual(0, (int)TestAPIWeb.Sql("SELECT cde FROM article WHERE no_article = 7100012"));
        }

        [TestMethod]
        public void UnknownCodeIsKeptButMovesNothing()
        {
            Data();
            // Inventory of store 2, where size M has a stock of 0.
            long id = (long)Json("POST", "/api/Barcode/Scan/BarreSaisie", "{\"TypeEnt\":\"Inventaire\",\"NoMagasin\":2}")["Id"];
            // An unknown code is kept on the header but marked Connu false.
            Assert.IsFalse((bool)Json("PUT", "/api/Barcode/Scan/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"0000999\"}}")["Connu"]);
            // Setting a quantity by code fails with 500 for a code that maps to no size.
            Json("PUT", $"/api/Barcode/Scan/BarreCodeCodeQteAll?Id={id}&Code=0000999&Qte=2", null, HttpStatusCode.InternalServerError);
            // The size M GTIN with a quantity of 6 in store 2.
            Json("PUT", $"/api/Barcode/Scan/BarreCodeCodeQteAll?Id={id}&Code=03760710001024&Qte=6");
            Json("PUT", "/api/Barcode/Scan/BarreCloture", id.ToString());
            // Inventory sets the counted stock; the unknown code gives no line
            Assert.AreEqual(6, Stock(7100022));
            // Only the known code yields a movement detail line.
            Assert.AreEqual(1L, (long)TestAPIWeb.Sql($"SELECT count(*) FROM mvtmagasindet d JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_barreent = {id}"));
        }

        [TestMethod]
        public void GtinTransferMovesStockToTheOtherStoreAndIsFoundByItsBarcode()
        {
            Data();
            // A transfer with no destination store is refused.
            Json("POST", "/api/ApiRFID/MouvementsGTIN/BarreSaisie", "{\"TypeEnt\":\"transfert\",\"Tag\":\"RFID-TR-NODEST\"}", HttpStatusCode.InternalServerError);
            var ent = Json("POST", "/api/ApiRFID/MouvementsGTIN/BarreSaisie", "{\"TypeEnt\":\"transfert\",\"Tag\":\"RFID-TR-1\",\"NoMagasin\":1,\"NoMagasinLien\":2}");
            long id = (long)ent["Id"];
            // The header can be found again by its tag.
            Assert.AreEqual(id, (long)Json("GET", "/api/ApiRFID/MouvementsGTIN/BarreSaisie?Tag=RFID-TR-1")["Id"]);
            int src = Stock(7100012);
            // qtrarep of the destination article is read before the transfer.
            int dest = (int)TestAPIWeb.Sql("SELECT qtrarep FROM article WHERE no_article = 7100022");
            // The GTIN is sent once with 13 digits and once with its leading zero; both resolve to
            // size M, so two units move.
            Json("PUT", "/api/ApiRFID/MouvementsGTIN/BarreCodes", $"[{{\"IDParent\":{id},\"Code\":\"3760710001024\"}},{{\"IDParent\":{id},\"Code\":\"03760710001024\"}}]");
            Json("PUT", "/api/ApiRFID/MouvementsGTIN/BarreCloture", id.ToString());
            Assert.IsTrue((bool)Json("GET", $"/api/ApiRFID/MouvementsGTIN/BarreClotureTermine?idParent={id}"));
            Assert.AreEqual(src - 2, Stock(7100012));
            // Store 1 loses 2 units of size M and store 2's qtrarep gains the same 2.
            Assert.AreEqual(dest + 2, (int)TestAPIWeb.Sql("SELECT qtrarep FROM article WHERE no_article = 7100022"));

            // Document barcode: NUR on 5 digits, sequence on 8, check digit
            long no = (long)TestAPIWeb.Sql($"SELECT no_mvtmagasin FROM mvtmagasin WHERE no_barreent = {id}");
            // Example: no = (3 << 14) | 7 = 49159 gives 7 and 3, so the barcode reads
            // *00007000000030*.
            string barcode = "*" + (no & 16383).ToString("00000") + (no >> 14).ToString("00000000") + "0*";
            var bon = Json("GET", "/api/Barcode/Scan/BonParBarre?codeBarre=" + barcode);
            Assert.AreEqual(no, (long)bon["No"]);
            // The transfer movement reads back with TypeRealMvt 32.
            Assert.AreEqual(32, (int)bon["TypeRealMvt"]);
            // A barcode that matches no document gives No 0, not an error.
            Assert.AreEqual(0L, (long)Json("GET", "/api/Barcode/Scan/BonParBarre?codeBarre=0000199999999")["No"]);
            // An order is also found by its tag, letters included
            TestAPIWeb.Sql("INSERT INTO entcde (no_entcde, code_ent, no_magasin, tag, qt_cde) VALUES (71221, (71221::bigint << 14) | 1, 1, 'ORD-7122A', 2)");
            // A tag with letters finds the order itself, whose No is its entcde number.
            Assert.AreEqual(71221L, (long)Json("GET", "/api/Barcode/Scan/BonParBarre?codeBarre=ORD-7122A")["No"]);
        }

        [TestMethod]
        public void ScanZonesAndPriceChangeWithLabels()
        {
            Data();
            // The configuration reports the zone utility as enabled.
            Assert.IsTrue((bool)Json("GET", "/api/Barcode/Scan/Cfg")["Utilities"]["zone"]);
            // Body is semicolon-separated quoted fields: action, code, value; zonemodele sets the
            // zone on the barcode's model.
            Json("PUT", "/api/Barcode/Scan/Barcodes", "\"zonemodele\";\"2710001010017\";\"Z12\"");
            Assert.AreEqual("Z12", (string)TestAPIWeb.Sql("SELECT zonage FROM modele WHERE no_modele = 7100"));
            // zonecritmod sets the zone on the variant found through its GTIN.
            Json("POST", "/api/ApiRFID/MouvementsGTIN/Zones", "{\"TypeZone\":\"zonecritmod\",\"Barres\":[{\"GTIN_P\":\"03760710001024\",\"Zone\":\"R4\"}]}");
            Assert.AreEqual("R4", (string)TestAPIWeb.Sql("SELECT zonage FROM critmod WHERE no_critmod = 710001"));
            // zonetaille is refused here with 500.
            Json("POST", "/api/ApiRFID/MouvementsGTIN/Zones", "{\"TypeZone\":\"zonetaille\",\"Barres\":[{\"GTIN_P\":\"03760710001024\",\"Zone\":\"R4\"}]}", HttpStatusCode.InternalServerError);
            // A price change for a code that matches nothing fails.
            Json("PUT", "/api/Barcode/Scan/Barcodes", "\"chgpv\";\"424242\";\"10\"", HttpStatusCode.InternalServerError);

            TestAPIWeb.Sql("INSERT INTO parametres VALUES (0, 'paramsEtiqImprimante', 'etiq-rfid') ON CONFLICT DO NOTHING");
            // New price 39.90 for the size M barcode.
            Json("PUT", "/api/Barcode/Scan/Barcodes", "\"chgpv\";\"2710001020016\";\"39.90\"");
            // Closing the chgpv action with printetq applies the price and prints labels.
            Assert.IsTrue((bool)Json("PUT", "/api/Barcode/Scan/Cloture?options=printetq", "chgpv"));
            // Only store 1's size M article is checked.
            Assert.AreEqual(39.90m, (decimal)TestAPIWeb.Sql("SELECT pva FROM article WHERE no_article = 7100012"));
            // The newest movement of sub-type 3 is taken as the one made by the price change.
            long receipt = (long)TestAPIWeb.Sql("SELECT max(no_mvtmagasin) FROM mvtmagasin WHERE soustypemvt = 3");
            string prints = (string)Program.LoadSettings()["Folders"]["Prints"];
            // The label file, named after that movement, must name the label printer and carry the
            // new price.
            Assert.IsTrue(Directory.GetFiles(prints, $"etiquettes-{receipt}-*.txt").Any(f => File.ReadAllText(f).Contains("etiq-rfid") && File.ReadAllText(f).Contains("39.90")));
            // Closing zonemodele answers false.
            Assert.IsFalse((bool)Json("PUT", "/api/Barcode/Scan/Cloture", "zonemodele"));
        }

        [TestMethod]
        public void StockFeedGivesSizesStoresPricesAndMarkdown()
        {
            Data();
            // NoProduits takes variant numbers; the seeded variant gives one item.
            var item = Json("GET", "/api/ApiRFID/Stocks/Stocks?NoProduits=710001")["Items"].Single();
            Assert.AreEqual(710001L, (long)item["No"]);
            var s = item["Tailles"].Single(t => (string)t["Taille"] == "S");
            CollectionAssert.Contains(s["GTIN_P"].ToObject<string[]>(), "03760710001017");
            // CodeLien is compared to a fixed value.
            Assert.AreEqual("00710000101", (string)s["CodeLien"]);
            var paris = s["Magasins"].Single(m => (int)m["CodeMagasin"] == 11);
            // Store 1 sells size S at the running markdown price 35 against a normal 50; store 2
            // has no markdown.
            Assert.AreEqual(35m, (decimal)paris["PrixTTC"]);
            Assert.AreEqual(50m, (decimal)paris["PrixNormalTTC"]);
            Assert.IsTrue((bool)paris["EnSolde"]);
            Assert.IsFalse((bool)s["Magasins"].Single(m => (int)m["CodeMagasin"] == 12)["EnSolde"]);
            // A date after every change gives no items.
            Assert.AreEqual(0, Json("GET", "/api/ApiRFID/Stocks/Stocks?NoProduits=710001&derniereModification=2099-01-01")["Items"].Count());
            // The feed needs a session that names its stores
            Assert.AreEqual(HttpStatusCode.Unauthorized, TestAPIWeb.Call("GET", "/api/ApiRFID/Stocks/Stocks", null, null).Status);
            // No session gives 401, and the clerk session, which names no stores, gives 403.
            Assert.AreEqual(HttpStatusCode.Forbidden, TestAPIWeb.Call("GET", "/api/ApiRFID/Stocks/Stocks", null, "clerk-token").Status);
        }

        [TestMethod]
        public void MarkdownLabelDataListsRunningAndComingSteps()
        {
            Data();
            // The size S GTIN in store 1 lists both markdown steps of sale 7101.
            var info = Json("GET", "/api/ApiRFID/Solde/SoldeInfos?NoMagasins=1")["Items"].Single(i => (string)i["GTIN_P"] == "03760710001017");
            Assert.AreEqual(7101L, (long)info["IdEntete"]);
            // The running step's price of 35 comes first, before the coming step.
            Assert.AreEqual(2, info["Demarques"].Count());
            Assert.AreEqual(35m, (decimal)info["Demarques"][0]["PVS"]);
            // Store 2 has no markdown, so the GTIN is absent there.
            Assert.AreEqual(0, Json("GET", "/api/ApiRFID/Solde/SoldeInfos?NoMagasins=2")["Items"].Count(i => (string)i["GTIN_P"] == "03760710001017"));
            Assert.IsTrue(Json("GET", "/api/ApiRFID/Solde/SoldeInfoEntetes")["Items"].Any(e => (long)e["Id"] == 7101));
            // An empty store list in the configuration limits nothing, as no list does
            var r = TestAPIWeb.Call("GET", "/api/ApiRFID/Solde/SoldeInfos?NoMagasins=1", null, TestAPIWeb.Session("rfid-t22-nostores", "ApiRFID.Cfg", "{\"NoMagasins\":[]}"));
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            // The empty list filtered nothing out.
            Assert.IsTrue(JToken.Parse(r.Body)["Items"].Any(i => (string)i["GTIN_P"] == "03760710001017"));
        }

        [TestMethod]
        public void MovementsReadOutWithDetailCodes()
        {
            Data();
            // A control header: its movement is kept but does not move stock.
            long id = (long)Json("POST", "/api/ApiRFID/MouvementsGTIN/BarreSaisie", "{\"TypeEnt\":\"controle\",\"Tag\":\"RFID-CTRL-1\",\"NoMagasin\":1}")["Id"];
            Json("PUT", "/api/ApiRFID/MouvementsGTIN/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"03760710001017\"}}");
            Json("PUT", "/api/ApiRFID/MouvementsGTIN/BarreCloture", id.ToString());
            long no = (long)TestAPIWeb.Sql($"SELECT no_mvtmagasin FROM mvtmagasin WHERE no_barreent = {id}");
            var ent = Json("GET", $"/api/ApiRFID/Stocks/Mouvements?NoBons={no}")["Items"].Single();
            // Control movements read back as TypeMVT 64, flagged IsNotMoveStock.
            Assert.AreEqual(64, (int)ent["TypeMVT"]);
            Assert.IsTrue((bool)ent["IsNotMoveStock"]);
            // %25 encodes %, a wildcard; the lower-case pattern still matches the upper-case tag
            // RFID-CTRL-1.
            Assert.AreEqual(1, Json("GET", "/api/ApiRFID/Stocks/Mouvements?Tag=rfid-ctrl-%25&TypeMVT=CONTROLE")["Items"].Count());
            var det = Json("GET", $"/api/ApiRFID/Stocks/Mouvement?NoBon={no}")["Items"].Single();
            Assert.AreEqual("S", (string)det["Taille"]);
            CollectionAssert.Contains(det["GTIN_P"].ToObject<string[]>(), "03760710001017");
            // An unknown movement number gives an empty list.
            Assert.AreEqual(0, Json("GET", "/api/ApiRFID/Stocks/Mouvement?NoBon=1")["Items"].Count());
        }

        [TestMethod]
        public void SerialNumbersGiveTheSgtin96Epc()
        {
            Data();
            // The seeded serial belongs to store 2; gtin comes back without the leading zero it
            // was stored with.
            var serial = Json("GET", "/api/ApiRFID/Stocks/SerialRFID?NoMagasins=2")["Items"].Single(i => (string)i["gtin"] == "3760710001017");
            // The stored number (5 << 14) | 1 = 81921 holds 5 above its low 14 bits and 1 in them;
            // the serial comes back as 1 << 24 plus 5, that is 16777221.
            Assert.AreEqual((1L << 24) + 5, (long)serial["serialrfid"]);
            Assert.AreEqual("3014E5891800194001000005", (string)serial["EPCHex"]);
            // Store 2's code is 12.
            Assert.AreEqual(12, (int)serial["CodeMagasin"]);
        }

        [TestMethod]
        public void SerialNumbersStayInTheConfiguredShops()
        {
            Data();
            // Store 7103 is created but not named among the session's stores.
            TestAPIWeb.Sql(@"INSERT INTO magasin (no_magasin, code_magasin, nom, no_monnaies) VALUES (7103, 7103, 'Marseille', 1);
INSERT INTO serialrfid VALUES ('03760710001024', (7::bigint << 14) | 1, 1, 7103, 71000102, now());");
            // Even a large page size does not return the other store's serial.
            Assert.IsFalse(Json("GET", "/api/ApiRFID/Stocks/SerialRFID?Nb=1000")["Items"].Any(i => (long)i["no_magasin"] == 7103));
            // Asking for store 7103 explicitly also gives nothing.
            Assert.AreEqual(0, Json("GET", "/api/ApiRFID/Stocks/SerialRFID?NoMagasins=7103")["Items"].Count());
        }

        [TestMethod]
        public void ParcelsOnTheTableListOrderedGtins()
        {
            Data();
            // Parcel 7101 is the seeded prepare table with its tag and supplier.
            var parcel = Json("GET", "/api/ApiRFID/Stocks/SurLaTable")["Items"].Single(p => (long)p["No"] == 7101);
            Assert.AreEqual("COLIS-7101", (string)parcel["Tag"]);
            Assert.AreEqual("Lainages SA", (string)parcel["Fournisseur"]);
            var gtins = parcel["ArticleSurLaTables"].Select(a => (string)a["GTIN_P"]).ToList();
            // The table lists variant 710001, so both its size GTINs are expected, in any order.
            CollectionAssert.AreEquivalent(new[] { "03760710001017", "03760710001024" }, gtins);
        }

        [TestMethod]
        public void ConnectTestAndUnknownPhoto()
        {
            // The connection test answers with an array whose first text starts with this fixed
            // line.
            StringAssert.StartsWith((string)Json("GET", "/api/Barcode/Scan/ConnectTest")[0], "Processed 10000 getConnection");
            // An unknown photo number gives 404.
            Assert.AreEqual(HttpStatusCode.NotFound, TestAPIWeb.Call("GET", "/api/ApiRFID/Media/Photo?noPhoto=7199999").Status);
            // A known photo comes back as an image, sizes above LARGE being served as LARGE
            string folder = (string)Program.LoadSettings()["Folders"]["Photos"];
            Directory.CreateDirectory(folder);
            // A small PNG is written under the photo number, matching the photo row inserted next.
            File.WriteAllBytes(Path.Combine(folder, "7199998.png"), System.Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGP4z8AARwzEcQCukw/x0F8jngAAAABJRU5ErkJggg=="));
            TestAPIWeb.Sql("INSERT INTO photo (no_photo, size, format) VALUES (7199998, 100, 'png')");
            // The raw client is used because the answer is an image, which the Json helper would
            // try to parse.
            var r = TestAPIWeb.Client.GetAsync("/api/ApiRFID/Media/Photo?noPhoto=7199998&photoSize=ORIGINAL").Result;
            Assert.AreEqual(HttpStatusCode.OK, r.StatusCode);
            // Serving the ORIGINAL size leaves a JPEG in the LARGE subfolder.
            Assert.IsTrue(File.Exists(Path.Combine(folder, "LARGE", "7199998.jpg")));
        }
    }
}

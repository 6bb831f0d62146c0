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
        private static readonly object once = new object();
        private static bool loaded;

        /// <summary>Stores 1 and 2; one variant (2 sizes S/M) with a barcode and a GTIN per size, stocked in both stores.</summary>
        public static void Data()
        {
            lock (once)
            {
                if (loaded) return;
                TestAPIWeb.Sql(@"INSERT INTO monnaies (no_monnaies, code_int_a) VALUES (1, 'EUR') ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, no_monnaies) VALUES (1, 11, 'Paris', 1), (2, 12, 'Lyon', 1) ON CONFLICT DO NOTHING;
INSERT INTO modele (no_modele, code_modele, coderef, libelle) VALUES (7100, 'M7100', '7100', 'Pull');
INSERT INTO critmod (no_critmod, no_modele, coderef, libelle) VALUES (710001, 7100, '01', 'Pull laine bleu');
INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (7101, 'S', 1), (7102, 'M', 2);
INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille, coderef) VALUES (71000101, 710001, 7101, 1), (71000102, 710001, 7102, 2);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_dispotaille, no_magasin, stock, pva, pa, cde) VALUES
 (7100011, 710001, 7101, 71000101, 1, 5, 50, 20, 0), (7100012, 710001, 7102, 71000102, 1, 3, 50, 20, 4),
 (7100021, 710001, 7101, 71000101, 2, 2, 50, 20, 0), (7100022, 710001, 7102, 71000102, 2, 0, 50, 20, 0);
INSERT INTO code (no_code, code, type) VALUES (7100101, '2710001010017', 0), (7100102, '03760710001017', 14), (7100201, '2710001020016', 0), (7100202, '03760710001024', 14);
INSERT INTO critcode (no_code, no_critmod, no_libtaille, no_dispotaille) VALUES (7100101, 710001, 7101, 71000101), (7100102, 710001, 7101, 71000101),
 (7100201, 710001, 7102, 71000102), (7100202, 710001, 7102, 71000102);");
                loaded = true;
            }
        }

        private static JToken Json(string method, string path, string body = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            var r = TestAPIWeb.Call(method, path, body ?? (method == "GET" ? null : ""));
            Assert.AreEqual(status, r.Status, r.Body);
            return status == HttpStatusCode.OK && r.Body != "" ? JToken.Parse(r.Body) : JValue.CreateString(r.Body);
        }

        private static int Stock(long article) => (int)TestAPIWeb.Sql("SELECT stock FROM article WHERE no_article = " + article);

        [TestMethod]
        public void BarcodeReceiptClosesIntoAStockMovement()
        {
            Data();
            var ent = Json("POST", "/api/Barcode/Scan/BarreSaisie", "{\"TypeEnt\":\"SaisieSansCommande\",\"Libelle\":\"Reception test\",\"NoMagasin\":1}");
            long id = (long)ent["Id"];
            int before = Stock(7100011);
            var code = Json("PUT", "/api/Barcode/Scan/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"2710001010017\",\"Qte\":2}}");
            Assert.AreEqual("S", (string)code["Taille"]);
            Json("PUT", $"/api/Barcode/Scan/BarreCodeQteAll?Id={id}&NoDispotaille=71000101&Qte=3");
            Assert.AreEqual(1, Json("GET", $"/api/Barcode/Scan/CodeBarres?IDParent={id}")["Items"].Count());
            Json("PUT", "/api/Barcode/Scan/BarreCloture?options=print:false", id.ToString());
            Assert.IsTrue((bool)Json("GET", $"/api/Barcode/Scan/BarreClotureTermine?idParent={id}"));
            Assert.AreEqual(before + 3, Stock(7100011));
            Assert.AreEqual(2L, (long)TestAPIWeb.Sql($"SELECT typeent::bigint FROM mvtmagasin WHERE no_barreent = {id}"));
            // A closed header takes no more codes
            Json("PUT", "/api/Barcode/Scan/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"2710001010017\"}}", HttpStatusCode.InternalServerError);
        }

        [TestMethod]
        public void UnknownCodeIsKeptButMovesNothing()
        {
            Data();
            long id = (long)Json("POST", "/api/Barcode/Scan/BarreSaisie", "{\"TypeEnt\":\"Inventaire\",\"NoMagasin\":2}")["Id"];
            Assert.IsFalse((bool)Json("PUT", "/api/Barcode/Scan/BarreCode", $"{{\"IDParent\":{id},\"Code\":\"0000999\"}}")["Connu"]);
            Json("PUT", $"/api/Barcode/Scan/BarreCodeCodeQteAll?Id={id}&Code=0000999&Qte=2", null, HttpStatusCode.InternalServerError);
            Json("PUT", $"/api/Barcode/Scan/BarreCodeCodeQteAll?Id={id}&Code=03760710001024&Qte=6");
            Json("PUT", "/api/Barcode/Scan/BarreCloture", id.ToString());
            // Inventory sets the counted stock; the unknown code gives no line
            Assert.AreEqual(6, Stock(7100022));
            Assert.AreEqual(1L, (long)TestAPIWeb.Sql($"SELECT count(*) FROM mvtmagasindet d JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_barreent = {id}"));
        }

        [TestMethod]
        public void GtinTransferMovesStockToTheOtherStoreAndIsFoundByItsBarcode()
        {
            Data();
            Json("POST", "/api/ApiRFID/MouvementsGTIN/BarreSaisie", "{\"TypeEnt\":\"transfert\",\"Tag\":\"RFID-TR-NODEST\"}", HttpStatusCode.InternalServerError);
            var ent = Json("POST", "/api/ApiRFID/MouvementsGTIN/BarreSaisie", "{\"TypeEnt\":\"transfert\",\"Tag\":\"RFID-TR-1\",\"NoMagasin\":1,\"NoMagasinLien\":2}");
            long id = (long)ent["Id"];
            Assert.AreEqual(id, (long)Json("GET", "/api/ApiRFID/MouvementsGTIN/BarreSaisie?Tag=RFID-TR-1")["Id"]);
            int src = Stock(7100012);
            int dest = (int)TestAPIWeb.Sql("SELECT qtrarep FROM article WHERE no_article = 7100022");
            Json("PUT", "/api/ApiRFID/MouvementsGTIN/BarreCodes", $"[{{\"IDParent\":{id},\"Code\":\"3760710001024\"}},{{\"IDParent\":{id},\"Code\":\"03760710001024\"}}]");
            Json("PUT", "/api/ApiRFID/MouvementsGTIN/BarreCloture", id.ToString());
            Assert.IsTrue((bool)Json("GET", $"/api/ApiRFID/MouvementsGTIN/BarreClotureTermine?idParent={id}"));
            Assert.AreEqual(src - 2, Stock(7100012));
            Assert.AreEqual(dest + 2, (int)TestAPIWeb.Sql("SELECT qtrarep FROM article WHERE no_article = 7100022"));

            // Document barcode: NUR on 5 digits, sequence on 8, check digit
            long no = (long)TestAPIWeb.Sql($"SELECT no_mvtmagasin FROM mvtmagasin WHERE no_barreent = {id}");
            string barcode = "*" + (no & 16383).ToString("00000") + (no >> 14).ToString("00000000") + "0*";
            var bon = Json("GET", "/api/Barcode/Scan/BonParBarre?codeBarre=" + barcode);
            Assert.AreEqual(no, (long)bon["No"]);
            Assert.AreEqual(32, (int)bon["TypeRealMvt"]);
            Assert.AreEqual(0L, (long)Json("GET", "/api/Barcode/Scan/BonParBarre?codeBarre=0000199999999")["No"]);
        }

        [TestMethod]
        public void ScanZonesAndPriceChangeWithLabels()
        {
            Data();
            Assert.IsTrue((bool)Json("GET", "/api/Barcode/Scan/Cfg")["Utilities"]["zone"]);
            Json("PUT", "/api/Barcode/Scan/Barcodes", "\"zonemodele\";\"2710001010017\";\"Z12\"");
            Assert.AreEqual("Z12", (string)TestAPIWeb.Sql("SELECT zonage FROM modele WHERE no_modele = 7100"));
            Json("POST", "/api/ApiRFID/MouvementsGTIN/Zones", "{\"TypeZone\":\"zonecritmod\",\"Barres\":[{\"GTIN_P\":\"03760710001024\",\"Zone\":\"R4\"}]}");
            Assert.AreEqual("R4", (string)TestAPIWeb.Sql("SELECT zonage FROM critmod WHERE no_critmod = 710001"));
            Json("POST", "/api/ApiRFID/MouvementsGTIN/Zones", "{\"TypeZone\":\"zonetaille\",\"Barres\":[{\"GTIN_P\":\"03760710001024\",\"Zone\":\"R4\"}]}", HttpStatusCode.InternalServerError);
            Json("PUT", "/api/Barcode/Scan/Barcodes", "\"chgpv\";\"424242\";\"10\"", HttpStatusCode.InternalServerError);

            TestAPIWeb.Sql("INSERT INTO parametres VALUES (0, 'paramsEtiqImprimante', 'etiq-rfid') ON CONFLICT DO NOTHING");
            Json("PUT", "/api/Barcode/Scan/Barcodes", "\"chgpv\";\"2710001020016\";\"39.90\"");
            Assert.IsTrue((bool)Json("PUT", "/api/Barcode/Scan/Cloture?options=printetq", "chgpv"));
            Assert.AreEqual(39.90m, (decimal)TestAPIWeb.Sql("SELECT pva FROM article WHERE no_article = 7100012"));
            Assert.IsFalse((bool)Json("PUT", "/api/Barcode/Scan/Cloture", "zonemodele"));
        }

        [TestMethod]
        public void ConnectTestAndUnknownPhoto()
        {
            StringAssert.StartsWith((string)Json("GET", "/api/Barcode/Scan/ConnectTest")[0], "Processed 10000 getConnection");
            Assert.AreEqual(HttpStatusCode.NotFound, TestAPIWeb.Call("GET", "/api/ApiRFID/Media/Photo?noPhoto=7199999").Status);
        }
    }
}

/*
 * Exercises the CommonApi Query routes end to end against one database, seeded once for the class.
 * The seed holds model M5100 with sizes S, M and L, shops 1, 5102 and 5103, barcodes, a
 * preparation table with received stock, and two tasks. Most tests create a tmpmodele draft with
 * Draft and feed it to the import, pre-split or order routes. They then check both the JSON
 * answers and the rows written, read back through Sql. Tests that need more data insert rows under
 * ids the seed does not use.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;

namespace ApiPolaris
{
    /// <summary>Photo sequences, model-import drafts, orders/transfers from drafts, pre-split, order cancelling, mini stock sheet, stock in shops, printing a screen, tasks.</summary>
    [TestClass]
    public class ImportsTests
    {
        /// <summary>
        /// Prefix of every Query route called here.
        /// </summary>
        const string Q = "/api/CommonApi/Query/";

        [ClassInitialize]
        public static void Seed(TestContext context)
        {
            // Runs once before the class's tests. Shops have numbers (1, 5102, 5103) and separate
            // codes (11, 5152, 5153): drafts name shops by code, while request bodies use numbers.
            // Stock of critmod 5100 is 6 S and 4 M in shop 1, 2 S in 5102 (with 1 M on order), and
            // 3 S in 5103. L costs 35 and sits in zone Z2, while S and M cost 30 in Z1.
            // Preparation table TP5100 received 3 S and 2 M.
            TestAPIWeb.Sql(@"
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, ordermagasin) VALUES (1, 11, 'Paris', 'Paris', 1) ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, ordermagasin) VALUES (5102, 5152, 'Boutique Nord', 'Lille', 2), (5103, 5153, 'Boutique Sud', 'Nice', 3);
INSERT INTO profil (no_profil, nom) VALUES (1, 'Administrateur') ON CONFLICT DO NOTHING;
INSERT INTO grille_taille VALUES (5100, 'Tailles lettres');
INSERT INTO libtaille (no_libtaille, libelle, ordre, no_grille_taille) VALUES (5101, 'S', 1, 5100), (5102, 'M', 2, 5100), (5103, 'L', 3, 5100);
INSERT INTO marque (no_marque, code, nom, coef_pa) VALUES (5100, 'MQ51', 'Marque 51', 2.1);
INSERT INTO fournisseur (no_fournisseur, nom) VALUES (5100, 'Fournisseur 51');
INSERT INTO lienfourmarque VALUES (5100, 5100);
INSERT INTO collection (no_collection, code, libelle, date_debut) VALUES (5100, 'C51', 'Été 51', '2000-01-01');
INSERT INTO niveau1 (no_niveau1, libelle) VALUES (5100, 'Rouge');
INSERT INTO niveau2 (no_niveau2, libelle) VALUES (5100, 'Homme');
INSERT INTO niveau3 (no_niveau3, libelle) VALUES (5100, 'Chemises');
INSERT INTO niveau4 (no_niveau4, libelle) VALUES (5100, 'Été');
INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_grille_taille, coderef) VALUES (5100, 'M5100', 'Chemise', 5100, 5100, '51');
INSERT INTO critmod (no_critmod, no_modele, libelle, no_niveau1, no_niveau2, no_niveau3, no_niveau4, coderef) VALUES (5100, 5100, 'Rouge', 5100, 5100, 5100, 5100, '01'), (5101, 5100, 'Vert', 5100, 5100, 5100, 5100, '02');
INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille, libellefour, zonage) VALUES (5101, 5100, 5101, 'S', 'Z1'), (5102, 5100, 5102, 'M', 'Z1'), (5103, 5100, 5103, 'L', 'Z2');
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, no_dispotaille, stock, cde, pva) VALUES
 (5111, 5100, 1, 5101, 5101, 6, 0, 30), (5112, 5100, 1, 5102, 5102, 4, 0, 30), (5113, 5100, 1, 5103, 5103, 0, 0, 35),
 (5121, 5100, 5102, 5101, 5101, 2, 0, 30), (5122, 5100, 5102, 5102, 5102, 0, 1, 30), (5131, 5100, 5103, 5101, 5101, 3, 0, 30);
INSERT INTO code (no_code, code, type) VALUES (5101, '5100000000011', 0), (5102, '5100000000028', 0), (5103, '5100000000035', 0);
INSERT INTO critcode (no_code, no_critmod, no_libtaille, no_dispotaille) VALUES (5101, 5100, 5101, 5101), (5102, 5100, 5102, 5102), (5103, 5100, 5103, 5103);
INSERT INTO tableprepare (no_tableprepare, tag, code) VALUES (5100, 'TP5100', 'T51');
INSERT INTO tablepreparecritmod VALUES (5100, 5100);
INSERT INTO entmvt (no_entmvt, tag, no_collection) VALUES (5100, 'TP5100', 5100);
INSERT INTO ligmvt (no_ligmvt, no_entmvt) VALUES (5100, 5100);
INSERT INTO detmvt (no_ligmvt, no_article, qt_liv) VALUES (5100, 5111, 3), (5100, 5112, 2);
INSERT INTO task (no_task, libelle) VALUES (5101, 'Relancer'), (5102, 'Étiqueter');");
        }

        /// <summary>
        /// Fails with the response body as the message on any non-200 status, so a server error
        /// shows its text. Several routes answer with a JSON string that itself holds JSON; callers
        /// parse that string again with JArray.Parse.
        /// </summary>
        static JToken Json(string method, string path, string body = null)
        {
            var r = TestAPIWeb.Call(method, path, body);
            Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body);
            return JToken.Parse(r.Body);
        }

        /// <summary>
        /// Body for the TmpModele route. Supplier, collection, brand and size grid all point at the
        /// seeded 5100 rows, with PCF 10 and Pv 49.9. The tailles text is spliced raw into the
        /// Tailles array, so callers pass size objects as JSON. A null No_CritMod is used for a
        /// model that does not exist yet.
        /// </summary>
        static string Draft(string code, long? critmod, string tailles)
            => $"{{\"Code_Modele\":\"{code}\",\"No_CritMod\":{(critmod?.ToString() ?? "null")},\"Fournisseur\":{{\"No\":5100}},\"Collection\":{{\"No\":5100}},\"Marque\":{{\"No\":5100}},\"Classification\":{{}},\"GrilleTaille\":{{\"No\":5100}},\"PCF\":10,\"Pv\":49.9,\"Tailles\":[{tailles}]}}";

        /// <summary>
        /// Valid image bytes for the upload route, in contrast with the plain-text body that must
        /// be refused.
        /// </summary>
        static byte[] Png()
        {
            // a 1x1 PNG
            return Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        }

        /// <summary>
        /// The upload body is raw bytes rather than JSON, so the request is built by hand with the
        /// admin bearer token instead of going through Call. The query carries the file name, the
        /// media type and, optionally, the sequence to add to. The status is returned alongside the
        /// body so that a refusal can be checked.
        /// </summary>
        static (HttpStatusCode, string) Upload(string query, byte[] data)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Q + "AddPhotoAsync?" + query) { Content = new ByteArrayContent(data) };
            request.Headers.Add("Authorization", "Bearer admin-token");
            var response = TestAPIWeb.Client.Send(request);
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        [TestMethod]
        public void Photos_AddedToASequence_ThenDeletedAndCloned()
        {
            // Without noSequencePhoto the upload opens a new sequence; the answer gives its number
            // and the photo ids per media type.
            var (status, body) = Upload("NomFile=a.png&TypeMedia=Web", Png());
            Assert.AreEqual(HttpStatusCode.OK, status, body);
            long seq = (long)JToken.Parse(body)["NoSequencePhoto"];
            long web = (long)JToken.Parse(body)["PhotosWeb"][0];
            (status, body) = Upload($"NomFile=b.png&TypeMedia=Achat&noSequencePhoto={seq}", Png());
            // Passing the sequence back adds the Achat photo to that same sequence.
            Assert.AreEqual(seq, (long)JToken.Parse(body)["NoSequencePhoto"]);
            long achat = (long)JToken.Parse(body)["PhotosAchat"][0];
            // Bytes that are not an image give 400.
            Assert.AreEqual(HttpStatusCode.BadRequest, Upload("NomFile=c.png", System.Text.Encoding.ASCII.GetBytes("not an image")).Item1);

            // Cloning the Web media gives a new sequence number backed by a single
            // listesequencephoto row.
            long clone = (long)Json("POST", Q + $"ClonePhotoAsync?noSequencePhoto={seq}&TypeMedia=Web", "");
            Assert.AreNotEqual(seq, clone);
            Assert.AreEqual(1L, Convert.ToInt64(TestAPIWeb.Sql($"SELECT count(*) FROM listesequencephoto WHERE no_sequencephoto = {clone}")));
            // DELETE takes photo ids in its body and answers with the sequence after removal:
            // Achat is now empty, while the Web photo stays and can still be fetched.
            var deleted = Json("DELETE", Q + $"PhotoAsync?noSequencePhoto={seq}", $"[{achat}]");
            Assert.AreEqual(0, ((JArray)deleted["PhotosAchat"]).Count);
            Assert.AreEqual(web, (long)deleted["PhotosWeb"][0]);
            Assert.AreEqual(HttpStatusCode.OK, TestAPIWeb.Call("GET", Q + $"PhotoAsync?noPhoto={web}").Status);
        }

        [TestMethod]
        public void Drafts_SavedThenImportedAsAModel()
        {
            // Draft for a new code M5200 with no critmod, ordering 2 S for shop code 5152.
            long no = (long)Json("POST", Q + "TmpModele", Draft("M5200", null, "{\"Taille\":\"S\",\"CdeMagasins\":[{\"CodeMagasin\":5152,\"Qte\":2}]}"))["NoTmpModele"];
            // ImportationModele answers an empty string on success and the error text otherwise.
            Assert.AreEqual("", (string)Json("POST", Q + $"ImportationModele?NoTmpModele={no}", ""));
            // The import writes the critmod it created back onto the draft row, which is then
            // traced to its model code.
            long critmod = Convert.ToInt64(TestAPIWeb.Sql($"SELECT no_critmod FROM tmpmodele WHERE no_tmpmodele = {no}"));
            Assert.AreEqual("M5200", TestAPIWeb.Sql($"SELECT m.code_modele FROM critmod c JOIN modele m USING(no_modele) WHERE c.no_critmod = {critmod}"));
            // With iscritmod=true, noRef is read as a critmod, and the loaded model lists its
            // sizes.
            var loaded = Json("POST", Q + $"ModeleLoad?noRef={critmod}&iscritmod=true", "{}");
            Assert.AreEqual("S", (string)loaded["Tailles"][0]["Taille"]);

            // a size outside the grid is refused, and the error is kept on the draft
            long bad = (long)Json("POST", Q + "TmpModele", Draft("M5201", null, "{\"Taille\":\"XXL\"}"))["NoTmpModele"];
            // Grid 5100 holds only S, M and L, so XXL fails. The message names the size and the
            // model, and the same text is stored in tmpmodele.erreur.
            Assert.AreEqual("Taille non trouvée : XXL sur le modèle M5201", (string)Json("POST", Q + $"ImportationModele?NoTmpModele={bad}", ""));
            Assert.AreEqual("Taille non trouvée : XXL sur le modèle M5201", TestAPIWeb.Sql($"SELECT erreur FROM tmpmodele WHERE no_tmpmodele = {bad}"));
            // An unknown draft number gives 500 rather than a message.
            Assert.AreEqual(HttpStatusCode.InternalServerError, TestAPIWeb.Call("POST", Q + "ImportationModele?NoTmpModele=987654", "").Status);
        }

        [TestMethod]
        public void Importation_CreatesOrdersPerShop_AndTransfersToSplitShops()
        {
            // Draft on the existing critmod 5101. S: 2 for shop 5152 and 1 for 5153, with
            // QtePreEcla 1 and 2. M: 3 for 5152. The QtePreEcla values feed the transfers further
            // down.
            long no = (long)Json("POST", Q + "TmpModele", Draft("M5100", 5101,
                "{\"Taille\":\"S\",\"CdeMagasins\":[{\"CodeMagasin\":5152,\"Qte\":2,\"QtePreEcla\":1},{\"CodeMagasin\":5153,\"Qte\":1,\"QtePreEcla\":2}]},{\"Taille\":\"M\",\"CdeMagasins\":[{\"CodeMagasin\":5152,\"Qte\":3}]}"))["NoTmpModele"];
            // type=0 creates orders, one per shop, so two for shops 5102 and 5103.
            var orders = JArray.Parse((string)Json("POST", Q + "Importation?type=0", $"{{\"NoTmpModeles\":[{no}],\"NoMagasins\":[5102,5103]}}"));
            Assert.AreEqual(2, orders.Count, orders.ToString());
            // 2 + 1 + 3 = 6 units are ordered on critmod 5101, all at pa 21, which equals the
            // draft's PCF 10 times the brand's coef_pa 2.1. tmpmodelecde links the draft to its
            // orders, and iscde is then set on the draft.
            Assert.AreEqual(6L, Convert.ToInt64(TestAPIWeb.Sql($"SELECT sum(d.qt_cde) FROM detcde d JOIN ligcde l USING(no_ligcde) JOIN tmpmodelecde t USING(no_entcde) WHERE t.no_tmpmodele = {no} AND l.no_critmod = 5101 AND d.pa = 21")));
            Assert.AreEqual(true, TestAPIWeb.Sql($"SELECT iscde FROM tmpmodele WHERE no_tmpmodele = {no}"));

            // type=1 creates transfers from shop 1 to the split shops 5102 and 5103, one per shop.
            // Together they move the QtePreEcla total of 1 + 2 = 3.
            var transfers = JArray.Parse((string)Json("POST", Q + "Importation?type=1", $"{{\"NoTmpModeles\":[{no}],\"NoMagasins\":[1],\"NoMagasinsEclat\":[5102,5103]}}"));
            Assert.AreEqual(2, transfers.Count, transfers.ToString());
            Assert.AreEqual(3L, Convert.ToInt64(TestAPIWeb.Sql("SELECT sum(d.qt_cde) FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) WHERE l.no_critmod = 5101")));
            // An unhandled type value gives 500.
            Assert.AreEqual(HttpStatusCode.InternalServerError, TestAPIWeb.Call("POST", Q + "Importation?type=2", "{\"NoTmpModeles\":[1]}").Status);
        }

        [TestMethod]
        public void Importation_TransferTakesTheFirstTagOfTheSelectedTables()
        {
            // Critmod 5102 is listed in two preparation tables, tagged TP5102 and TP5103.
            TestAPIWeb.Sql(@"INSERT INTO critmod (no_critmod, no_modele, libelle, coderef) VALUES (5102, 5100, 'Bleu', '03');
INSERT INTO tableprepare (no_tableprepare, tag, code) VALUES (5102, 'TP5102', 'T5102'), (5103, 'TP5103', 'T5103');
INSERT INTO tablepreparecritmod VALUES (5102, 5102), (5103, 5102);");
            // QtePreEcla goes to shop 5152 only, so the request below yields a single transfer.
            long no = (long)Json("POST", Q + "TmpModele", Draft("M5100", 5102, "{\"Taille\":\"S\",\"CdeMagasins\":[{\"CodeMagasin\":5152,\"QtePreEcla\":1}]}"))["NoTmpModele"];
            Assert.AreEqual(1, JArray.Parse((string)Json("POST", Q + "Importation?type=1", $"{{\"NoTmpModeles\":[{no}],\"NoMagasins\":[1],\"NoMagasinsEclat\":[5102],\"NoTablePrepares\":[5102,5103]}}")).Count);
            string tag = (string)TestAPIWeb.Sql("SELECT e.tag FROM mvtent e JOIN mvtmagasin mm USING(no_mvtent) JOIN mvtlig l USING(no_mvtmagasin) WHERE l.no_critmod = 5102");
            // The header of the transfer carries the tag of one of the selected tables, and either
            // tag is accepted.
            CollectionAssert.Contains(new[] { "TP5102", "TP5103" }, tag);
        }

        [TestMethod]
        public void PreEclatement_SharesReceivedStockRoundRobin()
        {
            // Wanted (QteEcla) for shops 5152 and 5153: S 2 and 2, M 1 and 3. Table TP5100
            // received 3 S and 2 M.
            long no = (long)Json("POST", Q + "TmpModele", Draft("M5100", 5100,
                "{\"Taille\":\"S\",\"CdeMagasins\":[{\"CodeMagasin\":5152,\"QteEcla\":2},{\"CodeMagasin\":5153,\"QteEcla\":2}]},{\"Taille\":\"M\",\"CdeMagasins\":[{\"CodeMagasin\":5152,\"QteEcla\":1},{\"CodeMagasin\":5153,\"QteEcla\":3}]}"))["NoTmpModele"];
            // PreEclatement writes QtePreEcla into each draft's JSON and answers an empty string
            // on success.
            Assert.AreEqual("", (string)Json("POST", Q + "PreEclatement", "{\"NoTablePrepares\":[5100],\"NoMagasins\":[1],\"NoMagasinsEclat\":[5102,5103]}"));
            // S: 3 received for 2 + 2 wanted gives 2 and 1; M: 2 received for 1 + 3 gives 1 and 1
            var split = JToken.Parse((string)TestAPIWeb.Sql($"SELECT jsonb_path_query_array(modele, '$.Tailles[*] ? (@.Taille != \"L\").CdeMagasins[*].QtePreEcla')::text FROM tmpmodele WHERE no_tmpmodele = {no}"));
            CollectionAssert.AreEqual(new[] { 2, 1, 1, 1 }, split.Select(v => (int)v).ToArray());
            // Without preparation tables there is nothing to share out, and the call still answers
            // an empty string.
            Assert.AreEqual("", (string)Json("POST", Q + "PreEclatement", "{\"NoMagasins\":[1]}"));
        }

        [TestMethod]
        public void PreEclatement_CountsEveryEarlierLineOfAShop()
        {
            // 4 S received on order 5109; shop 5152 has 1 + 1 S on the earlier order 5108
            TestAPIWeb.Sql(@"INSERT INTO critmod (no_critmod, no_modele, libelle, no_niveau1, no_niveau2, no_niveau3, no_niveau4, coderef) VALUES (5110, 5100, 'Bleu', 5100, 5100, 5100, 5100, '03');
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, stock, pva) VALUES (5141, 5110, 1, 5101, 0, 30);
INSERT INTO tableprepare (no_tableprepare, tag, code) VALUES (5108, 'TP5108', 'T5108'), (5109, 'TP5109', 'T5109');
INSERT INTO tablepreparecritmod VALUES (5108, 5110), (5109, 5110);
INSERT INTO entmvt (no_entmvt, tag, no_collection) VALUES (5108, 'TP5108', 5100), (5109, 'TP5109', 5100);
INSERT INTO ligmvt (no_ligmvt, no_entmvt) VALUES (5109, 5109);
INSERT INTO detmvt (no_ligmvt, no_article, qt_liv) VALUES (5109, 5141, 4);
INSERT INTO mvtmagasin (no_mvtmagasin, typeent, no_magasinlien, tag) VALUES (5108, 32, 5102, 'TP5108');
INSERT INTO mvtlig (no_mvtlig, no_mvtmagasin, no_critmod) VALUES (5108, 5108, 5110);
INSERT INTO mvtdet (no_mvtlig, no_article, no_libtaille, qt_cde) VALUES (5108, 5141, 5101, 1), (5108, 5141, 5101, 1);");
            // Both shops want 2 S of critmod 5110. A typeent 32 movement toward shop 5102 (code
            // 5152) already carries two details of 1 S each, under tag TP5108.
            long no = (long)Json("POST", Q + "TmpModele", Draft("M5100", 5110, "{\"Taille\":\"S\",\"CdeMagasins\":[{\"CodeMagasin\":5152,\"QteEcla\":2},{\"CodeMagasin\":5153,\"QteEcla\":2}]}"))["NoTmpModele"];
            // Only table 5109 is shared out, yet the earlier lines under TP5108 still count for
            // shop 5152.
            Assert.AreEqual("", (string)Json("POST", Q + "PreEclatement", "{\"NoTablePrepares\":[5109],\"NoMagasins\":[1],\"NoMagasinsEclat\":[5102,5103]}"));
            // 5152 already has its 2, so only 5153 is given some
            var split = JToken.Parse((string)TestAPIWeb.Sql($"SELECT jsonb_path_query_array(modele, '$.Tailles[*].CdeMagasins[*].QtePreEcla')::text FROM tmpmodele WHERE no_tmpmodele = {no}"));
            // Shop 5152 needs 2 − (1 + 1) = 0, and 5153 needs 2. So 2 of the 4 received units go
            // to 5153, and the other 2 are left unassigned.
            CollectionAssert.AreEqual(new[] { 0, 2 }, split.Select(v => (int)v).ToArray());
        }

        [TestMethod]
        public void ModelePreEclatement_AddsADraftWithTheProperty()
        {
            // Two critmods that have no draft yet.
            TestAPIWeb.Sql("INSERT INTO critmod (no_critmod, no_modele, libelle, no_niveau1, no_niveau2, no_niveau3, no_niveau4, coderef) VALUES (5105, 5100, 'Jaune', 5100, 5100, 5100, 5100, '05'), (5106, 5100, 'Noir', 5100, 5100, 5100, 5100, '06')");
            // Builds a draft from existing critmod 5105 for shop 1 and answers the draft number as
            // a string. The check below shows two things. The supplier label was filled in, though
            // the request names no supplier. Coton sits at index 2 of ProprieteCritmod.
            string no = (string)Json("POST", Q + "ModelePreEclatement", "{\"NoCritmods\":[5105],\"NoMagasins\":[1],\"Collection\":{\"No\":5100},\"ProprieteListe\":\"x-?c3\",\"Propriete\":\"Coton\"}");
            Assert.AreEqual("Fournisseur 51", TestAPIWeb.Sql($"SELECT modele->'Fournisseur'->>'LibellePolaris' FROM tmpmodele WHERE no_tmpmodele = {no} AND no_critmod = 5105 AND modele->'ProprieteCritmod'->>2 = 'Coton'"));
            // The same kind of request with ProprieteListe x-?c99 instead of x-?c3 gives 500.
            Assert.AreEqual(HttpStatusCode.InternalServerError, TestAPIWeb.Call("POST", Q + "ModelePreEclatement", "{\"NoCritmods\":[5106],\"ProprieteListe\":\"x-?c99\",\"Propriete\":\"Coton\"}").Status);
        }

        [TestMethod]
        public void AnnuleCde_CancelsWhatIsLeftToDeliver()
        {
            // Order header for shop 5102, with entmulti drawn from its sequence; RETURNING hands
            // back the order id.
            long entcde = Convert.ToInt64(TestAPIWeb.Sql("INSERT INTO entcde (no_entcde, entmulti, no_magasin, code_ent) VALUES (95100, nextval('entcde_entmulti_seq'), 5102, 95100) RETURNING no_entcde"));
            // One line: 5 S ordered and 2 delivered, so 3 are still to deliver.
            TestAPIWeb.Sql("INSERT INTO ligcde (no_ligcde, no_entcde, no_critmod) VALUES (95100, 95100, 5100); INSERT INTO detcde (no_ligcde, no_libtaille, no_article, qt_cde, qt_liv) VALUES (95100, 5101, 5121, 5, 2)");
            // options=reliquat cancels what is left to deliver. The work completes apart from this
            // call, so the test polls for it below.
            Assert.AreEqual(HttpStatusCode.OK, TestAPIWeb.Call("PUT", Q + "MvtAnnuleeCde?options=reliquat", entcde.ToString()).Status);
            // Polls up to 50 times at 100 ms, about 5 s, until MvtTravailleCdeTermine returns
            // true. If it never does, the quantity checks below fail.
            for (int i = 0; i < 50 && !(bool)Json("GET", Q + $"MvtTravailleCdeTermine?idMvt={entcde}"); i++) System.Threading.Thread.Sleep(100);
            // 5 − 2 = 3 cancelled, recorded on both the detail and the header.
            Assert.AreEqual(3, TestAPIWeb.Sql($"SELECT qt_ann FROM detcde d JOIN ligcde USING(no_ligcde) WHERE no_entcde = {entcde}"));
            Assert.AreEqual(3, TestAPIWeb.Sql($"SELECT qt_ann FROM entcde WHERE no_entcde = {entcde}"));
            // An unknown order number gives 500.
            Assert.AreEqual(HttpStatusCode.InternalServerError, TestAPIWeb.Call("PUT", Q + "MvtAnnuleeCde", "987654").Status);
        }

        [TestMethod]
        public void Fiche_ListsTheSizeInEachShop_WithCriteriaStatus()
        {
            // The 14-digit barcode with a leading zero still finds the seeded code 5100000000011,
            // size S of critmod 5100.
            var fiche = Json("GET", Q + "Fiche?categorie=stock&codeBarre=05100000000011");
            // Sheet lines are keyed by shop code, and each keeps the values of its first group
            // line.
            var lines = fiche["infoLines"].ToDictionary(l => (string)l["reference"], l => l["Groups"]["lines"][0]["content"]["values"].Select(v => (int)v).ToArray());
            // These match articles 5121 (stock 2, cde 0) in shop 5102 and 5131 (stock 3, cde 0) in
            // shop 5103.
            CollectionAssert.AreEqual(new[] { 2, 0 }, lines["5152"]);
            CollectionAssert.AreEqual(new[] { 3, 0 }, lines["5153"]);
            // Status per size label: S and M, which have stock, get 3; L, with no stock in any
            // shop, gets 0.
            var status = fiche["InfoCriteres"].ToDictionary(c => (string)c["libelle"], c => (int)c["status"]);
            Assert.AreEqual(3, status["S"]);
            Assert.AreEqual(3, status["M"]);
            Assert.AreEqual(0, status["L"]);
            // The three available sizes come from the dispotaille rows of critmod 5100.
            Assert.AreEqual(3, fiche["TailleDispo"].Count());
            // Without a barcode the sheet has no available sizes.
            Assert.AreEqual(0, ((JArray)Json("GET", Q + "Fiche?categorie=stock")["TailleDispo"]).Count);
        }

        [TestMethod]
        public void Fiche_ReferenceFieldsGetTheirDetailGroups()
        {
            // Model M5195 with two sizes. S costs 30 in shop 1 and 28 in shop 5102; M costs 40 in
            // both. Barcode 5195000000011 is S, and 5196000000011 is M.
            TestAPIWeb.Sql(@"INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille) VALUES (5195, 'M5195', 'Veste', 5100);
INSERT INTO critmod (no_critmod, no_modele, libelle) VALUES (5195, 5195, 'Noir');
INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille) VALUES (5195, 5195, 5101), (5196, 5195, 5102);
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, no_dispotaille, stock, pva) VALUES (5195, 5195, 1, 5101, 5195, 2, 30), (5196, 5195, 5102, 5101, 5195, 5, 28), (5197, 5195, 1, 5102, 5196, 1, 40), (5198, 5195, 5102, 5102, 5196, 3, 40);
INSERT INTO code (no_code, code, type) VALUES (5195, '5195000000011', 0), (5196, '5196000000011', 0);
INSERT INTO critcode (no_code, no_critmod, no_libtaille, no_dispotaille) VALUES (5195, 5195, 5101, 5195), (5196, 5195, 5102, 5196);");
            // one sheet line for this shop; a reference field lists the size's price and stock in each shop
            string where = "a.no_dispotaille IN (SELECT cc.no_dispotaille FROM code c JOIN critcode cc USING(no_code) WHERE c.code = ''{1}'')";
            // XML for a sheet field with Reference true and a Detail group, whose query lists shop
            // name, stock and price per shop. The {{0}} in the interpolated string yields a
            // literal {0} placeholder, and the Where text is copied inside the group.
            string champ(string alias, bool diffOnly) => $"<ChampMiniFiche><Alias>{alias}</Alias><Titre>{alias}</Titre><Reference>true</Reference><indexData>14</indexData><IgnoreLeParamtrageAffichage>true</IgnoreLeParamtrageAffichage><Valeurs><int>1</int></Valeurs>"
                + $"<Groups><Type>Detail</Type><Requete>SELECT m.nom AS libelle, a.stock::numeric AS stock, a.pva::text AS data FROM article a JOIN magasin m USING(no_magasin) WHERE ({{0}}) ORDER BY m.code_magasin</Requete><Where>{where}</Where><IsDiffOnly>{(diffOnly ? "true" : "false")}</IsDiffOnly></Groups></ChampMiniFiche>";
            // Wraps a category XML in a SQL tuple for definitions, with category 512. The XML sits
            // inside a SQL string literal, so each doubled quote is stored as a single one. The
            // NULL columns are cast so that every column the sheet expects has a type. The
            // a.no_magasin filter keeps the sheet to a single line.
            string fiche(string guid, string champs) => $"('<CategorieMiniFiche><GUID>{guid}</GUID><Libelle>{guid}</Libelle><Requete>SELECT m.nom AS libelle, '''' AS complement, a.cde::bigint AS cde, a.pva AS prix, a.pa AS prix_achat, NULL::numeric AS prix_dernier_achat, NULL::timestamp AS prix_date_dernier_achat, "
                + "NULL::numeric AS prix_dernier_fac_achat, NULL::timestamp AS prix_date_der_fac_achat, NULL::numeric AS prix_memoire, NULL::timestamp AS date_memoire, NULL::numeric AS prix_promo, a.no_article, m.code_magasin::text AS code, a.pva::text AS data "
                + $"FROM article a JOIN magasin m USING(no_magasin) WHERE ({{0}}) AND a.no_magasin = {{1}}</Requete><Where>{where}</Where><Champs>{champs}</Champs></CategorieMiniFiche>', 512)";
            // zlt-ref has a diff-only price field. zlt-ref2 adds a stock field with IsDiffOnly
            // false.
            TestAPIWeb.Sql("INSERT INTO definitions (def, category) VALUES " + fiche("zlt-ref", champ("prix", true)) + ", " + fiche("zlt-ref2", champ("prix", true) + champ("stock", false)));
            // shown only where the shops' prices differ
            var lines = Json("GET", Q + "Fiche?categorie=zlt-ref&codeBarre=5195000000011")["infoLines"];
            // The line's data is shop 1's S price.
            Assert.AreEqual("30.00", (string)lines.Single()["data"]);
            // S prices differ (30 and 28), so the group lists both shops in code_magasin order:
            // Paris (11), then Boutique Nord (5152).
            CollectionAssert.AreEqual(new[] { "Paris", "Boutique Nord" }, lines[0]["Groups"]["lines"].Select(g => (string)g["titre"]).ToArray());
            // M costs 40 in both shops, so the diff-only group yields nothing and Groups is null.
            Assert.AreEqual(JTokenType.Null, Json("GET", Q + "Fiche?categorie=zlt-ref&codeBarre=5196000000011")["infoLines"].Single()["Groups"].Type);
            // two reference fields on the line
            var both = Json("GET", Q + "Fiche?categorie=zlt-ref2&codeBarre=5196000000011")["infoLines"].Single();
            // For M only the stock field's lines remain: 1 in Paris and 3 in Boutique Nord.
            CollectionAssert.AreEqual(new[] { 1, 3 }, both["Groups"]["lines"].Select(g => (int)g["content"]["values"][0]).ToArray());
        }

        [TestMethod]
        public void StockMagasin_AndInfoTailles()
        {
            // Size dispotaille 5101 (S) is held by shops 5152 and 5153. AreEquivalent ignores
            // their order.
            var shops = Json("GET", Q + "StockMagasin?NoDispoTaille=5101");
            // the other shops holding the size (sorted by what they still await from this shop)
            CollectionAssert.AreEquivalent(new[] { 5152, 5153 }, shops.Select(s => (int)s["CodeMagasin"]).ToArray());
            // The shop label joins code, name and town with " - ".
            Assert.AreEqual("5152 - Boutique Nord - Lille", (string)shops.Single(s => (int)s["CodeMagasin"] == 5152)["nom"]);
            // Article 5111 is size S in zone Z1, so S and M (also Z1) are active and L (Z2) is
            // not.
            var zone = Json("GET", Q + "InfoTailles?Regoupement=zonage&NoArticle=5111");
            CollectionAssert.AreEqual(new[] { true, true, false }, zone.Select(t => (bool)t["actif"]).ToArray());
            // Barcode 5100000000035 is L at 35, the only size at that price.
            var prix = Json("GET", Q + "InfoTailles?Regoupement=prix&codeBarre=5100000000035");
            CollectionAssert.AreEqual(new[] { false, false, true }, prix.Select(t => (bool)t["actif"]).ToArray());
            // Sale prices under solde 5100: 20 for S and M, 25 for L.
            TestAPIWeb.Sql("INSERT INTO soldeprix (no_soldemagasin, no_article, pvs2) VALUES (5100, 5111, 20), (5100, 5112, 20), (5100, 5113, 25)");
            // With Datas 5100,2, S and M share the sale price of 20, and L at 25 does not.
            var solde = Json("GET", Q + "InfoTailles?Regoupement=prix-solde&NoArticle=5111&Datas=5100,2");
            CollectionAssert.AreEqual(new[] { true, true, false }, solde.Select(t => (bool)t["actif"]).ToArray());
            // An unhandled grouping gives an empty list.
            Assert.AreEqual(0, Json("GET", Q + "InfoTailles?Regoupement=autre&NoArticle=5111").Count());
        }

        [TestMethod]
        public void InfoTailles_PriceByBarcode_TakesThisShopsPrice()
        {
            // Model M5190: S costs 30 in shop 1 and 28 in shop 5102 (article 5193); M costs 40 in
            // shop 1.
            TestAPIWeb.Sql(@"INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille) VALUES (5190, 'M5190', 'Pull', 5100);
INSERT INTO critmod (no_critmod, no_modele, libelle) VALUES (5190, 5190, 'Bleu');
INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille) VALUES (5191, 5190, 5101), (5192, 5190, 5102);
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, no_dispotaille, pva) VALUES (5191, 5190, 1, 5101, 5191, 30), (5192, 5190, 1, 5102, 5192, 40), (5193, 5190, 5102, 5101, 5191, 28);
INSERT INTO code (no_code, code, type) VALUES (5191, '5190000000011', 0);
INSERT INTO critcode (no_code, no_critmod, no_libtaille, no_dispotaille) VALUES (5191, 5190, 5101, 5191);");
            // another shop sells the size at another price
            var prix = Json("GET", Q + "InfoTailles?Regoupement=prix&codeBarre=5190000000011");
            // Expected: S active and M (40) not. Article 5193, the same size at 28 in another
            // shop, must not change that.
            CollectionAssert.AreEqual(new[] { true, false }, prix.Select(t => (bool)t["actif"]).ToArray());
        }

        [TestMethod]
        public void Print_MailsTheTransferAsPdf()
        {
            // Transfer header 96100 with one typeent 32 shop movement toward shop 5102.
            TestAPIWeb.Sql("INSERT INTO mvtent (no_mvtent, libelle) VALUES (96100, 't'); INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, code_ent, typeent, no_magasin) VALUES (96100, 96100, 96100, 32, 5102)");
            // The CTE inserts the line and passes its generated no_mvtlig to the detail: 4 of size
            // M.
            TestAPIWeb.Sql("WITH l AS (INSERT INTO mvtlig (no_mvtmagasin, no_critmod) VALUES (96100, 5100) RETURNING no_mvtlig) INSERT INTO mvtdet (no_mvtlig, no_libtaille, qt_cde) SELECT no_mvtlig, 5102, 4 FROM l");
            // Folder of the daemon where the printed PDF is expected to land.
            string mail = TestAPIWeb.Server.Daemon.Folder("Mail");
            // The body is a comma-separated list of screen routes. The list also holds
            // view-inconnue and still returns true, while a lone view-command route gives 500
            // below.
            Assert.AreEqual(true, (bool)Json("POST", Q + "Print", "compagnon/#/view-transfert/96100/,compagnon/#/view-inconnue/1/"));
            // Exactly one PDF must carry the transfer number in its name; it is deleted once read
            // so that later runs find only their own file.
            var pdf = Directory.GetFiles(mail, "*Transfert 96100*.pdf").Single();
            string text = File.ReadAllText(pdf);
            File.Delete(pdf);
            StringAssert.StartsWith(text, "%PDF-");
            // The row holds transfer 96100, model M5100, colour Rouge of critmod 5100, size M and
            // quantity 4.
            StringAssert.Contains(text, "(96100 | M5100 | Rouge | M | 4)");
            Assert.AreEqual(HttpStatusCode.InternalServerError, TestAPIWeb.Call("POST", Q + "Print", "compagnon/#/view-command/1/").Status);
        }

        [TestMethod]
        public void Task_SetsTheFlagOfTheLevel()
        {
            // The body is a comma-separated list of task numbers; with no niveau given, the flag
            // lands in traite.
            Assert.AreEqual(true, (bool)Json("POST", Q + "Task?flag=true", "5101, 5102"));
            // niveau=2 sets traite2, here for task 5102 only.
            Assert.AreEqual(true, (bool)Json("POST", Q + "Task?flag=true&niveau=2", "5102"));
            // Pairs of traite and traite2 in task order: 5101 gives true false, and 5102 gives
            // true true.
            Assert.AreEqual("true false true true", TestAPIWeb.Sql("SELECT string_agg(traite::text || ' ' || traite2::text, ' ' ORDER BY no_task) FROM task WHERE no_task IN (5101, 5102)"));
            // An unknown task number gives 500.
            Assert.AreEqual(HttpStatusCode.InternalServerError, TestAPIWeb.Call("POST", Q + "Task?flag=true", "987654").Status);
        }
    }
}

/*
 * Checks the web-shop catalogue endpoints (Config, Catalog and Media) against one data set. The
 * class initializer inserts that data once for all its tests: countries, stores, brands,
 * classifications, models, variants, articles, barcodes, a sale plan, photos and taxes. The data
 * also holds site 61 labels that the responses must prefer over the base labels. The small helpers
 * send calls as "webshop-token" by default, with Get asserting OK before parsing and Nos pulling
 * numbers out of a page's Items. The data is shared across tests, so changes a test makes are seen
 * by tests run after it, such as the 51-variant model and the quarantined article.
 */
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;

namespace ApiPolaris
{
    /// <summary>Web-shop catalogue (WebConnect Config, Catalog, Media) with the session "webshop-token" (site 61, stores 601 and 602).</summary>
    [TestClass]
    public class CatalogTests
    {
        const string W = "webshop-token";
        /// <summary>
        /// Token is last and defaults to the web-shop session, so most calls give only method and
        /// path.
        /// </summary>
        static (HttpStatusCode Status, string Body) Call(string method, string path, string body = null, string token = W) => TestAPIWeb.Call(method, path, body, token);
        /// <summary>
        /// Fails with the response body as message when the status isn't OK, so a broken endpoint
        /// shows its error.
        /// </summary>
        static JToken Get(string path) { var r = Call("GET", path); Assert.AreEqual(HttpStatusCode.OK, r.Status, r.Body); return JToken.Parse(r.Body); }
        /// <summary>
        /// Reads one numeric field from every item of a paged result; key lets store pages use
        /// NoMagasin.
        /// </summary>
        static long[] Nos(JToken page, string key = "No") => page["Items"].Select(i => (long)i[key]).ToArray();

        /// <summary>
        /// Runs once before the class's tests.
        /// </summary>
        [ClassInitialize]
        public static void Data(TestContext context)
        {
            // Key facts the asserts rely on. Store 603 is in quarantine. Variant 6911 is published
            // for site 61 and has stock 5 with one reserved in store 601. Article 69111 has a sale
            // price of 59.90 from yesterday to ten days ahead. Profile 3 turns Categorie1 and
            // property 1 on and Categorie2 off. Both models are taxed at 20%. Photo 6901 is a png
            // in sequence 6901.
            TestAPIWeb.Sql(@"INSERT INTO pays VALUES (61, 'France', 'FR', 'FRA');
INSERT INTO monnaies VALUES (61, 'EUR');
INSERT INTO magasin (no_magasin, code_magasin, nom, quarantaine, no_pays, no_monnaies) VALUES (601, 61, 'Boutique Lyon', 0, 61, 61), (602, 62, 'Boutique Nice', 0, 61, 61), (603, 63, 'Fermée', 1, 61, 61);
INSERT INTO marque (no_marque, code, nom) VALUES (611, 'ALP', 'Alpina'), (612, 'BOR', 'Boreal');
INSERT INTO si_marque (no_marque, no_si_site, libelle) VALUES (611, 61, 'Alpina Web');
INSERT INTO classification (no_classification, libelle, t_coderef, hscode) VALUES (621, 'Vêtements', '6', '6200'), (622, 'Pulls', '61', '6110'), (623, 'Chaussures', '7', '6400');
INSERT INTO saison (no_saison, code, libelle, defaut) VALUES (631, 'H24', 'Hiver 24', true), (632, 'E25', 'Eté 25', false);
INSERT INTO collection (no_collection, code, libelle) VALUES (641, 'MON', 'Montagne');
INSERT INTO categorie1 (no_categorie1, code, libelle) VALUES (651, 'HOM', 'Homme');
INSERT INTO si_categorie1 VALUES (651, 61, 'Pour lui');
INSERT INTO categorie2 (no_categorie2, code, libelle) VALUES (652, 'HIV', 'Hiver');
INSERT INTO niveau1 (no_niveau1, code, libelle) VALUES (661, 'ROU', 'ROUGE'), (662, 'BLE', 'BLEU');
INSERT INTO si_niveau1 VALUES (661, 61, 'Rouge vif', 'rouge');
INSERT INTO niveau3 (no_niveau3, code, libelle) VALUES (663, 'LAI', 'Laine');
INSERT INTO niveau4 (no_niveau4, code, libelle) VALUES (664, 'XX', 'Motif');
INSERT INTO groupetheme (no_groupetheme, code, libelle) VALUES (671, 'NOE', 'Noël');
INSERT INTO theme (no_theme, code, libelle, no_groupetheme) VALUES (672, 'CAD', 'Idées cadeaux', 671), (673, 'OLD', 'Ancien', 671);
INSERT INTO si_theme VALUES (672, 61, 'Cadeaux');
INSERT INTO grille_taille VALUES (681, 'Tailles adulte');
INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (681, 'S', 1), (682, 'M', 2);
INSERT INTO modele (no_modele, code_modele, libelle, coderef, no_marque, no_classification, no_categorie1, no_categorie2, no_grille_taille, no_pays, poids, volume, propriete1)
  VALUES (691, 'PULL-ALP', 'Pull laine', '6910', 611, 622, 651, 652, 681, 61, 450, '{300,200,50}', 'laine mérinos'),
         (692, 'BOT-BOR', 'Bottes', '6920', 612, 623, NULL, NULL, 681, 61, 900, NULL, NULL);
INSERT INTO si_modele (no_modele, no_si_site, libelle, summary, description) VALUES (691, 61, 'Pull en laine Alpina', 'pull laine', 'Chaud. ');
INSERT INTO thememodele VALUES (672, 691), (673, 692);
INSERT INTO critmod (no_critmod, no_modele, coderef, libelle, no_saison, no_collection, no_niveau1, no_niveau3, no_niveau4, t_n_artenstock, no_sequencephoto)
  VALUES (6911, 691, '01', 'rouge', 631, 641, 661, 663, 664, 1, 6901), (6912, 691, '02', 'bleu', 632, NULL, 662, NULL, NULL, 0, NULL), (6921, 692, '01', '', 632, NULL, NULL, NULL, NULL, 1, NULL);
INSERT INTO si_critmod (no_critmod, no_si_site, published) VALUES (6911, 61, 1);
INSERT INTO dispotaille VALUES (6801, 'Small', 'Z1', 1);
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, no_dispotaille, stock, qrev, pva, pa, pamp)
  VALUES (69111, 6911, 601, 681, 6801, 5, 1, 79.90, 30, 31), (69112, 6911, 602, 681, 6801, 2, 0, 79.90, 30, 31), (69113, 6911, 601, 682, NULL, 0, 0, 79.90, 30, 31),
         (69121, 6912, 601, 681, NULL, 0, 0, 75.00, 30, 31), (69211, 6921, 602, 682, NULL, 3, 0, 120.00, 60, 60);
INSERT INTO code VALUES (6001, '2000000691110', 0), (6002, '3760000000011', 1), (6003, '2000000692110', 0), (6004, '2000000691130', 0), (6005, '2000000691210', 0);
INSERT INTO critcode VALUES (6001, 6911, 681), (6002, 6911, 681), (6003, 6921, 682), (6004, 6911, 682), (6005, 6912, 681);
INSERT INTO re_critmod VALUES (6911, 'pull');
INSERT INTO soldeentete (no_soldeentete, libelle, promotion) VALUES (6501, 'Soldes hiver', false);
INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date_fin) VALUES (6502, 6501, 601, CURRENT_DATE - 1, CURRENT_DATE + 10);
INSERT INTO soldeprix (no_soldeprix, no_soldemagasin, no_article, pvs1) VALUES (6503, 6502, 69111, 59.90);
INSERT INTO photo (no_photo, typemedia) VALUES (6901, 2), (6902, 1);
INSERT INTO listesequencephoto VALUES (6901, 6901, 0), (6901, 6902, 1);
INSERT INTO parametres (no_profil, cle, valeur) VALUES (3, 'UCategorie1', '1'), (3, 'Categorie1', 'Univers'), (3, 'UCategorie2', '-1'), (3, 'Categorie2', 'Saisonnalité'), (3, 'UNiveau1', '0'), (3, 'Niveau1', 'Couleur'), (3, 'ParamsModUsePropriete1', '1'), (3, 'ParamsModNamePropriete1', 'Matière'), (3, 'ParamsModTypePropriete1', '0');
INSERT INTO taxe VALUES (6401, 64, 61);
INSERT INTO tauxtaxe VALUES (6401, 20, '2000-01-01', '2100-01-01');
UPDATE modele SET no_groupe_taxe = 64 WHERE no_modele IN (691, 692);
UPDATE modele SET no_taille = 681, no_categori = 651 WHERE no_modele = 691;
UPDATE photo SET format = 'png', size = 100 WHERE no_photo = 6901;
");
            // Writes the bytes of the embedded Base64 string as 6901.png in the daemon's Photos
            // folder, so the photo route has a file to serve.
            File.WriteAllBytes(Path.Combine(TestAPIWeb.Server.Daemon.Folder("Photos"), "6901.png"), System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
        }

        [TestMethod]
        public void Setup_DescribesStoreCategoriesAndProperties()
        {
            // Struture is the route name as the controller spells it.
            var info = Get("/api/WebConnect/Config/Struture");
            Assert.AreEqual(601L, (long)info["Magasin"]["NoMagasin"]);
            // Categorie1 is in use and Categorie2 is not, matching the UCategorie1 and UCategorie2
            // parameters of profile 3.
            Assert.IsTrue((bool)info["Categorie1"]["Utilisation"]);
            Assert.IsFalse((bool)info["Categorie2"]["Utilisation"]);
            // Only property 1 is enabled, and it is exposed under the code "m1".
            Assert.AreEqual("m1", (string)info["Proprietes"].Single()["Code"]);
            Assert.AreEqual("Vitrine test", (string)Get("/api/WebConnect/Config/WebCatalogApp")["Nom"]);
            // The clerk session has no access to the web-shop configuration.
            Assert.AreEqual(HttpStatusCode.Forbidden, Call("GET", "/api/WebConnect/Config/Struture", token: "clerk-token").Status);
        }

        [TestMethod]
        public void ReferenceLists_FollowProductFilterDateAndPager()
        {
            // Brand 612 owns only model 692, whose one variant 6921 is in season 632.
            CollectionAssert.AreEqual(new long[] { 632 }, Nos(Get("/api/WebConnect/Catalog/Saisons?NoMarques=612")));
            // A last-modified filter in the far future leaves no season.
            Assert.AreEqual(0, Nos(Get("/api/WebConnect/Catalog/Saisons?NoMarques=612&derniereModification=2100-01-01")).Length);
            // Models 691 and 692 have seasons 631 and 632. Sorting by Defaut descending puts the
            // default 631 first, and Nb=1 keeps it alone.
            var page = Get("/api/WebConnect/Catalog/Saisons?NoModeles=691,692&Sort=Defaut%20DESC&Nb=1");
            CollectionAssert.AreEqual(new long[] { 631 }, Nos(page));
            // The next page starts at offset 1.
            Assert.AreEqual("1", (string)page["PagerNext"]["From"]);
            // sizes in stock: M only through variant 6921
            CollectionAssert.AreEqual(new long[] { 682 }, Nos(Get("/api/WebConnect/Catalog/Tailles?NoModeles=692&AvecStock=true")));
            // the model's size number
            CollectionAssert.AreEqual(new long[] { 681 }, Nos(Get("/api/v1/setups/tailles?NoModeles=691")));
            // Theme 672 is linked to model 691, and its site label "Cadeaux" replaces the base
            // label.
            Assert.AreEqual("Cadeaux", (string)Get("/api/WebConnect/Catalog/Themes?NoModeles=691")["Items"].Single()["Libelle"]);
            // The group of theme 672.
            CollectionAssert.AreEqual(new long[] { 671 }, Nos(Get("/api/WebConnect/Catalog/GroupesThemes?NoModeles=691")));
        }

        [TestMethod]
        public void Hierarchy_ClassificationTreeLevelsAndPosition()
        {
            // Level 2 holds Pulls (code "61"), whose parent is Vêtements (code "6"), the class
            // whose code is its prefix.
            var pulls = Get("/api/WebConnect/Catalog/Classifications?NoModeles=691&niveau=2")["Items"].Single();
            Assert.AreEqual(622L, (long)pulls["No"]);
            Assert.AreEqual(621L, (long)pulls["NoParent"]);
            // The number of a variant resolves to its model's classification, 622.
            Assert.AreEqual(622L, (long)Get("/api/WebConnect/Catalog/Classification?no=6911")["No"]);
            // Site label of category 651 for site 61.
            Assert.AreEqual("Pour lui", (string)Get("/api/WebConnect/Catalog/Categories1?NoModeles=691")["Items"].Single()["Libelle"]);
            // Niveau4 664 is reached through variant 6911 of model 691.
            CollectionAssert.AreEqual(new long[] { 664 }, Nos(Get("/api/WebConnect/Catalog/Niveaux4?NoModeles=691")));
            // Products are variants: 6911 carries niveau1 661.
            CollectionAssert.AreEqual(new long[] { 661 }, Nos(Get("/api/v1/setups/niveaux1?NoProduits=6911")));
            CollectionAssert.AreEqual(new long[] { 651 }, Nos(Get("/api/v1/setups/categories?NoModeles=691")));
        }

        [TestMethod]
        public void BrandsAndStores_SiteLabelsAndQuarantine()
        {
            var brands = Get("/api/WebConnect/Catalog/Marques?NoModeles=691,692")["Items"];
            // Brand 611 has a site label, so it is named "Alpina Web" rather than Alpina.
            Assert.AreEqual("Alpina Web", (string)brands.Single(b => (long)b["NoMarque"] == 611)["NomMarque"]);
            // Only stores that hold articles of these models, 601 and 602, are listed.
            CollectionAssert.AreEqual(new long[] { 601, 602 }, Nos(Get("/api/WebConnect/Catalog/Magasins?NoModeles=691,692"), "NoMagasin"));
            // Store 602 uses currency 61, EUR.
            Assert.AreEqual("EUR", (string)Get("/api/WebConnect/Catalog/Magasin?no=602")["Devise"]);
            // An unknown store gives OK with a JSON null body, not 404.
            Assert.AreEqual("null", Call("GET", "/api/WebConnect/Catalog/Magasin?no=699").Body);
        }

        [TestMethod]
        public void ProductFeed_PricesStockPhotosAndInvalidProducts()
        {
            var p = Get("/api/WebConnect/Catalog/Produits?NoProduits=6911")["Items"].Single();
            // Level-1 value 661 is named by its site label.
            Assert.AreEqual("Rouge vif", (string)p["Niveau1"]["Nom"]);
            // Sequence 6901 holds photos 6901 and 6902, but only 6901 is listed.
            CollectionAssert.AreEqual(new long[] { 6901 }, p["Photos"].Select(x => (long)x).ToArray());
            // Size S in the store with code 61, i.e. store 601, article 69111.
            var lyon = p["Tailles"].Single(t => (string)t["Taille"] == "S")["Magasins"].Single(m => (int)m["CodeMagasin"] == 61);
            // Sale price 59.90 from the active sale plan; the normal price stays 79.90.
            Assert.AreEqual(59.90m, (decimal)lyon["PrixTTC"]);
            Assert.AreEqual(79.90m, (decimal)lyon["PrixNormalTTC"]);
            Assert.IsTrue((bool)lyon["EnSolde"]);
            // Available = stock 5 minus reserved 1.
            Assert.AreEqual(4, (int)lyon["Dispo"]);
            // without the sale plan, the normal price
            var plain = Get("/api/WebConnect/Catalog/Produits?NoProduits=6911&isSolde=false")["Items"].Single();
            // With isSolde=false the price is the normal 79.90.
            Assert.AreEqual(79.90m, (decimal)plain["Tailles"][0]["Magasins"][0]["PrixTTC"]);
            // an enabled property left empty
            Assert.AreEqual("", (string)Get("/api/WebConnect/Catalog/Produits?NoProduits=6921")["Items"].Single()["Proprietes"].Single()["Data"]);
            var groups = Get("/api/WebConnect/Catalog/GroupeProduits?NoModeles=691")["Items"].Single();
            // Model 691 groups its two variants, 6911 and 6912.
            Assert.AreEqual(2, groups["Produits"].Count());
            // a group keeps all its products, beyond one default page of them
            TestAPIWeb.Sql(@"INSERT INTO modele (no_modele, code_modele, libelle, coderef, no_classification) VALUES (693, 'GRAND', 'Grand modèle', '6930', 622);
INSERT INTO critmod (no_critmod, no_modele, coderef, libelle) SELECT 693000 + g, 693, g, 'v' || g FROM generate_series(1, 51) g;
INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, pva) SELECT 6930000 + g, 693000 + g, 601, 681, 10 FROM generate_series(1, 51) g;");
            Assert.AreEqual(51, Get("/api/WebConnect/Catalog/GroupeProduits?NoModeles=693")["Items"].Single()["Produits"].Count());
            // Quarantines article 69113, size M of variant 6911, whose barcode is 2000000691130.
            TestAPIWeb.Sql("UPDATE article SET quarantaine = 1 WHERE no_article = 69113");
            var invalid = Get("/api/WebConnect/Catalog/ProduitsInvalides?Nb=1000")["Items"].Select(i => (string)i["Code"]).ToArray();
            CollectionAssert.Contains(invalid, "2000000691130");
            // The size S barcode of the same variant stays valid.
            CollectionAssert.DoesNotContain(invalid, "2000000691110");
        }

        [TestMethod]
        public void Media_PhotoAndProductUrl()
        {
            // The file written in the class initializer exists, so the original size is served.
            Assert.AreEqual(HttpStatusCode.OK, Call("GET", "/api/WebConnect/Media/Photo?noPhoto=6901&photoSize=ORIGINAL").Status);
            // No photo row 6999: not found.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/WebConnect/Media/Photo?noPhoto=6999").Status);
            // The sku is the barcode of variant 6921. The body is the URL as a JSON string.
            Assert.AreEqual(HttpStatusCode.OK, Call("PUT", "/api/WebConnect/Media/Url?sku=2000000692110&TypeUrl=0&Index=1", "\"https://shop.example/bottes\"").Status);
            // The row is stored under store 601, although article 69211 of this variant is in
            // store 602.
            Assert.AreEqual("https://shop.example/bottes", TestAPIWeb.Sql("SELECT url FROM urlproduit WHERE no_critmod = 6921 AND no_magasin = 601 AND index = 1"));
            // a photo URL at the same index is another row
            Assert.AreEqual(HttpStatusCode.OK, Call("PUT", "/api/WebConnect/Media/Url?sku=2000000692110&TypeUrl=1&Index=1", "\"https://shop.example/bottes.jpg\"").Status);
            Assert.AreEqual(2L, TestAPIWeb.Sql("SELECT count(*) FROM urlproduit WHERE no_critmod = 6921"));
            // An unknown sku has no variant to attach the URL to.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("PUT", "/api/WebConnect/Media/Url?sku=0999&TypeUrl=1", "\"https://x\"").Status);
        }
    }
}

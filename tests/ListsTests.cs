/*
 * Integration tests drive the generic list endpoints under the CommonApi Query route through
 * TestAPIWeb.Call, then check the JSON answers and, through TestAPIWeb.Sql, the rows left in the
 * database. Data seeds two companies and three shops named Zlb once for the class. Many tests then
 * add their own list or search definitions as XML rows in the definitions table and query them by
 * GUID. Calls run under the admin token unless a test passes the clerk token, or null for no
 * session, to check rights and per-profile results.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;

namespace ApiPolaris
{
    /// <summary>Generic lists (CommonApi Query): browse, health, search, options, quarantine, write, params, export, logs, selection.</summary>
    [TestClass]
    public class ListsTests
    {
        /// <summary>
        /// Route prefix that Call puts in front of every relative path below.
        /// </summary>
        const string Q = "/api/CommonApi/Query/";
        /// <summary>
        /// The shop list's GUID, already URL-encoded with its braces as %7B and %7D, so it can be
        /// pasted straight into query strings.
        /// </summary>
        const string Shops = "%7B7A1D2C40-5B1E-4F0A-9C11-3E6A0B1C0001%7D";

        /// <summary>
        /// Tuple of status and raw body; the admin token is the default, so a test must name
        /// clerk-token or null explicitly to run with fewer rights.
        /// </summary>
        static (HttpStatusCode Status, string Body) Call(string method, string path, string body = null, string token = "admin-token") => TestAPIWeb.Call(method, Q + path, body, token);
        /// <summary>
        /// Returns the query's scalar as a plain object, so callers cast it (long for count(*), int
        /// or string for columns).
        /// </summary>
        static object Sql(string sql) => TestAPIWeb.Sql(sql);

        /// <summary>
        /// Runs once before the class's tests; the rows persist for the other tests, which count on
        /// exactly three Zlb shops.
        /// </summary>
        [ClassInitialize]
        public static void Data(TestContext context)
        {
            // Company 9402 has no SIRET, address or city, which is what the health check flags;
            // 9401 is complete and must not be flagged.
            Sql("INSERT INTO societe (no_societe, nom, siret, adresse, ville) VALUES (9401, 'Zlt Holding', '11122233300011', '2 quai', 'Brest'), (9402, 'Zlt Incomplete', NULL, NULL, NULL)");
            // Two shops in Zlbville and one in Autreville, so a second search word or a city
            // filter narrows three rows to one.
            Sql("INSERT INTO magasin (no_magasin, code_magasin, nom, ville, email, no_societe) VALUES (9401, 9401, 'Zlb Alpha', 'Zlbville', 'a@zlt.test', 9401), (9402, 9402, 'Zlb Beta', 'Zlbville', '', 9401), (9403, 9403, 'Zlb Gamma', 'Autreville', '', 9401)");
        }

        [TestMethod]
        public void BrowseGivesRowsTotalsAndNextCursor()
        {
            // Nb=2 asks for pages of two rows and TI=true asks for TotalItems, which counts all
            // three matches, not just the page.
            var r = Call("GET", $"Browse?GUID={Shops}&rechercher=zlb&Nb=2&TI=true");
            Assert.AreEqual(HttpStatusCode.OK, r.Status);
            var page = JObject.Parse(r.Body);
            Assert.AreEqual(3, (int)page["TotalItems"]);
            // Datas is read by position, so the column index is looked up by its alias rather than
            // assumed.
            var nom = (int)page["Colonnes"].First(c => (string)c["Alias"] == "nom")["Index"];
            CollectionAssert.AreEqual(new[] { "Zlb Alpha", "Zlb Beta" }, page["Items"].Select(i => (string)i["Datas"][nom]).ToArray());
            // PagerNext.From is an opaque cursor; it is escaped before going back into the query
            // string, and the filter and page size are repeated with it.
            var next = JObject.Parse(Call("GET", $"Browse?GUID={Shops}&rechercher=zlb&Nb=2&From={Uri.EscapeDataString((string)page["PagerNext"]["From"])}").Body);
            CollectionAssert.AreEqual(new[] { "Zlb Gamma" }, next["Items"].Select(i => (string)i["Datas"][nom]).ToArray());
            // On the last page PagerNext is JSON null, the signal that no further page exists.
            Assert.AreEqual(JTokenType.Null, next["PagerNext"].Type);
            // several words: each further word narrows the rows
            Assert.AreEqual(1, JObject.Parse(Call("GET", $"Browse?GUID={Shops}&rechercher=zlb%20autreville").Body)["Items"].Count());
            // by number, and a list filter with its parameter
            Assert.AreEqual("Zlb Beta", (string)JObject.Parse(Call("GET", $"BrowseNo?GUID={Shops}&no=9402").Body)["Items"][0]["Datas"][nom]);
            // FiltreGUID names a filter of the list and FiltreParams gives its value; only the
            // Autreville shop matches.
            Assert.AreEqual(1, JObject.Parse(Call("GET", $"BrowseSansTotal?GUID={Shops}&FiltreGUID=ville&FiltreParams=autreville").Body)["Items"].Count());
            // a static filter chosen by the user (JSON of values by column)
            var f = Uri.EscapeDataString("filtresstatique|{\"m.ville\":[\"Autreville\"]}");
            // The value is a prefix, a pipe, then a JSON object mapping each SQL column to its
            // allowed values.
            Assert.AreEqual(1, JObject.Parse(Call("GET", $"Browse?GUID={Shops}&rechercher=zlb&FiltreParams={f}").Body)["Items"].Count());
            // an unknown list gives an empty page
            Assert.AreEqual(0, JObject.Parse(Call("GET", "Browse?GUID=%7Binconnue%7D").Body)["Items"].Count());
        }

        [TestMethod]
        public void BrowseOfPageSizeZeroGivesAllRows()
        {
            // Nb=0 means no page size at all: every match comes back in one page rather than none.
            Assert.AreEqual(3, JObject.Parse(Call("GET", $"Browse?GUID={Shops}&rechercher=zlb&Nb=0").Body)["Items"].Count());
            // A definition with NbPage 0 and no Nb in the request must also give all rows;
            // category 128 is the one used here for list definitions, and the query keeps the {0}
            // and {3} slots the other definitions carry.
            Sql("INSERT INTO definitions (def, category) VALUES ('<CategorieBrowse><GUID>{zlt-tout}</GUID><Libelle>Tout</Libelle><Requete>SELECT m.no_magasin AS no, m.nom FROM magasin m WHERE ({0}) AND ({3}) AND m.no_magasin BETWEEN 9401 AND 9403</Requete><AliasNo>no</AliasNo><SqlNo>m.no_magasin</SqlNo><NbPage>0</NbPage><Colonnes><ColonneBrowse><Alias>nom</Alias><Sql>m.nom</Sql></ColonneBrowse></Colonnes></CategorieBrowse>', 128)");
            // Only the three seeded shops fall inside the BETWEEN bounds, so the count is exact.
            Assert.AreEqual(3, JObject.Parse(Call("GET", "Browse?GUID=%7Bzlt-tout%7D").Body)["Items"].Count());
        }

        [TestMethod]
        public void BrowseDateWordFiltersOnlyItsOwnWord()
        {
            // Inline VALUES rows: alpha and beta share 2024-05-12, gamma is on 2024-06-01; the
            // search clause compares names with {0} and the day with {3}.
            Sql("INSERT INTO definitions (def, category) VALUES ('<CategorieBrowse><GUID>{zlt-jours}</GUID><Libelle>Jours</Libelle><Requete>SELECT v.no, v.nom FROM (VALUES (1, ''alpha'', date ''2024-05-12''), (2, ''beta'', date ''2024-05-12''), (3, ''gamma'', date ''2024-06-01'')) v(no, nom, jour) WHERE ({0}) AND ({3})</Requete><WhereRecherche>v.nom LIKE ''%{0}%'' OR v.jour::text = ''{3}''</WhereRecherche><WhereSousRecherche>v.nom LIKE ''%{0}%'' OR v.jour::text = ''{3}''</WhereSousRecherche><AliasNo>no</AliasNo><SqlNo>v.no</SqlNo><Colonnes><ColonneBrowse><Alias>nom</Alias><Sql>v.nom</Sql></ColonneBrowse></Colonnes></CategorieBrowse>', 128)");
            // The date word 12/05/2024 matches alpha and beta by day, and the word beta then
            // narrows those two to one, so the date may not be matched against the other word.
            var page = JObject.Parse(Call("GET", "Browse?GUID=%7Bzlt-jours%7D&rechercher=12/05/2024%20beta&Nb=10").Body);
            // The definition has a single column, so index 0 is the name.
            CollectionAssert.AreEqual(new[] { "beta" }, page["Items"].Select(i => (string)i["Datas"][0]).ToArray());
        }

        [TestMethod]
        public void BrowseKeepsLinkedNumbersThatRepeatOrAreEmpty()
        {
            // Three linked-number columns: lien and lien2 repeat the row number, vide is always
            // NULL, so neither a duplicate nor an empty linked value may drop a row.
            Sql("INSERT INTO definitions (def, category) VALUES ('<CategorieBrowse><GUID>{zlt-liens}</GUID><Libelle>Liens</Libelle><Requete>SELECT m.no_magasin AS no, m.nom, m.no_magasin AS lien, m.no_magasin AS lien2, NULL::int AS vide FROM magasin m WHERE ({0}) AND ({3}) AND m.no_magasin BETWEEN 9401 AND 9403</Requete><AliasNo>no</AliasNo><SqlNo>m.no_magasin</SqlNo><Tor><TorBrowse><AliasNo>lien</AliasNo></TorBrowse><TorBrowse><AliasNo>lien2</AliasNo></TorBrowse><TorBrowse><AliasNo>vide</AliasNo></TorBrowse></Tor><Colonnes><ColonneBrowse><Alias>nom</Alias><Sql>m.nom</Sql></ColonneBrowse></Colonnes></CategorieBrowse>', 128)");
            var items = JObject.Parse(Call("GET", "Browse?GUID=%7Bzlt-liens%7D&Nb=10").Body)["Items"];
            CollectionAssert.AreEqual(new[] { "Zlb Alpha", "Zlb Beta", "Zlb Gamma" }, items.Select(i => (string)i["Datas"][0]).ToArray());
            // Row 1 is Zlb Beta; its Champ object maps the key 9402 to the number 9402.
            Assert.AreEqual(9402L, (long)items[1]["Champ"]["9402"]);
        }

        [TestMethod]
        public void BrowseErrorIsAnErrorNotAnEmptyPage()
        {
            // The query names a column that magasin lacks, so the SQL fails at run time.
            Sql("INSERT INTO definitions (def, category) VALUES ('<CategorieBrowse><GUID>{zlt-casse}</GUID><Libelle>Casse</Libelle><Requete>SELECT m.no_magasin AS no, m.colonne_absente AS nom FROM magasin m WHERE ({0}) AND ({3})</Requete><AliasNo>no</AliasNo><SqlNo>m.no_magasin</SqlNo><Colonnes><ColonneBrowse><Alias>nom</Alias><Sql>m.nom</Sql></ColonneBrowse></Colonnes></CategorieBrowse>', 128)");
            // A failing query must surface as HTTP 500, not as an empty Items list that would look
            // like no matches.
            Assert.AreEqual(HttpStatusCode.InternalServerError, Call("GET", "Browse?GUID=%7Bzlt-casse%7D&Nb=10").Status);
        }

        [TestMethod]
        public void NewerBrowseCancelsTheOlderOne()
        {
            // pg_sleep(2) in a subquery holds the browse open for about two seconds.
            Sql("INSERT INTO definitions (def, category) VALUES ('<CategorieBrowse><GUID>{zlt-lente}</GUID><Libelle>Lente</Libelle><Requete>SELECT m.no_magasin AS no, m.nom, (SELECT 1 FROM pg_sleep(2)) AS attente FROM magasin m WHERE ({0}) AND ({3}) AND m.no_magasin = 9401</Requete><AliasNo>no</AliasNo><SqlNo>m.no_magasin</SqlNo><Colonnes><ColonneBrowse><Alias>nom</Alias><Sql>m.nom</Sql></ColonneBrowse></Colonnes></CategorieBrowse>', 128)");
            // The first browse runs on another thread so a second one can start while it is still
            // waiting.
            var first = Task.Run(() => Call("GET", "Browse?GUID=%7Bzlt-lente%7D&Nb=10"));
            // 700 ms is well under the two-second sleep, so the first query is still running when
            // the second arrives.
            Thread.Sleep(700);
            var second = Call("GET", "Browse?GUID=%7Bzlt-lente%7D&Nb=10");
            // The older request of the same list ends with 409 Conflict; the newer one completes
            // normally.
            Assert.AreEqual(HttpStatusCode.Conflict, first.Result.Status);
            Assert.AreEqual(HttpStatusCode.OK, second.Status);
            Assert.AreEqual("Zlb Alpha", (string)JObject.Parse(second.Body)["Items"][0]["Datas"][0]);
            var third = Task.Run(() => Call("GET", "Browse?GUID=%7Bzlt-lente%7D&Nb=10"));
            Thread.Sleep(700);
            // CancelBrowseGUID answers "1" here, with one browse of that list in flight.
            Assert.AreEqual("1", Call("POST", "CancelBrowseGUID?GUID=%7Bzlt-lente%7D", "").Body);
            Assert.AreEqual(HttpStatusCode.Conflict, third.Result.Status);
        }

        [TestMethod]
        public void HealthCheckListsTheShopIdThenTheAlerts()
        {
            // etatdesante is a built-in list GUID, written without braces.
            var page = JObject.Parse(Call("GET", "Browse?GUID=etatdesante").Body);
            var rows = page["Items"].Select(i => i["Datas"]).ToList();
            // The first row always carries the shop identifier, before any alert.
            Assert.AreEqual("Identifiant magasin", (string)rows[0][1]);
            // Each row is message, kind, level; the incomplete company must appear as missing
            // information with level danger.
            Assert.IsTrue(rows.Any(d => (string)d[1] == "Informations manquantes" && ((string)d[0]).Contains("Zlt Incomplete") && (string)d[2] == "danger"));
            Assert.IsFalse(rows.Any(d => ((string)d[0]).Contains("Zlt Holding")));
            // without the profile kind, the company check is not made
            Assert.IsFalse(JObject.Parse(Call("GET", "Browse?GUID=etatdesante", token: "clerk-token").Body)["Items"].Any(i => (string)i["Datas"][1] == "Informations manquantes"));
        }

        [TestMethod]
        public void QuickSearchGivesItemsByCategory()
        {
            // The unknown category is ignored and societe finds nothing for these words, so only
            // the shop category is returned.
            var found = JArray.Parse(Call("GET", "Recherche?typeRecherche=magasin,societe,inconnue&rechercher=zlb%20beta").Body);
            Assert.AreEqual(1, found.Count);
            Assert.AreEqual("Magasins", (string)found[0]["Categorie"]);
            // CodeBarre carries the shop code, which equals the number in the seeded rows.
            Assert.AreEqual("9402", (string)found[0]["TrouverElements"][0]["CodeBarre"]);
            CollectionAssert.AreEqual(new[] { "Zlb Beta", "Zlbville" }, found[0]["TrouverElements"][0]["Datas"].Select(d => (string)d).ToArray());
            // A numeric word finds the shop by its number.
            Assert.AreEqual("9403", (string)JArray.Parse(Call("GET", "Recherche?typeRecherche=magasin&rechercher=9403").Body)[0]["TrouverElements"][0]["No"]);
        }

        [TestMethod]
        public void QuickSearchKeepsTheTextOfEachCategory()
        {
            // Category 256 holds search definitions; OneSearch marks this one, and nom is shown
            // under ClassEx Nom.
            Sql("INSERT INTO definitions (def, category) VALUES ('<CategorieRecherche><GUID>zlt-une</GUID><Libelle>Une</Libelle><OneSearch>true</OneSearch><Requete>SELECT m.no_magasin::text AS no, COALESCE(m.nom, '''') AS nom FROM magasin m WHERE ({0})</Requete><Where>lower(m.nom) LIKE ''%{0}%''</Where><AliasNo>no</AliasNo><Champs><ChampRecherche><Alias>nom</Alias><ClassEx>Nom</ClassEx></ChampRecherche></Champs></CategorieRecherche>', 256)");
            var found = JArray.Parse(Call("GET", "Recherche?typeRecherche=zlt-une,magasin&rechercher=zlb%20beta").Body);
            // Categories come back in the order they were requested.
            CollectionAssert.AreEqual(new[] { "Une", "Magasins" }, found.Select(f => (string)f["Categorie"]).ToArray());
            // The shop category still finds Zlb Beta after the OneSearch category, so it got the
            // full search text too.
            Assert.AreEqual("9402", (string)found[1]["TrouverElements"][0]["No"]);
        }

        [TestMethod]
        public void OptionsAreKeptByProfileWithTheDefaultForOthers()
        {
            // A GUID that names no list: options are stored per GUID whether or not a list exists.
            const string g = "%7Bzlt-options%7D";
            // %2B encodes the plus sign, which would otherwise be read as a space; defaut=true
            // stores the value as the default for every profile.
            Assert.AreEqual("true", Call("PUT", $"Options?GUID={g}&options=%2Bnom,-code&defaut=true", "").Body);
            Assert.AreEqual("true", Call("PUT", $"Options?GUID={g}&options=%2Bville", "").Body);
            // Writes without defaut replace the current profile's value, so the last write wins.
            Assert.AreEqual("true", Call("PUT", $"Options?GUID={g}&options=-ville", "").Body);
            Assert.AreEqual("\"-ville\"", Call("GET", $"Options?GUID={g}").Body);
            // The clerk has no own value and falls back to the default.
            Assert.AreEqual("\"+nom,-code\"", Call("GET", $"Options?GUID={g}", token: "clerk-token").Body);
            Assert.AreEqual("\"+nom,-code\"", Call("GET", $"Options?GUID={g}&defaut=true").Body);
            // One default row plus one profile row: repeated writes for a profile update its row
            // instead of adding rows.
            Assert.AreEqual(2L, Sql("SELECT count(*) FROM userguid WHERE guid = '{zlt-options}'"));
            // the user's order and visibility apply to the list's columns
            Call("PUT", $"Options?GUID={Shops}&options=%2Bville,-code", "");
            var cols = JObject.Parse(Call("GET", $"Browse?GUID={Shops}&rechercher=zlt").Body)["Colonnes"];
            Assert.AreEqual("ville", (string)cols[0]["Alias"]);
            // The column after ville is code, kept in the list but marked inactive for the user.
            Assert.IsFalse((bool)cols[1]["ActifUser"]);
        }

        [TestMethod]
        public void DeleteTableQuarantinesByListOrTable()
        {
            // Two throwaway shops so that deleting them leaves the seeded ones alone.
            Sql("INSERT INTO magasin (no_magasin, code_magasin, nom) VALUES (9411, 9411, 'Zlt Del1'), (9412, 9412, 'Zlt Del2')");
            // The body is a JSON array of row numbers; the target can be a list GUID or a bare
            // table name.
            Assert.AreEqual(HttpStatusCode.OK, Call("DELETE", $"Table?GUID={Shops}", "[9411]").Status);
            Assert.AreEqual(HttpStatusCode.OK, Call("DELETE", "Table?GUID=magasin", "[9412]").Status);
            // An unknown list still answers OK but must not touch shop 9401.
            Assert.AreEqual(HttpStatusCode.OK, Call("DELETE", "Table?GUID=%7Binconnue%7D", "[9401]").Status);
            // Deleting marks rows with quarantaine = 2 instead of removing them.
            Assert.AreEqual(2L, Sql("SELECT count(*) FROM magasin WHERE no_magasin IN (9411, 9412) AND quarantaine = 2"));
            Assert.AreEqual(0, (int)Sql("SELECT quarantaine FROM magasin WHERE no_magasin = 9401"));
            // Quarantined rows no longer show in the list.
            Assert.AreEqual(0, JObject.Parse(Call("GET", $"Browse?GUID={Shops}&rechercher=zlt%20del").Body)["Items"].Count());
        }

        [TestMethod]
        public void WriteInsertsThenUpdatesByUniqueKey()
        {
            // The same code_magasin is both a field and the unique key, so a second call finds the
            // first row.
            string body(string nom) => "{\"Themes\":\"magasin\",\"Table\":\"magasin\",\"ListeChamp\":[{\"NomChamp\":\"nom\",\"ValeurChamp\":\"" + nom + "\"},{\"NomChamp\":\"code_magasin\",\"ValeurChamp\":9421}],\"ListeCleUnique\":[{\"NomChamp\":\"code_magasin\",\"ValeurChamp\":9421}]}";
            var r = Call("POST", "Write", body("Zlt Write"));
            Assert.AreEqual(HttpStatusCode.OK, r.Status);
            long no = (long)JObject.Parse(r.Body)["NoTable"];
            // The second write returns the same NoTable, so the row was updated, not duplicated.
            Assert.AreEqual(no, (long)JObject.Parse(Call("POST", "Write", body("Zlt Rewrite")).Body)["NoTable"]);
            Assert.AreEqual("Zlt Rewrite", Sql($"SELECT nom FROM magasin WHERE no_magasin = {no}"));
            Assert.AreEqual(1L, Sql("SELECT count(*) FROM magasin WHERE code_magasin = 9421"));
            // A unique key naming a field the table lacks fails with 500 and names the unknown
            // field in the body.
            var bad = Call("POST", "Write", "{\"Table\":\"magasin\",\"ListeChamp\":[],\"ListeCleUnique\":[{\"NomChamp\":\"inconnu\",\"ValeurChamp\":1}]}");
            Assert.AreEqual(HttpStatusCode.InternalServerError, bad.Status);
            StringAssert.Contains(bad.Body, "Champ inconnu");
            // upsert on the given keys
            Call("POST", "WriteIU", "{\"Table\":\"societe\",\"Keys\":[\"no_societe\"],\"ListeChamp\":[{\"NomChamp\":\"no_societe\",\"ValeurChamp\":9431},{\"NomChamp\":\"nom\",\"ValeurChamp\":\"Zlt IU\"}]}");
            Call("POST", "WriteIU", "{\"Table\":\"societe\",\"Keys\":[\"no_societe\"],\"ListeChamp\":[{\"NomChamp\":\"no_societe\",\"ValeurChamp\":9431},{\"NomChamp\":\"ville\",\"ValeurChamp\":\"Zltville\"}]}");
            // The second upsert only gave ville, yet nom from the first remains, so fields left
            // out are not cleared.
            Assert.AreEqual("Zlt IU/Zltville", Sql("SELECT nom || '/' || ville FROM societe WHERE no_societe = 9431"));
            Assert.AreEqual("true", Call("GET", "IsDroit?Table=societe").Body);
            // a session without the right to write tables writes nothing
            Assert.AreEqual("false", Call("GET", "IsDroit?Table=societe", token: "clerk-token").Body);
            // Refused writes still answer with a body that says the right is missing.
            StringAssert.Contains(Call("POST", "Write", "{\"Table\":\"societe\",\"NoTable\":9431,\"ListeChamp\":[{\"NomChamp\":\"nom\",\"ValeurChamp\":\"Zlt Clerk\"}]}", "clerk-token").Body, "pas le droit");
            StringAssert.Contains(Call("POST", "WriteIU", "{\"Table\":\"societe\",\"Keys\":[\"no_societe\"],\"ListeChamp\":[{\"NomChamp\":\"no_societe\",\"ValeurChamp\":9431},{\"NomChamp\":\"nom\",\"ValeurChamp\":\"Zlt Clerk\"}]}", "clerk-token").Body, "pas le droit");
            // Both refused writes left the earlier name in place.
            Assert.AreEqual("Zlt IU", Sql("SELECT nom FROM societe WHERE no_societe = 9431"));
        }

        [TestMethod]
        public void ParamsGiveSpecialKeysAndSettings()
        {
            // Profile 0 gives the general value and profile 1 its own.
            Sql("INSERT INTO parametres (no_profil, cle, valeur) VALUES (0, 'ZltReglage', 'general'), (1, 'ZltReglage', 'profil1')");
            // Keys are turned into a dictionary so a key missing from the answer can be tested
            // with ContainsKey.
            var p = JArray.Parse(Call("GET", "Params?paramsKeys=nur,profiltoken,droit:MAILING_SMS,droit:INCONNU,ZltReglage,zlt_absente").Body).ToDictionary(x => (string)x["ParamsKey"], x => x["Value"]);
            // nur, profiltoken and droit:NAME are special keys; an unknown right gives false
            // rather than an error.
            Assert.AreEqual(1, (int)p["nur"]);
            Assert.AreEqual("administrateur", (string)p["profiltoken"]);
            Assert.IsTrue((bool)p["droit:MAILING_SMS"]);
            Assert.IsFalse((bool)p["droit:INCONNU"]);
            // The admin session gets the profile 1 value over the profile 0 one.
            Assert.AreEqual("profil1", (string)p["ZltReglage"]);
            // A key with no stored value is left out of the answer.
            Assert.IsFalse(p.ContainsKey("zlt_absente"));
            StringAssert.Contains(Call("GET", "Params?paramsKeys=parampropietes").Body, "garantiedure");
            // With no rounding bounds stored the answer is an empty BorneArrondis array.
            Assert.AreEqual("{\"BorneArrondis\":[]}", (string)JArray.Parse(Call("GET", "Params?paramsKeys=ParamsArrondi").Body)[0]["Value"]);
            // The clerk session has no profile value of its own, so it gets the profile 0 value;
            // formatting without indentation shows it as a JSON string.
            Assert.AreEqual("\"general\"", JObject.Parse(Call("GET", "Param?paramsKey=ZltReglage", token: "clerk-token").Body)["Value"].ToString(Newtonsoft.Json.Formatting.None));
            // without a session only the public keys are given
            var pub = JArray.Parse(Call("GET", "Params?paramsKeys=nur,ZltReglage", token: null).Body);
            // With no session, only nur of the two requested keys comes back.
            CollectionAssert.AreEqual(new[] { "nur" }, pub.Select(x => (string)x["ParamsKey"]).ToArray());
        }

        [TestMethod]
        public void ExportMailsTheVisibleColumnsAsCsv()
        {
            // Export results are written as mail JSON files into the folder named by the Mail
            // setting.
            string folder = (string)Program.LoadSettings()["Folders"]["Mail"];
            var before = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Length : 0;
            // GUID of the companies list; the search text matches only Zlt Holding.
            var r = Call("POST", "BrowseExport", "{\"GUID\":\"{7A1D2C40-5B1E-4F0A-9C11-3E6A0B1C0002}\",\"rechercher\":\"zlt holding\"}");
            // A failure reports both status and body instead of a bare mismatch.
            if (r.Body != "true") Assert.Fail("export: " + r.Status + " " + r.Body);
            // Other runs may leave mails in the folder, so the newest one with the export subject
            // is chosen by its Date.
            var msg = Directory.GetFiles(folder, "*.json").Select(f => JObject.Parse(File.ReadAllText(f))).Where(m => (string)m["Subject"] == "Export CSV de Sociétés").OrderBy(m => (DateTime)m["Date"]).Last();
            Assert.AreEqual("admin", (string)msg["To"][0]);
            // Attachment file names are relative to the mail folder.
            var csv = File.ReadAllText(Path.Combine(folder, (string)msg["Attachments"][0]["File"]));
            StringAssert.Contains(csv, "Zlt Holding");
            StringAssert.Contains(csv, "11122233300011");
            Assert.IsFalse(csv.Contains("Zlt Incomplete"));
            // No matching row makes the export answer false.
            Assert.AreEqual("false", Call("POST", "BrowseExport", "{\"GUID\":\"{7A1D2C40-5B1E-4F0A-9C11-3E6A0B1C0002}\",\"rechercher\":\"zlt introuvable\"}").Body);
        }

        [TestMethod]
        public void LogGivesTheLinesOfTheDayAndLevel()
        {
            // Deleting from an unknown list still answers OK; the log checks below count on
            // WARNING lines carrying this marker.
            Call("DELETE", "Table?GUID=%7Bzlt-log-marque%7D", "[1]");
            // Local date in the format the DateDeb parameter is sent in.
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            var page = JObject.Parse(Call("GET", $"Log?DateDeb={day}&filtreNiveau=WARNING&txtSearchOnBody=zlt-log-marque").Body);
            Assert.IsTrue(page["Items"].Count() >= 1);
            // Datas is time, level, message: every returned line must be at the requested level
            // and contain the searched text.
            Assert.IsTrue(page["Items"].All(i => (string)i["Datas"][1] == "WARNING" && ((string)i["Datas"][2]).Contains("zlt-log-marque")));
            // No ERROR line carries the marker, so that level filter gives nothing.
            Assert.AreEqual(0, JObject.Parse(Call("GET", $"Log?DateDeb={day}&filtreNiveau=ERROR&txtSearchOnBody=zlt-log-marque").Body)["Items"].Count());
        }

        [TestMethod]
        public void SelectionBecomesATableOfModelsToPrepare()
        {
            // 9442 is listed twice; a table of models to prepare is built from the codes, parcel
            // count, carrier and supplier.
            var r = Call("POST", "Selection", "{\"Code\":\"ZLT-PREP\",\"NbColis\":2,\"Transporteur\":\"Zlt Express\",\"NoFournisseur\":94,\"Type\":1,\"Nos\":[9441,9442,9442]}");
            // The answer is a JSON string; parsing and printing it gives the bare tag.
            string tag = JToken.Parse(r.Body).ToString();
            Assert.AreEqual(32, tag.Length);
            Assert.AreEqual("ZLT-PREP/2/Zlt Express/94", Sql($"SELECT code || '/' || nbcolis || '/' || transporteur || '/' || no_fournisseur FROM tableprepare WHERE tag = '{tag}'"));
            // Two distinct models, so the repeated number gave one row, not two.
            Assert.AreEqual(2L, Sql($"SELECT count(*) FROM tablepreparecritmod JOIN tableprepare USING (no_tableprepare) WHERE tag = '{tag}'"));
            // Type 0 gives no table and the answer is JSON null.
            Assert.AreEqual("null", Call("POST", "Selection", "{\"Code\":\"ZLT-X\",\"Type\":0,\"Nos\":[1]}").Body);
        }
    }
}

/*
 * Drives the running API through the TestAPIWeb helpers, seeding rows with Sql and calling routes
 * with Call, to check three endpoints. The notifications route answers only to an app guid:secret
 * pair stored in appaccess. The replication test route rewrites a profile and appends operations.
 * The licence control route answers POST only.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Net;
using static ApiPolaris.TestAPIWeb;

namespace ApiPolaris
{
    [TestClass]
    public class FoundationTests
    {
        [TestMethod]
        public void NotificationsNeedAnAppSession()
        {
            // Seeds the app credentials. The fourth Call argument carries them as guid:secret, so
            // a clerk token or a wrong secret gets 401.
            Sql("INSERT INTO appaccess (guid, secret) VALUES ('f-app', 'f-secret')");
            var app = Call("POST", "/api/CommonApi/Misc/Nofifications", "\"x,y\"", "f-app:f-secret");
            Assert.AreEqual(HttpStatusCode.OK, app.Status);
            // With nothing pending for the keys "x,y", the body is an empty JSON array.
            Assert.AreEqual("[]", app.Body);
            Assert.AreEqual(HttpStatusCode.Unauthorized, Call("POST", "/api/CommonApi/Misc/Nofifications", "\"x\"", "clerk-token").Status);
            Assert.AreEqual(HttpStatusCode.Unauthorized, Call("POST", "/api/CommonApi/Misc/Nofifications", "\"x\"", "f-app:wrong").Status);
        }

        [TestMethod]
        public void ReplicationTestUpdatesProfileAndRecordsOperations()
        {
            // ON CONFLICT DO NOTHING keeps the seed from failing when profile 16384 already
            // exists. The test only needs the row to be there before the call sets utilisateur to
            // admin.
            Sql("INSERT INTO profil (no_profil, nom, utilisateur) VALUES (16384, 'Caisse', 'vendeur') ON CONFLICT DO NOTHING");
            long before = (long)Sql("SELECT count(*) FROM operations");
            Assert.AreEqual(HttpStatusCode.OK, Call("GET", "/api/Replication/Replication/Test?priority=Urgent").Status);
            Assert.AreEqual("admin", Sql("SELECT utilisateur FROM profil WHERE no_profil = 16384"));
            // The count is taken before the call so the check holds whatever rows already exist:
            // one call adds exactly 1000 operations.
            Assert.AreEqual(before + 1000, (long)Sql("SELECT count(*) FROM operations"));
            long last = (long)Sql("SELECT max(op_id) FROM operations");
            var op = Call("GET", "/api/Replication/Replication/Operation?noOperation=" + last);
            // The operation body holds JSON nested inside a JSON string, hence the escaped quotes
            // around the updated profile's key 16384.
            StringAssert.Contains(op.Body, "\"Key\\\":\\\"16384\\\"");
            // An id with no operation behind it gives 404.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Replication/Replication/Operation?noOperation=-1").Status);
        }

        [TestMethod]
        public void LicenceControlIsOnlyLogged()
        {
            Assert.AreEqual(HttpStatusCode.OK, Call("POST", "/api/Core/Terminal/ControleLicence", "").Status);
            // Only POST is mapped, so GET on the same path gives 404.
            Assert.AreEqual(HttpStatusCode.NotFound, Call("GET", "/api/Core/Terminal/ControleLicence").Status);
        }
    }
}

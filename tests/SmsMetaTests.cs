using System.IO;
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

using ApiPolaris.WebConnect;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Newtonsoft.Json.Linq;
using Npgsql;
using RepCommon;
using RepCommon.GeneratorRequete;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using RepCommon.MetierOptions.WebSettings;
using TemplateObjet;

namespace ApiPolaris
{
    [TestClass]
    public class TestAPIWeb
    {
        public static Program Server;
        public static HttpClient Client;
        public static string ConnectionString;

        /// <summary>Starts the program as Program does, on the test database (emptied first) and a free loopback port.</summary>
        [AssemblyInitialize]
        public static void Classinit(TestContext context)
        {
            var settings = Program.LoadSettings();
            ConnectionString = new NpgsqlConnectionStringBuilder((string)settings["ConnectionString"]) { Database = System.Environment.GetEnvironmentVariable("BACKEND_TEST_DB") ?? "backend_test" }.ToString();
            Sql("DROP SCHEMA public CASCADE; CREATE SCHEMA public;");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            settings["ConnectionString"] = ConnectionString;
            settings["Listen"] = $"http://127.0.0.1:{port}/";
            Server = Program.Start(settings);
            Client = new HttpClient { BaseAddress = new System.Uri((string)settings["Listen"]) };
        }

        [AssemblyCleanup]
        public static void EndTest()
        {
            Server?.Stop();
        }

        /// <summary>Runs SQL on the test database; gives the first column of the first row.</summary>
        public static object Sql(string sql)
        {
            using var cnx = new NpgsqlConnection(ConnectionString);
            cnx.Open();
            using var cmd = new NpgsqlCommand(sql, cnx);
            return cmd.ExecuteScalar();
        }

        /// <summary>Calls an endpoint with a session token and an optional JSON body.</summary>
        public static (HttpStatusCode Status, string Body) Call(string method, string path, string body = null, string token = "admin-token")
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = Client.Send(request);
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Opens a profile session under a new token with one session datum (JSON), as a token of settings.json would; gives the token.</summary>
        public static string Session(string token, string key, string json)
        {
            var session = new WebServiceSessionProfil { SessionName = token, NoProfil = "1", NoOperateur = 1 };
            session.SetData(key, Newtonsoft.Json.Linq.JToken.Parse(json));
            WebServiceSession.Opened[token] = session;
            return token;
        }

        [TestMethod]
        public void Test1()
        {
            // Terminal metrics: each metric pushed is collected
            var r = Call("POST", "/api/Core/Terminal/Metrics", "[{\"Code\":\"cpu\",\"Value\":12.5},{\"Code\":\"cpu\",\"Value\":7}]");
            Assert.AreEqual(HttpStatusCode.OK, r.Status);
            Assert.AreEqual(19.5, (double)Sql("SELECT sum(value) FROM metrics WHERE code = 'cpu'"));
        }
    }
}

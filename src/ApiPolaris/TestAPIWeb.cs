using ApiPolaris.WebConnect;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RepCommon;
using RepCommon.GeneratorRequete;
using RepDaemon.WebService2;
using RepGestionBase;
using RepGestionBase.Replication;
using System.Net.Http;
using RepCommon.MetierOptions.WebSettings;
using TemplateObjet;

namespace ApiPolaris
{
    [TestClass]
    public class TestAPIWeb
    {
        [AssemblyInitialize]
        public static void Classinit(TestContext context)
        {
        }

        [AssemblyCleanup]
        public static void EndTest()
        {
        }

        [TestMethod]
        public void Test1()
        {
        }
    }
}

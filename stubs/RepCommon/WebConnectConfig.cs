// Stand-in for the missing RepCommon library: only the members this back end calls.
using System.Collections.Generic;
using RepDaemon.WebService2;
using RepGestionBase;

namespace RepCommon
{
    /// <summary>
    /// A web-shop channel's setup, kept in the session data "WebConnect.Cfg": the site, its stores,
    /// the published-only rule, the stored XML product filter, the import/export rights and the
    /// prefix of the external references.
    /// </summary>
    public class WebConnectConfig
    {
        public enum WebConnectOptions { None }

        public long NoSite { get; set; }
        public long NoMagasin { get; set; }
        public List<long> NoMagasins { get; set; }
        public List<long> NoMagasinsClients { get; set; }
        public bool QueProduitsPublies { get; set; }
        public string XMLFilter { get; set; }
        public string Prefix { get; set; }
        public bool ExportClients { get; set; }
        public bool ExportClientsMail { get; set; }
        public bool ExportBons { get; set; }
        public bool ImportClients { get; set; }
        public bool ModifyClients { get; set; }
        public bool ImportBons { get; set; }
        public bool ImportVentes { get; set; }
        public bool ExportVentes { get; set; }
        public bool ExportReservations { get; set; }
        public bool ImportReservations { get; set; }

        public WebConnectConfig() { }

        /// <summary>The session's channel setup when it has one, else an empty setup (site 0, every store).</summary>
        public WebConnectConfig(ContexteMetier ctx, WebServiceSession session, WebConnectOptions options)
        {
            var cfg = session?.GetData<WebConnectConfig>("WebConnect.Cfg");
            if (cfg == null) return;
            NoSite = cfg.NoSite; NoMagasin = cfg.NoMagasin; NoMagasins = cfg.NoMagasins; NoMagasinsClients = cfg.NoMagasinsClients;
            QueProduitsPublies = cfg.QueProduitsPublies; XMLFilter = cfg.XMLFilter; Prefix = cfg.Prefix;
            ExportClients = cfg.ExportClients; ExportClientsMail = cfg.ExportClientsMail; ExportBons = cfg.ExportBons;
            ImportClients = cfg.ImportClients; ModifyClients = cfg.ModifyClients; ImportBons = cfg.ImportBons;
            ImportVentes = cfg.ImportVentes; ExportVentes = cfg.ExportVentes;
            ExportReservations = cfg.ExportReservations; ImportReservations = cfg.ImportReservations;
        }
    }
}

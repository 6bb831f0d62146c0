// Stand-in for the missing piu_GestionStock library (report definitions): only the members this back end calls.
// A report definition is a "definitions" row (category 1024 page layout, 2048 custom report) named by nom or uid,
// whose def is <Rapport><Titre>…</Titre><Requete>SELECT …</Requete></Rapport>.
using System;
using System.Xml.Linq;
using RepGestionBase;

namespace piu_GestionStock.Metier.BaseSetup
{
    public partial class MetierDefinitions
    {
        public enum Category { MiseEnPage = 1024, CustomReport = 2048 }

        private long? no;
        private string uid, def;
        private Category category;

        public static MetierDefinitions LoadFromDefinitions(ContexteMetier ctx, string name)
        {
            MetierDefinitions d = null;
            ctx.SqlRows("SELECT no_definitions, COALESCE(uid, nom), def, category FROM definitions WHERE (nom = {0} OR uid = {0}) AND category IN (1024, 2048) ORDER BY COALESCE(no_profil, 0) DESC LIMIT 1", r =>
                d = new MetierDefinitions { no = r.DataReader.GetInt64(0), uid = r.DataReader.GetString(1), def = r.DataReader.GetString(2), category = (Category)r.DataReader.GetInt32(3) }, name ?? "");
            return d;
        }

        public long? GetDefinitionsNoDefinitions() => no;
        public Category GetDefinitionsCategory() => category;
        public string GetDefinitionsUID() => uid;
        internal string Titre => (string)XElement.Parse(def).Element("Titre") ?? uid;
        internal string Requete => (string)XElement.Parse(def).Element("Requete");

        public ManagedReports.ManagedReport CreateReport(ContexteMetier ctx) => Requete == null ? null : new ManagedReports.ManagedReport(Titre, Requete);
    }
}

// Stand-in for the missing RepDaemon library (update state, OS name): only the members this back end calls.
// No update server here: the update state is what "internaldatas" holds (MAJ_VERSION_DISPO, MAJ_VERSION_WANTED, MAJ_DATE_WANTED, MAJ_NO_PROFIL).
using System;
using System.Globalization;
using LoadResources;
using RepGestionBase;

namespace RepDaemon.Utilitaires
{
    public class GestionMiseAJour
    {
        public class ParamMajPolarisData
        {
            public string VersionWanted { get; set; }
            public DateTime? DateWanted { get; set; }
            public string NoProfil { get; set; }
        }

        public class InfoMiseAJour
        {
            public bool IsMajExiste { get; set; }
            public Version NextVersion { get; set; }
            public Version WantedVer { get; set; }
            public string VersionToInstall { get; set; }
            public ParamMajPolarisData ParamMajPolaris { get; set; } = new ParamMajPolarisData();
        }

        public static Version GetVersion(string text) => Version.TryParse(text ?? "", out var v) ? v : null;

        public InfoMiseAJour IsMiseAjour(ContexteMetier ctx)
        {
            string Get(string name) => ctx.SqlGet<string>("SELECT data_value FROM internaldatas WHERE data_name = {0}", name);
            var im = new InfoMiseAJour();
            im.NextVersion = GetVersion(Get("MAJ_VERSION_DISPO"));
            im.VersionToInstall = im.NextVersion?.ToString();
            im.IsMajExiste = im.NextVersion != null && im.NextVersion > LoadPack.ProductVersion;
            im.ParamMajPolaris.VersionWanted = Get("MAJ_VERSION_WANTED");
            im.ParamMajPolaris.NoProfil = Get("MAJ_NO_PROFIL");
            if (DateTime.TryParse(Get("MAJ_DATE_WANTED") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) im.ParamMajPolaris.DateWanted = d;
            return im;
        }
    }
}

namespace RepDaemon.Systeme
{
    public static class VersionOs
    {
        public static string NameOs(OperatingSystem os) => os.VersionString;
    }
}

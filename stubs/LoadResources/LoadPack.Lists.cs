// Stand-in for the missing LoadResources library (product identity): only the members this back end calls.
using System;
using System.Reflection;

namespace LoadResources
{
    public static partial class LoadPack
    {
        /// <summary>The program's version (its assembly's).</summary>
        public static Version ProductVersion => (Assembly.GetEntryAssembly() ?? typeof(LoadPack).Assembly).GetName().Version;
        public static string VersionToString(Version v) => v == null ? "" : v.ToString(3);
        public static string ProductVersionToString() => VersionToString(ProductVersion);
        public static bool Beta => false;
        public static string Categorie => "B";
        public static string Certificat => "";
        /// <summary>The PostgreSQL version advised for the database.</summary>
        public static Version PostgreSQL_Conseillee { get; } = new Version(15, 0);
    }
}

// Stand-in for the missing RepDaemon library: only the members this back end calls.
using RepGestionBase;

namespace RepDaemon.WebService2
{
    public static class Service
    {
        /// <summary>Fills a service identity (LicenceID, LicenceName) from the licence holder's data.</summary>
        public static void FillIdentity(ContexteReplicateur ctx, object target)
        {
            var t = target.GetType();
            t.GetField("LicenceID")?.SetValue(target, ctx.IOLicence.LicenceID);
            t.GetField("LicenceName")?.SetValue(target, ctx.IOLicence.Name);
        }
    }
}

namespace RepDaemon.ServiceCommun
{
    /// <summary>One backup configuration.</summary>
    public class SauvegardeConfig { }
}

// Stand-in for the missing IOLicence library: only the members this back end calls.
// It holds the licence holder's data from the settings and validates nothing.
using System.Security.Cryptography;

namespace IOLicence
{
    public enum TokenKind { SERVICES, REPLICATEUR, ADMINISTRATEUR, RESPONSABLE, MASTER_TERRAIN, Local }

    public enum CSTRights { APPLI_ASSOCIATION, MAILING_SMS, RIGHT_COMPTA_LIVRE_RECETTES, RIGHT_HDE_PRESET, RIGHT_SRV_DIFFUSE_INFOS, RIGHT_ECRITURE_TABLES }

    /// <summary>A public key no signature ever matches: no reply of the licence server is confirmed here.</summary>
    public class UnconfirmedPublicKey
    {
        public bool VerifyData(byte[] data, HashAlgorithm algorithm, byte[] signature) => false;
    }

    public class IOLicence
    {
        public static UnconfirmedPublicKey ZALVARENPublicKey { get; } = new UnconfirmedPublicKey();
        public string LicenceID { get; set; }
        public string Name { get; set; }
        public string CustomerCode { get; set; }
        public string Passphrase { get; set; }
        public int ReleaseInt { get; set; }
    }
}

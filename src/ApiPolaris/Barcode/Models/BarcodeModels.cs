/*
 * Plain data holders for the barcode API. BonInfo carries one voucher lookup filled column by
 * column, PutScanJobResponse is an empty reply body, and PolarisScanCfg maps utility names to
 * flags.
 */
using static piu_GestionStock.Metier.Mouvement.MetierMvt;
using System.Collections.Generic;

namespace ApiPolaris.Barcode.Models
{
    public class BonInfo
    {
        public long No;
        public string Libelle;
        public TypeRealMvt TypeRealMvt;
        public bool annulation;
        public int qte;
        public int maj;

        public BonInfo()
        {
        }
    }

    public class PutScanJobResponse
    {
        
    }

    public class PolarisScanCfg
    {
        public Dictionary<string, bool> Utilities = new Dictionary<string, bool>();
    }

}

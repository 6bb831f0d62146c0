using System.ComponentModel;

namespace ApiPolaris.ApiRFID
{
    /// <summary>
    /// Session data "ApiRFID.Cfg": the stores the RFID feeds cover (NoMagasins, null = every store not
    /// in quarantine). It is a WebConnectConfig so the catalogue filter reads it the same way.
    /// </summary>
    [Description("Configuration des API RFID")]
    public class ApiRFIDConfig : RepCommon.WebConnectConfig
    {
    }
}

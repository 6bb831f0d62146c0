/*
 * Names the config type here; all its members come from RepCommon.DorrilixConfig.
 */
namespace ApiPolaris.Dorrilix.Models
{
    public class DorrilixConfig : RepCommon.DorrilixConfig {
    }
}

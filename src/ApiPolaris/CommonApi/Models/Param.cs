/*
 * Key/value pair whose Value is typed object, so callers must cast it back.
 */
namespace ApiPolaris.CommonApi.Models
{
    public class Param
    {
        public string ParamsKey { get; set; }
        public object Value { get; set; }
    }
}

// Stand-in for the missing RepCommon library: only the members this back end calls.
namespace RepCommon
{
    /// <summary>An application's setup kept in a session.</summary>
    public interface IAppConfig
    {
        string Nom { get; set; }
    }
}

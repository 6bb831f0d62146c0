// Stand-in for the missing RepCommon library: only the members this back end calls.
namespace RepCommon
{
    /// <summary>A session configuration of an application (read from the session data).</summary>
    public interface IAppConfig { }
}

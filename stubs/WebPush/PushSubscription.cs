// Stand-in for the missing WebPush library: only the members this back end calls.
namespace WebPush
{
    /// <summary>A browser's push subscription.</summary>
    public class PushSubscription
    {
        public string Endpoint { get; set; }
        public string P256DH { get; set; }
        public string Auth { get; set; }
    }
}

// Stand-in for the missing RepGestionBase library (server push): only the members this back end calls.
// Nothing goes to the push services: each push is recorded in the table "webpush" and handed to the open sessions of its application.
using System.Linq;
using System.Threading.Tasks;
using RepDaemon.WebService2;

namespace RepGestionBase.ServerPush
{
    public class WebPushNotification
    {
        public string Message { get; }

        public WebPushNotification(string message) { Message = message; }

        /// <summary>Pushes the message to the given application accesses (their stored subscription endpoint is recorded).</summary>
        public async Task SendAsync(ContexteMetier ctx, object title, object url, object icon, object noProfils, long[] appAccessNos)
        {
            foreach (long no in appAccessNos ?? new long[0])
            {
                var access = piu_Systeme.Core.MetierAppAccess.LoadFromNo(ctx, no);
                using (var cmd = ctx.Command("INSERT INTO webpush (no_appaccess, endpoint, message) VALUES ({0}, {1}, {2})", no, access?.GetAppAccessPushSubscription()?.Endpoint, Message))
                    await cmd.ExecuteNonQueryAsync();
                foreach (var session in WebServiceSession.Opened.Values.OfType<WebServiceSessionApi>().Where(s => s.NoAppAccess == no))
                    session.AddNotification(Message);
            }
        }
    }
}

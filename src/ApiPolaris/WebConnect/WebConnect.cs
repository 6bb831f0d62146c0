using EmbeddedHttpServer.Exceptions;
using LoadResources;
using RepCommon;
using RepDaemon.WebService2;
using WebServiceCore.RestApi;

namespace ApiPolaris.WebConnect
{
	public abstract class WebConnect
	{
		/// <summary>
		/// Every endpoint reads its permissions through this; a session without a WebConnect
		/// configuration fails here before any check or data access.
		/// </summary>
		protected WebConnectConfig GetCfg(WebServiceSession session)
		{
			return session.GetMandatoryData<WebConnectConfig>("WebConnect.Cfg");
		}

		/// <summary>The call being served (the [Url] handlers read its session from here).</summary>
		protected RestCall ws => RestCall.Current;

		/// <summary>A context on the given session, closed when the call ends.</summary>
		protected RepGestionBase.ContexteReplicateur GetContexteReplicateur(WebServiceSession session) => ws.NewContext(session);
	}
}

using System.Net;
using EmbeddedHttpServer.Exceptions;
using RepDaemon.WebService2;
using WebServiceCore.RestApi;

namespace ApiPolaris
{
	public static class ExtensionMethods
	{
		/// <summary>
		/// The session a model URL names: the token of a configured channel ("Sessions" of the settings),
		/// or the current session when no model URL is given.
		/// </summary>
		public static WebServiceSession ToModelUrl(this string modelUrl, WebServiceSession current)
		{
			var session = string.IsNullOrWhiteSpace(modelUrl) ? current : WebServiceSession.Resolve("Bearer " + modelUrl.Trim(), RestCall.Current.Daemon);
			return session ?? throw new HttpErrorException(HttpStatusCode.Unauthorized, "Session requise", false);
		}
	}
}

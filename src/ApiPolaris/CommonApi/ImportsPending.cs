// Until Query.8.cs comes in: the piece of it that Query.2 calls.
using RepCommon;
using RepDaemon.WebService2;
using WebServiceCore.RestApi;

namespace ApiPolaris.CommonApi
{
    public partial class Query : IRestAPI
    {
        protected WebConnectConfig GetCfg(WebServiceSession session)
        {
            return session.GetMandatoryData<WebConnectConfig>("WebConnect.Cfg");
        }
    }
}

using System.Net.Http.Headers;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.CustomBalance
{
    /// <summary>
    /// Adds no behaviour of its own. Requests go through HttpRequestorBase with the given key.
    /// </summary>
    public class CustomBalanceHttpRequestor : HttpRequestorBase
    {
        public CustomBalanceHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage) :
            base(key, syncContext, restLogger, exchangeServicePackage, true)
        {
        }
    }
}

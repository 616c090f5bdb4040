/*
 * Builds HTTP requests from query parameters, signs them with the injected signer, adds an
 * optional JSON body and extra headers, and sends them over its own HttpClient. That client is
 * created in Init, so Request depends on Init having run first. The live and test URLs both point
 * at one server address taken from the config. Error bodies from non-2xx responses are copied into
 * the error JSON and written to the debug log, while 2xx bodies are not inspected.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.ServicePackages;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.ClientSide;

public class ClientSideHttpRequestor: HttpRequestorBase
{
    private readonly INewDelhiRequestSigner _requestSigner;

    public ClientSideHttpRequestor(
        ApiKey key,
        IEngineSyncContext syncContext,
        RestLogger restLogger,
        IEngineExchangeServicePackage exchangeServicePackage,
        IServerConfig serverConfig,
        INewDelhiRequestSigner requestSigner)
        : base(key, syncContext, restLogger, exchangeServicePackage, createDefaultHttpClient: false)
    {
        _requestSigner = requestSigner;
        // The server is the same whatever the key's site, so BASE_URL reads it on every site.
        URL_LIVE = URL_TEST = NewDelhiStatics.GetApiRestBaseUrl(serverConfig);
    }

    public override async Task Init()
    {
        // The base class is built with createDefaultHttpClient false, so this client is the one
        // Request sends through.
        _httpClient = new HttpClient();
        await base.Init();
    }

    protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
    {
        var request = CreateStandardRequestMessage(qp, false);
        try
        {
            // The signature covers the body text, or an empty string when there is no body, and is
            // computed before the content is attached.
            _requestSigner.SignHttpRequest(request, qp.JsonToPost ?? "");

            if (qp.JsonToPost != null)
            {
                request.Content = new StringContent(qp.JsonToPost, Encoding.UTF8, "application/json");
            }

            AddHeadersToRequestIfPresent(request, qp);

            // ResponseHeadersRead makes the call complete once headers arrive, and the body is
            // read later by the caller.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }
        finally
        {
            // Runs only after SendAsync has finished, so the request message is disposed whether
            // sending succeeded or threw.
            request?.Dispose();
        }
    }

    /// <summary>
    /// Left empty, so a successful status is never turned into an exchange error here.
    /// </summary>
    protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp) { }

    protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
        // The raw response string becomes the error JSON as is, even when it is null or empty.
        qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;
        if (!String.IsNullOrEmpty(qrb.ExchangeError.ExchangeErrorResponseString))
        {
            // Any exception from logging is swallowed so error handling cannot fail because of it.
            try
            {
                Logger.Debug($"{nameof(ClientSideHttpRequestor)} encountered information in the qrb.ExchangeError.ExchangeErrorResponseStream of the HttpRequestor. @dev: please come and write code to handle this for better information. String in next/previous line.");
                Logger.Debug(qrb.ExchangeError.ExchangeErrorResponseString);
            }
            catch (Exception)
            {

            }
        }
    }
}

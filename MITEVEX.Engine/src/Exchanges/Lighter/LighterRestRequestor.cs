/*
 * HTTP requestors for Lighter's explorer and mainnet REST hosts. The explorer requestor adds fixed
 * accept, browser-style user-agent and language headers. When the request carries the multipart
 * header, it builds multipart content from the parameters. It sends with header-only completion
 * and maps JSON bodies of non-2xx responses to an error message and code. The mainnet requestor
 * reuses all of this with a different base URL and requestor id and redacts the authorization
 * header from logs; UseForAccount switches it to an account id.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.Exchanges;
using System.Net.Http;
using MITEVEX.Engine.ServicePackages;

using StringObjectPair = System.Collections.Generic.KeyValuePair<string, object>;

namespace MITEVEX.Engine.Exchanges.Lighter;

/// <summary>
/// Some Lighter exchange endpoints don't have any data in the content, only in the response headers of which we can remove the content
/// from the response message. This does thus not require a full clone.
/// </summary>
internal class LighterExplorerHttpRequestor : HttpRequestorBase
{
    /// <summary>
    /// A request opts into a multipart body by putting exactly this header name and value pair in
    /// qp.Headers.
    /// </summary>
    internal static StringObjectPair MultipartFormDataHeader = new("Content-Type", "multipart/form-data");

    public LighterExplorerHttpRequestor(
        ApiKey key, 
        IEngineSyncContext syncContext, 
        RestLogger restLogger, 
        IEngineExchangeServicePackage exchangeServicePackage) 
        : base(key, syncContext, restLogger, exchangeServicePackage, true)
    {
        URL_LIVE = "https://explorer.elliot.ai/";
    }

    protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
    {
        qp.Headers.AddOrOverride("accept", "application/json");
        qp.Headers.AddOrOverride("Accept", "application/json");
        qp.Headers.AddOrOverride("user-agent", "Mozilla/5.0");
        qp.Headers.AddOrOverride("accept-language", "en-US,en;q=0.9");

        var containsMultipartFormDataHeader = qp.Headers.Contains(MultipartFormDataHeader);
        var request = CreateStandardRequestMessage(qp, containsMultipartFormDataHeader);

        try
        {
            if (containsMultipartFormDataHeader)
            {
                var multipartFormDataContent = new MultipartFormDataContent();
                foreach (var parameter in qp.Parameters)
                {
                    // Each parameter becomes a UTF-8 part named by its key, and a null value is
                    // sent as an empty string.
                    multipartFormDataContent.Add(new StringContent(parameter.Value?.ToString() ?? string.Empty, System.Text.Encoding.UTF8, "application/json"), parameter.Key);
                }
                request.Content = multipartFormDataContent;
            }
            AddHeadersToRequestIfPresent(request, qp);
            // ResponseHeadersRead lets the call return once the headers arrive, without buffering
            // the body first.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }
        finally
        {
            // Disposing the request in finally also disposes any multipart content attached to it,
            // even if SendAsync throws.
            request?.Dispose();
        }
    }

    /// <summary>
    /// Responses with a 2xx status are never inspected here for embedded error information.
    /// </summary>
    protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
    }

    protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
        try
        {
            // A deserialization failure is caught and ignored below, so this method leaves the
            // message and code unset.
            var exchangeResult = SWSerializer.Deserialize<LighterRestResponseBase>(qrb.ExchangeError.ExchangeErrorJson);
            if (exchangeResult != null)
            {
                qrb.ExchangeError.ExchangeErrorMessage = exchangeResult.Message;
                qrb.ExchangeError.ExchangeErrorCode = exchangeResult.Code.ToString();
            }
        }
        catch (Exception)
        {
        }
    }
}

internal class LighterMainnetHttpRequestor : LighterExplorerHttpRequestor
{
    internal const string AuthorizationHeaderParameter = "authorization";
    internal const string MarketDataRequestorId = "lighter-mainnet";
    internal const string AccountRequestorId = "lighter-mainnet-account";
    internal static string LighterMainNetLiveURL = "https://mainnet.zklighter.elliot.ai/";

    public LighterMainnetHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage) : base(
        key, syncContext, restLogger, exchangeServicePackage)
    {
        // Redacting this header keeps request credentials out of the REST logs.
        PrivateHeadersToRedactFromLogs = new() { AuthorizationHeaderParameter };
        URL_LIVE = LighterMainNetLiveURL;
        HttpRequestorId = MarketDataRequestorId;
    }

    public void UseForAccount()
    {
        // Only the id changes; the URL, headers and redaction stay the same as for market data.
        HttpRequestorId = AccountRequestorId;
    }
}

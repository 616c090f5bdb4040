using System.Security.Cryptography;
using System.Text;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Binance;

/// <summary>
/// Binance's REST API. Paths under /fapi/ go to the USDⓈ-M futures host and paths under /dapi/ to
/// the COIN-M host; the rest to the spot host. Signed calls carry the key in X-MBX-APIKEY and add
/// timestamp, recvWindow and signature (the hex HMAC-SHA256, keyed by the secret, of the query)
/// to the query.
/// </summary>
public class BinanceSpotHttpRequestor : HttpRequestorBase
{
    private const string _apiKeyHeader = "X-MBX-APIKEY";
    private const int _recvWindowMilliseconds = 5000;
    private readonly bool _forPrivateExchange;

    public BinanceSpotHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage, bool forPrivateExchange)
        : base(key, syncContext, restLogger, exchangeServicePackage, true)
    {
        _forPrivateExchange = forPrivateExchange;
        PrivateHeadersToRedactFromLogs = new HashSet<string> { _apiKeyHeader };
        URL_TEST = "https://testnet.binance.vision";
        URL_LIVE = "https://api.binance.com";
    }

    private string HostFor(string endPoint)
    {
        bool live = Key.Site == ExchangeSite.Live;
        if (endPoint.StartsWith("/fapi/", StringComparison.Ordinal))
        {
            return WithConfiguredHost(live ? "https://fapi.binance.com" : "https://testnet.binancefuture.com");
        }
        if (endPoint.StartsWith("/dapi/", StringComparison.Ordinal))
        {
            return WithConfiguredHost(live ? "https://dapi.binance.com" : "https://testnet.binancefuture.com");
        }
        return BASE_URL;
    }

    protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
    {
        string query = WebRequestHelpers.GetQueryString(qp.Parameters);
        if (qp.PerformAuthentication)
        {
            query += (query.Length > 0 ? "&" : "") + $"timestamp={new DateTimeOffset(SWDateTime.UTCNow).ToUnixTimeMilliseconds()}&recvWindow={_recvWindowMilliseconds}";
            query += "&signature=" + Sign(query);
        }
        using var request = new HttpRequestMessage(WebRequestHelpers.ConvertToHttpMethod(qp.Method), HostFor(qp.EndPoint) + qp.EndPoint + (query.Length > 0 ? "?" + query : ""));
        AddHeadersToRequestIfPresent(request, qp);
        if (qp.PerformAuthentication || _forPrivateExchange)
        {
            request.Headers.TryAddWithoutValidation(_apiKeyHeader, Key.Id);
        }
        WaitForSynchronizedSendOperationsIfNecessary(qp);
        return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    private string Sign(string query)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Key.Secret));
        return Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(query)));
    }

    protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
        // Binance answers its errors with a non-2xx status.
    }

    /// <summary>
    /// Binance's errors: a negative code and a message.
    /// </summary>
    protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        => SetExchangeErrorFromReply<T, Binance_Error>(qrb, qp, error => (error.Msg, error.Code?.ToString()));
}

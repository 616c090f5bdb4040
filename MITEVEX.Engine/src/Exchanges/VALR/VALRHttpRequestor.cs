using System.Security.Cryptography;
using System.Text;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.VALR;

/// <summary>
/// VALR's REST API. Signed calls carry X-VALR-API-KEY, X-VALR-TIMESTAMP (milliseconds) and
/// X-VALR-SIGNATURE: the hex HMAC-SHA512, keyed by the secret, of timestamp, verb, path with query,
/// and body. The streams sign their path the same way in their connection headers.
/// </summary>
public class VALRHttpRequestor : HttpRequestorBase
{
    private const string _apiKeyHeader = "X-VALR-API-KEY";
    private const string _signatureHeader = "X-VALR-SIGNATURE";
    private const string _timestampHeader = "X-VALR-TIMESTAMP";

    public VALRHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
        : base(key, syncContext, restLogger, exchangeServicePackage, true)
    {
        PrivateHeadersToRedactFromLogs = new HashSet<string> { _apiKeyHeader, _signatureHeader };
        URL_TEST = URL_LIVE = "https://api.valr.com";
    }

    protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
    {
        using HttpRequestMessage request = CreateStandardRequestMessage(qp);
        AddJsonToPostIfNecessary(request, qp);
        AddHeadersToRequestIfPresent(request, qp);
        if (qp.PerformAuthentication)
        {
            foreach (var (name, value) in GetAuthenticationHeaders(request.Method.Method, request.RequestUri!.PathAndQuery, qp.JsonToPost ?? ""))
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }
        WaitForSynchronizedSendOperationsIfNecessary(qp);
        return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
    }

    /// <summary>
    /// The key, timestamp and signature headers for a call of the verb on the path.
    /// </summary>
    public Dictionary<string, string> GetAuthenticationHeaders(string verb, string pathAndQuery, string body)
    {
        string timestamp = new DateTimeOffset(SWDateTime.UTCNow).ToUnixTimeMilliseconds().ToString();
        using var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(Key.Secret));
        string signature = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + verb.ToUpperInvariant() + pathAndQuery + body)));
        return new Dictionary<string, string> { [_apiKeyHeader] = Key.Id, [_timestampHeader] = timestamp, [_signatureHeader] = signature };
    }

    protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
        // VALR answers its errors with a non-2xx status.
    }

    /// <summary>
    /// VALR's errors: a code and a message.
    /// </summary>
    protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        => SetExchangeErrorFromReply<T, VALR_Error>(qrb, qp, error => (error.Message, error.Code?.ToString()));
}

/*
 * Sends REST requests to the Gate.io v4 API and signs the ones marked for authentication. The base
 * class builds each request from QueryParameters. This class then adds an optional UTF-8 JSON body
 * and any extra headers. For authenticated calls it also adds a Unix-seconds timestamp, the key id
 * and an HMAC-SHA512 signature, then sends the request on the shared HttpClient. The key header
 * name is handed to the base class so it can be redacted from the REST logs.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MITEVEX.Engine.Exchanges.GateIO;

internal class GateIOHttpRequestor : HttpRequestorBase
{
    private const string _keyHeaderParameter = "KEY";

    public GateIOHttpRequestor(ApiKey? key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
        : base(key, syncContext, restLogger, exchangeServicePackage, true)
    {
        // Only the KEY header is listed; the SIGN and Timestamp headers are not redacted.
        PrivateHeadersToRedactFromLogs = [ _keyHeaderParameter];

        // Endpoint paths in QueryParameters are relative to these base URLs, which already end in
        // /api/v4.
        URL_TEST = "https://fx-api-testnet.gateio.ws/api/v4";
        URL_LIVE = "https://api.gateio.ws/api/v4";
    }

    protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
    {
        // The request message is disposed when this method returns, after SendAsync has completed.
        using var request = CreateStandardRequestMessage(qp);

        try
        {
            if (qp.JsonToPost != null)
            {
                request.Content = new StringContent(qp.JsonToPost, System.Text.Encoding.UTF8, "application/json");
            }

            AddHeadersToRequestIfPresent(request, qp);

            // Key is dereferenced without a check, so any query with PerformAuthentication set
            // needs a key passed to the constructor.
            if (qp.PerformAuthentication)
            {
                var timestamp = new DateTimeOffset(SWDateTime.Now).ToUnixTimeSeconds();
                request.Headers.Add("Timestamp", $"{timestamp}");
                request.Headers.Add(_keyHeaderParameter, Key!.Id);

                // The method enum name is upper-cased for the signed string, so Get becomes GET.
                var method = qp.Method.ToString().ToUpper();
                // Parameters are joined in their stored order as raw key=value pairs. For example,
                // currency_pair=BTC_USDT and limit=100 give currency_pair=BTC_USDT&limit=100, and
                // null Parameters give an empty string.
                var queryString = qp.Parameters != null ? string.Join("&", qp.Parameters.Select(kvp => $"{kvp.Key}={kvp.Value}")) : "";
                string bodyHash;
                // The JSON body is hashed with SHA-512 and written as lowercase hex with the
                // dashes from BitConverter removed.
                if (qp.JsonToPost != null)
                {
                    using var sha512Bodys = SHA512.Create();
                    var bodyBytes = Encoding.UTF8.GetBytes(qp.JsonToPost);
                    bodyHash = BitConverter.ToString(sha512Bodys.ComputeHash(bodyBytes)).Replace("-", "").ToLower();
                }
                else
                {
                    bodyHash = "cf83e1357eefb8bdf1542850d66d8007d620e4050b5715dc83f4a921d36ce9ce47d0d13c5d85f2b0ff8318d2877eec2f63b931bd47417a81a538327af927da3e";
                }

                // The signed path must be the full path, so the /api/v4 prefix is added back:
                // /spot/accounts becomes /api/v4/spot/accounts.
                var path = "/api/v4" + qp.EndPoint;
                // An empty query string still keeps its own line, so a GET with no parameters
                // signs GET, the path, an empty line, the body hash and the timestamp, each
                // separated by a newline.
                var signStr = string.Join("\n", method, path, queryString, bodyHash, timestamp);

                // The secret's UTF-8 bytes are the HMAC key, and the digest goes into the SIGN
                // header as lowercase hex.
                using var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(Key.Secret));
                var signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signStr))).Replace("-", "").ToLower();
                request.Headers.Add("SIGN", signature);
            }


            return await _httpClient.SendAsync(request);
        }
        finally
        {
        }
    }


    protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
    }

    protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
    }
}

/*
 * Sends HyperLiquid REST requests with JSON bodies and turns HyperLiquid error bodies into
 * ExchangeError details. The constructor sets the live and test base URLs and registers a
 * token-bucket rate limit under the API key scope. Request then builds each message, fills its
 * JSON body from the query parameters when none is given, waits on synchronised sends and sends
 * it. One error builder handles 2xx bodies that report an error status, and the other handles
 * non-2xx bodies.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System.Net;
using System.Text;
using static MITEVEX.Core.Utilities.Extensions;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace MITEVEX.Engine.Exchanges.HyperLiquid;

public class HyperLiquidHttpRequestor : HttpRequestorBase
{
    public static string HyperLiquidLiveUrl = "https://api.hyperliquid.xyz";
    public static string HyperLiquidTestUrl = "https://api.hyperliquid-testnet.xyz";

    public HyperLiquidHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage) : base(key, syncContext, restLogger, exchangeServicePackage)
    {
        URL_LIVE = HyperLiquidLiveUrl;
        URL_TEST = HyperLiquidTestUrl;

        // The bucket is registered under this requestor's id on the shared topic, with an empty
        // scope key.
        SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.ApiKey, "", HttpRequestorId, SyncContext.SharedRateLimitTopic, 20, 
                                                    1200, 1000, SyncContext.DefaultPercentageQueueLengthToNotify);
    }

    protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
    {
        // Post parameters are left out here because they go below as a JSON body.
        HttpRequestMessage request = CreateStandardRequestMessage(qp, excludePostParams: true);
        try
        {
            AddHeadersToRequestIfPresent(request, qp);

            if (string.IsNullOrEmpty(qp.JsonToPost))
            {
                // With no prepared JSON, the parameters are serialised as a dictionary and stored
                // back on qp.
                qp.JsonToPost = SWSerializer.Serialize(qp.Parameters.ToDictionary());
            }
            if (!string.IsNullOrEmpty(qp.JsonToPost))
            {
                request.Content = new StringContent(qp.JsonToPost, Encoding.UTF8, "application/json");
            }

            WaitForSynchronizedSendOperationsIfNecessary(qp);
            // Returns once the headers arrive. The finally block disposes the request message
            // whether sending succeeds or throws.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }
        finally
        {
            request?.Dispose();
        }
    }

    protected override string GetAdditionalInfoForRestLog(QueryParameters qp)
    {
        // We don't want to include nonce.
        string info = string.Empty;
        // Only /info calls add details, and only type and dex are copied. For example, type meta
        // with dex xyz gives "type: meta dex: xyz", while dex alone gives " dex: xyz" with a
        // leading space.
        if (qp.EndPoint == "/info")
        {
            var type = qp.Parameters.Where(kvp => kvp.Key == "type").FirstOrDefault();
            if (type.Value != null)
            {
                info += "type: " + type.Value;
            }
            type = qp.Parameters.Where(kvp => kvp.Key == "dex").FirstOrDefault();
            if (type.Value != null)
            {
                info += " dex: " + type.Value;
            }
        }
        return info;
    }

    protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
        // Do nothing.
        if (qrb.ResultJson == null || !qrb.ResultJson.StartsWith("{\"status\":\"err\""))
        {
            return;
        }

        try
        {
            // The error is filled from the query parameters first, so if deserialising throws, the
            // empty catch keeps that error without a message.
            PopulateExchangeErrorFromQueryParameters(qp, qrb, nameof(BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode));
            HyperLiquidErrorResponse error = DeserializeObject<HyperLiquidErrorResponse>(qrb.ResultJson, qp, nameof(BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode));
            if (error.Status == "err")
            {
                qrb.ExchangeError.ExchangeErrorJson = qrb.ResultJson;
                qrb.ExchangeError.ExchangeErrorMessage = error.ErrorMessage;
            }
        }
        catch { }
    }

    protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
    {
        if (!string.IsNullOrEmpty(qrb.ExchangeError.ExchangeErrorResponseString))
        {
            qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;
            try
            {
                if (qrb != null)
                {
                    if (qrb.ExchangeError?.ExchangeErrorJson != null && qrb.ExchangeError.ExchangeErrorJson != "null")
                    {
                        // Any body other than the literal text null is read as
                        // HyperLiquidHTTPError, and its Response becomes the message with an empty
                        // code.
                        var error = SWSerializer.Deserialize<HyperLiquidHTTPError>(qrb.ExchangeError.ExchangeErrorJson);
                        qrb.ExchangeError.ExchangeErrorMessage = error.Response;
                        qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.HyperLiquid, error.Response, "", this._exchangeServicePackage.ExchangeErrorHelper);
                    }
                    else if (qrb.ExchangeError.HttpStatusCode == HttpStatusCode.TooManyRequests)
                    {
                        qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.HyperLiquid, "Too many requests", 429.ToString(), this._exchangeServicePackage.ExchangeErrorHelper);
                        // Authenticated requests report the key's UniqueId to the rate-limit
                        // handling, and public ones report an empty id.
                        var id = qp.PerformAuthentication ? Key.UniqueId : "";
                        SyncContext.RateLimitsExceeded(id, this.HttpRequestorId, qp);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}

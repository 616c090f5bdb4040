/*
 * Connects one VALR account. Init readies the requestor and opens the account stream, whose
 * connection headers sign GET /ws/account. Signed GETs read the key's own record and the balances,
 * and ValidateApiKey turns that record into a validation result. Account stream messages are only
 * logged at debug level.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.VALR;

/// <summary>
/// One VALR account over its signed REST calls, with the account stream signed in its connection
/// headers.
/// </summary>
public class VALRPrivateExchange : PrivateExchangeBase
{
    /// <summary>
    /// Null until Init; Dispose copes with it still being null.
    /// </summary>
    private VALRAccountsBosSocket? _accountSocket;

    public VALRPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
        : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
    {
    }

    public override async Task Init()
    {
        await Requestor.Init();
        _accountSocket = new VALRAccountsBosSocket(Requestor.Key, Logger, OnAccountMessage, _exchangeServicePackage, _sWFunnel);
        // A callback rather than fixed headers, so the timestamp and signature are made whenever
        // headers are requested.
        _accountSocket.GetCustomHeaders = () => ((VALRHttpRequestor)Requestor).GetAuthenticationHeaders("GET", "/ws/account", "");
        await _accountSocket.Init();
    }

    private Task OnAccountMessage(VALR_Base_Socket_Message<object> message) => Logger.Debug($"VALR account message {message.Type}");

    private async Task<T> Get<T>(string endPoint)
    {
        // Every call through this helper is signed.
        var qp = new QueryParameters { EndPoint = endPoint, Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
        return (await Requestor.Query<T>(qp)).Result;
    }

    public Task<VALR_ApiKeyInfo> GetCurrentApiKey() => Get<VALR_ApiKeyInfo>("/v1/account/api-keys/current");

    public Task<List<VALR_Balance>> GetBalances() => Get<List<VALR_Balance>>("/v1/account/balances");

    /// <summary>
    /// The key's own record: its label names it and its permissions are passed on.
    /// </summary>
    public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
    {
        // Only ExchangeException is caught; any other failure propagates to the caller.
        try
        {
            var keyInfo = await GetCurrentApiKey();
            // A missing label falls back to the account name and a missing date to
            // default(DateTime). Permissions are joined with commas, so ["View","Trade"] gives
            // "View,Trade".
            return new SWApiKeyValidationResultInfo
            {
                Valid = true,
                Name = keyInfo.Label ?? Requestor.Key.AccountName,
                Created = keyInfo.AddedAt ?? default,
                Permissions = string.Join(",", keyInfo.Permissions),
            };
        }
        catch (ExchangeException ex)
        {
            // Prefers the exchange's own error message and falls back to the exception's message.
            return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
        }
    }

    public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
    {
        throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
    }

    public override void Dispose()
    {
        // The account stream is disposed before the base.
        _accountSocket?.Dispose();
        base.Dispose();
    }
}

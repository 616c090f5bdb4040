using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

// ReSharper disable once CheckNamespace
namespace MITEVEX.Engine.Exchanges.OKX;

/// <summary>
/// Inherits the login request unchanged, so the business endpoint uses the same key, passphrase and
/// signature scheme.
/// </summary>
public class OKXPrivateBusinessBosSocket : OKXPrivateBosSocket
{
    /// <summary>
    /// The test URL carries the same brokerId query as the private test URL.
    /// </summary>
    public override string WsUrlTest => "wss://wspap.okx.com/ws/v5/business?brokerId=9999";

    public override string WsUrlLive => "wss://ws.okx.com/ws/v5/business";

    public OKXPrivateBusinessBosSocket(ApiKey key, ILogger logger, Func<string, string, Task> messageProcessor, string name, string description,
                                       IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) :
        base(key, logger, messageProcessor, name, description, exchangeServicePackage, sWFunnel) { }

    #region Channels

    /// <summary>
    /// Retrieve algo order information. Data will not be pushed when first subscribed. Data will only be pushed when an order is placed or amended.
    /// </summary>
    public async Task SubscribeToAlgoOrdersChannel(SWSubscribeType subscribeType)
    {
        // The channel name must match the exchange's name exactly.
        await SubscribeToChannel("orders-algo", subscribeType, null, "ANY", true);
    }

    /// <summary>
    /// Retrieve advanced algo order information. Data will not be pushed when first subscribed. Data will only be pushed when an order is placed or amended.
    /// </summary>
    public async Task SubscribeToAdvancedAlgoOrdersChannel(SWSubscribeType subscribeType)
    {
        await SubscribeToChannel("algo-advance", subscribeType, null, "ANY", true);
    }

    #endregion
}

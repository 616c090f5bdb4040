using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Binance;

/// <summary>
/// A Binance account in the engine: spot, USDⓈ-M and COIN-M perpetuals. Trading goes through the
/// base's defaults.
/// </summary>
public class BinanceSWExchange : SWExchangeBase
{
    public BinanceSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
        : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
    {
    }

    public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.Spot, ExchangeInstrumentKind.USDTMarginedFuture, ExchangeInstrumentKind.CoinMarginedFuture];

    /// <summary>
    /// Binance takes a newClientOrderId of up to 36 letters, digits and ".:/_-".
    /// </summary>
    protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
    {
        order.ClientOrderId = await GetBaseClientOrderId(false, 32, false, order.OrderCreationSource);
        sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
        _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
    }
}

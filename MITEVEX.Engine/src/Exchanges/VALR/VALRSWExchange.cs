using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.VALR;

/// <summary>
/// A VALR account in the engine: spot pairs. Trading goes through the base's defaults.
/// </summary>
public class VALRSWExchange : SWExchangeBase
{
    public VALRSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
        : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
    {
    }

    public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.Spot];

    /// <summary>
    /// VALR takes a customerOrderId of up to 50 letters, digits and dashes.
    /// </summary>
    protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
    {
        order.ClientOrderId = await GetBaseClientOrderId(false, 32, false, order.OrderCreationSource);
        sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
        _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
    }
}

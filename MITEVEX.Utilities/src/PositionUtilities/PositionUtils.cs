using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities.PositionUtilities;

/// <summary>
/// Builds what closing positions takes: market orders sized to the instrument's limits, or the
/// parameters of a TWAP or AdaptiveChase algo checked by the algo's own validation.
/// </summary>
public static class PositionUtils
{
    /// <summary>
    /// Positions by the API key they belong to.
    /// </summary>
    public static Dictionary<string, List<SWPositionDTO>> GroupByUniqueAccountId(IEnumerable<SWPositionDTO> positions) =>
        positions.GroupBy(x => x.ApiKeyUniqueId).ToDictionary(g => g.Key, g => g.ToList());

    /// <summary>
    /// The position's mark price, else its last price, else its entry price.
    /// </summary>
    public static bool TryGetPrice(SWPositionDTO position, out decimal? price)
    {
        price = position.MarkPriceQuoteCurrency ?? position.LastPriceQuoteCurrency ?? position.EntryPriceQuoteCurrency;
        return price is > 0;
    }

    /// <summary>
    /// The instrument's minimum order value as a quantity at the position's price; null without a
    /// price or a minimum.
    /// </summary>
    public static async Task<decimal?> GetMinValueInDefaultCurrency(ITheCurrencyConverter currencyConverter, AccountInstrumentDTO accountInstrument, SWPositionDTO position)
    {
        if (!TryGetPrice(position, out var price))
            return null;
        return await currencyConverter.GetMinimumValueInDefaultQuantityCurrency(accountInstrument, price!.Value);
    }

    /// <summary>
    /// One close-at-market action per position whose instrument the account has loaded.
    /// </summary>
    public static async Task<List<ClosePositionPlaceOrderTradeAction>> CreateCloseAtMarketActions(decimal percentageToClose, List<SWPositionDTO> positions, ISWExchange swExchange,
        OrderCreationSource creationSource, ITheCurrencyConverter currencyConverter, IBob bob)
    {
        var actions = new List<ClosePositionPlaceOrderTradeAction>();
        foreach (var position in positions)
        {
            if (swExchange.TryGetAccountInstrument(position.SymbolSW, out var accountInstrument))
                actions.Add(await CreateCloseAtMarketAction(position, swExchange.SWExchangeInfo.KeyDTO, accountInstrument, percentageToClose, creationSource, currencyConverter, bob));
        }
        return actions;
    }

    /// <summary>
    /// A market order for percentageToClose (0.5 is half) of the position, against it and rounded
    /// down to the quantity step, reduce-only where the instrument allows it outside hedge mode,
    /// and the orders it is split into. A quantity that rounds to zero gives no sized orders.
    /// </summary>
    public static async Task<ClosePositionPlaceOrderTradeAction> CreateCloseAtMarketAction(SWPositionDTO position, ApiKeyDTO apiKey, AccountInstrumentDTO accountInstrument,
        decimal percentageToClose, OrderCreationSource creationSource, ITheCurrencyConverter currencyConverter, IBob bob)
    {
        decimal quantity = accountInstrument.RoundQuantityStepSizeDown(-position.QuantityExchange * percentageToClose);
        var parameters = new UpdateTradeActionParameters(quantity < 0 ? BuySell.Sell : BuySell.Buy, quantity, true, accountInstrument.HedgeMode);
        var order = new SWPlaceMarketOrder
        {
            SymbolSW = position.SymbolSW,
            Quantity = quantity,
            OrderSide = parameters.GetOrderSide(),
            ReduceOnly = accountInstrument.ReduceOnlyMarketSupported && !accountInstrument.HedgeMode,
            MarginMode = accountInstrument.MarginModeRequired ? accountInstrument.MarginMode : MarginMode.Undetermined,
        };
        order.AddOrderCreationSource(creationSource);

        var action = new ClosePositionPlaceOrderTradeAction(apiKey, accountInstrument, order, new List<SWPlaceOrder>(), position);
        if (quantity != 0)
            action.CorrectlySizedOrders.AddRange(await GetCorrectlySizedOrders(action, position, currencyConverter, bob));
        return action;
    }

    /// <summary>
    /// The action's order split to the instrument's quantity and value limits, priced from the
    /// latest price the Bob has, else from the position.
    /// </summary>
    public static Task<List<SWPlaceOrder>> GetCorrectlySizedOrders(PlaceOrderTradeAction action, SWPositionDTO position, ITheCurrencyConverter currencyConverter, IBob bob)
    {
        decimal? GetPrice()
        {
            if (bob != null && bob.TryGetSWPrice(position.SymbolSW, out var swPrice) && (swPrice.LastPrice ?? swPrice.MarkPrice) is decimal latest)
                return latest;
            return TryGetPrice(position, out var price) ? price : null;
        }

        return ExchangeUtils.GetCorrectlySizedOrders(currencyConverter, action.AccountInstrument, action.Order,
            () => Task.FromResult(GetPrice()),
            () => Task.FromResult(GetPrice() is decimal p ? Math.Abs(action.Order.Quantity) * p : (decimal?)null),
            () => Task.FromResult<OrderBookSnapshot?>(null));
    }

    /// <summary>
    /// SmartTWAP parameters from a TWAP configuration (duration and allowed deviation).
    /// </summary>
    public static Task<ConstructAlgoParametersForClosingPositionResult> ConstructTWAPAlgoParameters(IExecutionAlgoHelper executionAlgoHelper,
        ClosePositionWithAlgoParameters input, OrderCreationSource creationSource = OrderCreationSource.SW)
    {
        if (input.ClosePositionWithAlgoConfiguration is not ClosePositionWithTWAPConfiguration twap)
            return Task.FromResult(ConstructAlgoParametersForClosingPositionResult.Failed($"{input.ClosePositionWithAlgoConfiguration?.DisplayName} is not a TWAP configuration."));

        var parameters = new SmartTWAPParams
        {
            TotalTimeSpanInSeconds = twap.TotalTimeSpanInSeconds,
            DeviationPercent = twap.Deviation,
        };
        return ValidateAsync(executionAlgoHelper, ExecutionAlgoName.SmartTWAP, Fill(parameters, input), creationSource);
    }

    /// <summary>
    /// AdaptiveChase parameters from the clip sizes and chase distance worked out for the close.
    /// </summary>
    public static Task<ConstructAlgoParametersForClosingPositionResult> ConstructAdaptiveChaseAlgoParameters(IExecutionAlgoHelper executionAlgoHelper,
        ClosePositionWithAlgoParameters input, OrderCreationSource creationSource = OrderCreationSource.SW)
    {
        if (input is not ClosePositionWithAdaptiveChaseParameters chase)
            return Task.FromResult(ConstructAlgoParametersForClosingPositionResult.Failed("AdaptiveChase needs clip sizes and a chase distance."));

        var parameters = new AdaptiveChaseParams
        {
            MinOrderSize = chase.MinOrderSize,
            MaxOrderSize = chase.MaxOrderSize,
            ChaseDistance = chase.ChaseDistance,
        };
        return ValidateAsync(executionAlgoHelper, ExecutionAlgoName.AdaptiveChase, Fill(parameters, input), creationSource);
    }

    /// <summary>
    /// The fields every close algo shares; the side closes the position.
    /// </summary>
    private static ExecutionAlgoParameters Fill(ExecutionAlgoParameters parameters, ClosePositionWithAlgoParameters input)
    {
        var update = new UpdateTradeActionParameters(input.Quantity < 0 ? BuySell.Sell : BuySell.Buy, input.Quantity, true, input.AccountInstrument.HedgeMode);
        parameters.ApiKeyDTO = input.ApiKey;
        parameters.SymbolSW = input.AccountInstrument.SymbolSW;
        parameters.TotalOrderQuantity = update.GetOrderVolumeBasedOnBuySell();
        parameters.OrderSide = update.GetOrderSide();
        parameters.ReduceOnly = input.AccountInstrument.ReduceOnlyMarketSupported && !input.AccountInstrument.HedgeMode;
        parameters.MinValueInDefaultQuantityCurrency = input.MinValueInDefaultQuantityCurrency;
        return parameters;
    }

    private static async Task<ConstructAlgoParametersForClosingPositionResult> ValidateAsync(IExecutionAlgoHelper executionAlgoHelper, ExecutionAlgoName algoName,
        ExecutionAlgoParameters parameters, OrderCreationSource creationSource)
    {
        var feedback = await executionAlgoHelper.GetValdidationFeedBack(algoName, parameters, creationSource);
        return new ConstructAlgoParametersForClosingPositionResult
        {
            AlgoParameters = parameters,
            ValidationFeedbacks = feedback,
            ErrorMessage = feedback.FirstOrDefault(x => x.ValidationFeedbackType == ValidationFeedbackType.Error)?.Message,
        };
    }
}

/// <summary>
/// The parameters built for a close algo and what validation said of them. HasError is set by an
/// error message or by any Error feedback.
/// </summary>
public class ConstructAlgoParametersForClosingPositionResult
{
    public ExecutionAlgoParameters? AlgoParameters { get; init; }
    public List<ValidationFeedback> ValidationFeedbacks { get; init; } = new();
    public string? ErrorMessage { get; init; }
    public bool HasError => ErrorMessage != null || ValidationFeedbacks.Any(x => x.ValidationFeedbackType == ValidationFeedbackType.Error);

    internal static ConstructAlgoParametersForClosingPositionResult Failed(string message) => new() { ErrorMessage = message };
}

/// <summary>
/// For one position: the close algo action, or none with the feedback saying why.
/// </summary>
public class CreateCloseWithAlgoActionsResult
{
    public SWPositionDTO Position { get; init; }
    public ClosePositionAlgoTradeAction? ClosePositionAlgoTradeAction { get; init; }
    public List<ValidationFeedback> ValidationFeedback { get; init; } = new();
}

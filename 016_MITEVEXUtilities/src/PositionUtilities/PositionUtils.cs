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
/// What closing a position with an algo needs: the position, its account and instrument, the
/// saved close template and the signed quantity to trade (opposite in sign to the position).
/// </summary>
public class ClosePositionWithAlgoParameters
{
    public AccountInstrumentDTO AccountInstrument { get; set; } = null!;
    public SWPositionDTO Position { get; set; } = null!;
    public ApiKeyDTO ApiKey { get; set; } = null!;
    public ClosePositionWithAlgoConfiguration ClosePositionWithAlgoConfiguration { get; set; } = null!;
    public decimal MinValueInDefaultQuantityCurrency { get; set; }
    public decimal Quantity { get; set; }
}

/// <summary>
/// The adaptive chase close also carries its clip sizes and chase distance, already rounded to
/// the instrument's steps.
/// </summary>
public class ClosePositionWithAdaptiveChaseParameters : ClosePositionWithAlgoParameters
{
    public decimal MaxOrderSize { get; set; }
    public decimal MinOrderSize { get; set; }
    public decimal ChaseDistance { get; set; }
}

public class ConstructAlgoParametersForClosingPositionResult
{
    public ExecutionAlgoParameters? AlgoParameters { get; set; }
    public List<ValidationFeedback> ValidationFeedbacks { get; set; } = [];
    public string? ErrorMessage { get; set; }
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
}

public class CreateCloseWithAlgoActionsResult
{
    public SWPositionDTO Position { get; set; } = null!;
    public ClosePositionAlgoTradeAction? ClosePositionAlgoTradeAction { get; set; }
    public List<ValidationFeedback> ValidationFeedback { get; set; } = [];
}

/// <summary>
/// Building the orders and algos that close positions, shared by the positions grid, the chart's
/// close command and the Telegram controller.
/// </summary>
public static class PositionUtils
{
    public static Dictionary<string, List<SWPositionDTO>> GroupByUniqueAccountId(IEnumerable<SWPositionDTO> positions) =>
        positions.GroupBy(position => position.ApiKeyUniqueId).ToDictionary(group => group.Key, group => group.ToList());

    /// <summary>
    /// The mark price, else the last price; false when neither is known and positive.
    /// </summary>
    public static bool TryGetPrice(SWPositionDTO position, out decimal? price)
    {
        price = position.MarkPriceQuoteCurrency is > 0 ? position.MarkPriceQuoteCurrency : position.LastPriceQuoteCurrency;
        if (price is > 0)
            return true;
        price = null;
        return false;
    }

    public static async Task<decimal?> GetMinValueInDefaultCurrency(ITheCurrencyConverter currencyConverter, AccountInstrumentDTO accountInstrument, SWPositionDTO position) =>
        TryGetPrice(position, out var price)
            ? await currencyConverter.GetMinimumValueInDefaultQuantityCurrency(accountInstrument, price!.Value)
            : null;

    /// <summary>
    /// One market close per position whose instrument the account holds; the others are skipped.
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
    /// A market order for the given fraction of the position, in the opposite direction and
    /// rounded to the quantity step, split into orders the instrument's size limits accept.
    /// </summary>
    public static async Task<ClosePositionPlaceOrderTradeAction> CreateCloseAtMarketAction(SWPositionDTO position, ApiKeyDTO apiKey, AccountInstrumentDTO accountInstrument,
        decimal percentageToClose, OrderCreationSource creationSource, ITheCurrencyConverter currencyConverter, IBob bob)
    {
        var quantity = percentageToClose >= 1m
            ? -position.QuantityExchange
            : accountInstrument.RoundToQuantityStepSize(-position.QuantityExchange * percentageToClose);
        var order = new SWPlaceMarketOrder
        {
            SymbolSW = position.SymbolSW,
            Quantity = quantity,
            OrderSide = ExchangeUtils.GetOrderSide(quantity >= 0 ? BuySell.Buy : BuySell.Sell, accountInstrument.HedgeMode ? position.PositionSide : PositionSide.BOTH),
            MarginMode = position.MarginMode,
            ReduceOnly = accountInstrument is { ReduceOnlyMarketSupported: true, HedgeMode: false },
            OrderCreationSource = creationSource,
        };
        var action = new ClosePositionPlaceOrderTradeAction(apiKey, accountInstrument, order, [], position);
        action.CorrectlySizedOrders.AddRange(await GetCorrectlySizedOrders(action, position, currencyConverter, bob));
        return action;
    }

    public static Task<List<SWPlaceOrder>> GetCorrectlySizedOrders(ClosePositionPlaceOrderTradeAction action, SWPositionDTO position, ITheCurrencyConverter currencyConverter, IBob bob)
    {
        decimal? price = bob.TryGetSWPrice(position.SymbolSW, out var swPrice) ? swPrice.MarkPrice ?? swPrice.LastPrice : null;
        if (price is not > 0)
            TryGetPrice(position, out price);
        return ExchangeUtils.GetCorrectlySizedOrders(currencyConverter, action.AccountInstrument, action.Order,
            () => Task.FromResult(price),
            () => Task.FromResult(price * Math.Abs(action.Order.Quantity)),
            () => Task.FromResult<OrderBookSnapshot?>(null));
    }

    public static Task<ConstructAlgoParametersForClosingPositionResult> ConstructTWAPAlgoParameters(IExecutionAlgoHelper executionAlgoHelper, ClosePositionWithAlgoParameters input,
        OrderCreationSource creationSource = OrderCreationSource.FromEngine_ClosePositionsAlgo)
    {
        var configuration = (ClosePositionWithTWAPConfiguration)input.ClosePositionWithAlgoConfiguration;
        var parameters = new SmartTWAPParams
        {
            TotalTimeSpanInSeconds = configuration.TotalTimeSpanInSeconds,
            DeviationPercent = configuration.Deviation,
        };
        return ValidateAsync(executionAlgoHelper, ExecutionAlgoName.SmartTWAP, SetupCloseParameters(parameters, input), creationSource);
    }

    public static Task<ConstructAlgoParametersForClosingPositionResult> ConstructAdaptiveChaseAlgoParameters(IExecutionAlgoHelper executionAlgoHelper, ClosePositionWithAlgoParameters input,
        OrderCreationSource creationSource = OrderCreationSource.FromEngine_ClosePositionsAlgo)
    {
        if (input is not ClosePositionWithAdaptiveChaseParameters adaptive)
            return Task.FromResult(new ConstructAlgoParametersForClosingPositionResult { ErrorMessage = "The adaptive chase close has no clip sizes or chase distance." });
        var parameters = new AdaptiveChaseParams
        {
            MaxOrderSize = adaptive.MaxOrderSize,
            MinOrderSize = adaptive.MinOrderSize,
            ChaseDistance = adaptive.ChaseDistance,
        };
        return ValidateAsync(executionAlgoHelper, ExecutionAlgoName.AdaptiveChase, SetupCloseParameters(parameters, input), creationSource);
    }

    private static ExecutionAlgoParameters SetupCloseParameters(ExecutionAlgoParameters parameters, ClosePositionWithAlgoParameters input)
    {
        parameters.ApiKeyDTO = input.ApiKey;
        parameters.SymbolSW = input.Position.SymbolSW;
        parameters.TotalOrderQuantity = input.Quantity;
        parameters.OrderSide = ExchangeUtils.GetOrderSide(input.Quantity >= 0 ? BuySell.Buy : BuySell.Sell,
            input.AccountInstrument.HedgeMode ? input.Position.PositionSide : PositionSide.BOTH);
        parameters.ReduceOnly = input.AccountInstrument.PositionMode != PositionMode.Hedge;
        parameters.MinValueInDefaultQuantityCurrency = input.MinValueInDefaultQuantityCurrency;
        return parameters;
    }

    /// <summary>
    /// Errors and unmet requirements fail the result with their messages; warnings pass with it.
    /// </summary>
    private static async Task<ConstructAlgoParametersForClosingPositionResult> ValidateAsync(IExecutionAlgoHelper executionAlgoHelper, ExecutionAlgoName algoName,
        ExecutionAlgoParameters parameters, OrderCreationSource creationSource)
    {
        var feedback = await executionAlgoHelper.GetValdidationFeedBack(algoName, parameters, creationSource);
        var failures = feedback.Where(x => x.ValidationFeedbackType != ValidationFeedbackType.Warning).ToList();
        return new ConstructAlgoParametersForClosingPositionResult
        {
            AlgoParameters = failures.Count == 0 ? parameters : null,
            ValidationFeedbacks = feedback,
            ErrorMessage = failures.Count == 0 ? null : string.Join(Environment.NewLine, failures.Select(x => x.Message)),
        };
    }
}

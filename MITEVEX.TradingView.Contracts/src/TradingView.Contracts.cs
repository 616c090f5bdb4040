/*
 * Defines the records and two async interfaces a host implements to supply broker state, order and
 * position commands, ticket previews and market data. Broker commands report progress through a
 * string callback and finish with a result record. The datafeed pushes realtime bars and
 * cache-reset signals through callbacks. Two members have default bodies, so implementers may omit
 * the known-ids state overload and symbol search.
 */
using System.Text.Json;

namespace MITEVEX.TradingView;

public sealed record TradingViewBrokerState(
    TradingViewBrokerAccount? Account,
    IReadOnlyList<TradingViewBrokerOrder> Orders,
    IReadOnlyList<TradingViewBrokerPosition> Positions)
{
    /// <summary>
    /// One shared instance with a null account and zero-length order and position lists.
    /// </summary>
    public static TradingViewBrokerState Empty { get; } = new(null, Array.Empty<TradingViewBrokerOrder>(), Array.Empty<TradingViewBrokerPosition>());
}

public sealed record TradingViewBrokerExecution(string Key, string Symbol, double Price, double Quantity, string Side, long Time);

public sealed record TradingViewBrokerExecutionDelta(
    IReadOnlyList<TradingViewBrokerExecution> Upserts,
    IReadOnlyList<string> DeletedKeys);

/// <summary>
/// Canceled defaults to false and Message to null, so new(true) is a plain success.
/// </summary>
public sealed record TradingViewBrokerCommandResult(bool Succeeded, bool Canceled = false, string? Message = null)
{
    /// <summary>
    /// Always sets Canceled to false, so a canceled outcome has to be built with the constructor.
    /// </summary>
    public static TradingViewBrokerCommandResult Failed(string message) => new(false, false, message);
}

public sealed record TradingViewTicketPreviewLine(
    string Id,
    string Role,
    string Side,
    double Price,
    double Quantity,
    string Label,
    string Tooltip,
    bool Editable);

public sealed record TradingViewTicketPreview(IReadOnlyList<TradingViewTicketPreviewLine> Lines);

public interface ITradingViewBroker
{
    ValueTask<TradingViewBrokerState> GetStateAsync(CancellationToken cancellationToken = default);
    ValueTask<IReadOnlyList<TradingViewBrokerExecution>> GetExecutionsAsync(CancellationToken cancellationToken = default);
    ValueTask<TradingViewTicketPreview> GetTicketPreviewAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The onProgress callback receives text updates while the command runs; the returned record
    /// carries the final outcome.
    /// </summary>
    ValueTask<TradingViewBrokerCommandResult> ModifyOrderPriceAsync(
        string orderId,
        double requestedPrice,
        Func<string, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken = default);
    ValueTask<TradingViewBrokerCommandResult> CancelOrderAsync(
        string orderId,
        Func<string, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken = default);
    ValueTask<TradingViewBrokerCommandResult> ClosePositionAsync(
        string positionId,
        Func<string, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken = default);
    ValueTask MoveTicketPreviewLinePriceAsync(string lineId, double requestedPrice, CancellationToken cancellationToken = default);
    ValueTask<JsonElement> ExecutePersistenceCommandAsync(
        string operation,
        JsonElement payload,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body discards knownOrderIds and calls the one-argument overload, so implementers
    /// that don't override it return the full state on every call.
    /// </summary>
    ValueTask<TradingViewBrokerState> GetStateAsync(
        IReadOnlySet<string>? knownOrderIds,
        CancellationToken cancellationToken) => GetStateAsync(cancellationToken);
}

public interface ITradingViewDatafeed
{
    ValueTask<TradingViewDatafeedConfiguration> GetConfigurationAsync(CancellationToken cancellationToken = default);
    ValueTask<TradingViewSymbol> ResolveSymbolAsync(string symbol, CancellationToken cancellationToken = default);
    ValueTask<TradingViewHistoryResult> GetBarsAsync(TradingViewHistoryRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned handle belongs to the caller to dispose; the reset callback carries only a
    /// token, no bar.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeBarsAsync(
        TradingViewRealtimeRequest request,
        Func<TradingViewBar, CancellationToken, ValueTask> onRealtimeBar,
        Func<CancellationToken, ValueTask> onResetCacheNeeded,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body returns an empty array, so a datafeed without search yields no matches
    /// instead of failing.
    /// </summary>
    ValueTask<IReadOnlyList<TradingViewSymbol>> SearchSymbolsAsync(
        TradingViewSymbolSearchRequest request,
        CancellationToken cancellationToken = default) =>
        ValueTask.FromResult<IReadOnlyList<TradingViewSymbol>>(Array.Empty<TradingViewSymbol>());
}

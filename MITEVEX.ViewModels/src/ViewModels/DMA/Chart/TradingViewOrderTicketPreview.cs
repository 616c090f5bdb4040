/*
 * Builds the chart's order-ticket preview: lines for one limit price or for a Scale plan and its
 * two bounds, serialized as JSON for the widget. A service holds the current snapshot and raises
 * PreviewChanged only when a published snapshot differs. When the chart asks to move a line, the
 * service checks the request against that snapshot and forwards it through PriceChangeRequested.
 * TryGetScaleBoundPrice clamps a dragged bound.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart;

/// <summary>
/// These strings go into each line's "role" JSON field and are compared with ordinal equality.
/// </summary>
public static class TradingViewOrderTicketPreviewRoles
{
    public const string Limit = "limit";
    public const string ScaleLevel = "scaleLevel";
    public const string ScaleUpperBound = "scaleUpperBound";
    public const string ScaleLowerBound = "scaleLowerBound";

    /// <summary>
    /// Scale levels are left out, so a request naming a level line is refused.
    /// </summary>
    public static bool CanChangePrice(string role) =>
        role == Limit || role == ScaleUpperBound || role == ScaleLowerBound;
}

/// <summary>
/// One horizontal chart line. The JsonPropertyName attributes fix the camelCase names the widget
/// reads.
/// </summary>
public sealed record TradingViewOrderTicketPreviewLine(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("side")] string Side,
    [property: JsonPropertyName("price")] decimal Price,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("tooltip")] string Tooltip,
    [property: JsonPropertyName("quantity")] decimal? Quantity = null,
    [property: JsonPropertyName("editable")] bool Editable = false);

public sealed record TradingViewOrderTicketPreview
{
    public TradingViewOrderTicketPreview(Guid TicketId, string AccountId, int InstrumentHashCode, string SymbolSW, IReadOnlyList<TradingViewOrderTicketPreviewLine> Lines)
    {
        this.TicketId = TicketId;
        this.AccountId = AccountId;
        this.InstrumentHashCode = InstrumentHashCode;
        this.SymbolSW = SymbolSW;
        this.Lines = Lines;
    }

    /// <summary>
    /// The ticket, account, instrument and symbol stay out of the JSON. They serve SnapshotsEqual
    /// and the matching of price-change requests.
    /// </summary>
    [JsonIgnore]
    public Guid TicketId { get; init; }

    [JsonIgnore]
    public string AccountId { get; init; }

    [JsonIgnore]
    public int InstrumentHashCode { get; init; }

    [JsonIgnore]
    public string SymbolSW { get; init; }

    [JsonPropertyName("lines")]
    public IReadOnlyList<TradingViewOrderTicketPreviewLine> Lines { get; init; }

    // Backward-compatible wire shape for older widget bundles. These fields are only
    // emitted for a single-limit snapshot; other snapshots rely on the lines alone.
    [JsonPropertyName("side")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string LegacyLimitSide => LegacyLimitLine?.Side;

    [JsonPropertyName("price")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? LegacyLimitPrice => LegacyLimitLine?.Price;

    [JsonPropertyName("quantity")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? LegacyLimitQuantity => LegacyLimitLine?.Quantity;

    [JsonIgnore]
    private TradingViewOrderTicketPreviewLine LegacyLimitLine =>
        Lines.Count == 1 && Lines[0].Role == TradingViewOrderTicketPreviewRoles.Limit
            ? Lines[0]
            : null;
}

public static class TradingViewOrderTicketPreviewProjector
{
    /// <summary>
    /// Only "buy" gets the Buy label; any other side, null included, is labelled Sell.
    /// TryRequestPriceChange finds the dragged line by the fixed Id "ticket-limit".
    /// </summary>
    public static TradingViewOrderTicketPreviewLine CreateLimitLine(string side, decimal price, decimal? quantity, bool editable)
    {
        var label = side == "buy" ? "Buy" : "Sell";
        return new TradingViewOrderTicketPreviewLine(
            Id: "ticket-limit",
            Role: TradingViewOrderTicketPreviewRoles.Limit,
            Side: side,
            Price: price,
            Label: $"{label} limit preview",
            Tooltip: "Ixnoren order ticket preview",
            Quantity: quantity,
            Editable: editable);
    }

    /// <summary>
    /// Converts the Scale planner output into preview lines. Child orders at the same rounded
    /// price share one line that shows their count; levels equal to a bound are left to the
    /// bound lines, which are appended last.
    /// </summary>
    public static IReadOnlyList<TradingViewOrderTicketPreviewLine> CreateScaleLines(
        IEnumerable<decimal> generatedPrices,
        string side,
        decimal priceStep,
        decimal upperBound,
        decimal lowerBound,
        bool isOffBook)
    {
        // TryGetScaleBoundPrice refuses a step that is not positive, so bounds are draggable only
        // with a positive step.
        var boundsEditable = priceStep > 0m;
        var childTooltip = isOffBook
            ? "Off-book Scale preview: levels will be placed sequentially."
            : "Planned Scale child-order price.";
        var labelSuffix = isOffBook ? " (sequential)" : string.Empty;

        // Example for buy with step 0.05: 10.07, 10.06 and 10.02 round to 10.05, 10.05 and 10.00.
        // The two 10.05 values become one line "Scale preview ×2", and 10.00 is dropped if it
        // equals the lower bound. Rounded prices at or below zero are discarded before grouping.
        var lines = generatedPrices
            .Select(price => RoundScalePrice(price, side, priceStep))
            .Where(price => price > 0m)
            .GroupBy(price => price)
            .Where(group => group.Key != upperBound && group.Key != lowerBound)
            .Select(group =>
            {
                var price = group.Key;
                var count = group.Count();
                var countSuffix = count > 1 ? $" ×{count}" : string.Empty;
                return new TradingViewOrderTicketPreviewLine(
                    Id: $"scale-level:{price.ToString("G29", global::System.Globalization.CultureInfo.InvariantCulture)}",
                    Role: TradingViewOrderTicketPreviewRoles.ScaleLevel,
                    Side: side,
                    Price: price,
                    Label: $"Scale preview{countSuffix}{labelSuffix}",
                    Tooltip: childTooltip);
            })
            .ToList();

        // The bounds are always appended, even when no level remains. A Scale preview therefore
        // has at least two lines and never takes the legacy single-limit shape.
        lines.Add(new TradingViewOrderTicketPreviewLine(
            Id: "scale-upper-bound",
            Role: TradingViewOrderTicketPreviewRoles.ScaleUpperBound,
            Side: side,
            Price: upperBound,
            Label: "Scale upper bound",
            Tooltip: boundsEditable
                ? "Drag to update the Scale upper price bound."
                : "Ixnoren Scale upper price bound preview.",
            Editable: boundsEditable));
        lines.Add(new TradingViewOrderTicketPreviewLine(
            Id: "scale-lower-bound",
            Role: TradingViewOrderTicketPreviewRoles.ScaleLowerBound,
            Side: side,
            Price: lowerBound,
            Label: "Scale lower bound",
            Tooltip: boundsEditable
                ? "Drag to update the Scale lower price bound."
                : "Ixnoren Scale lower price bound preview.",
            Editable: boundsEditable));
        return lines.AsReadOnly();
    }

    /// <summary>Rounds buy prices down and sell prices up to the price step.</summary>
    public static decimal RoundScalePrice(decimal price, string side, decimal priceStep)
    {
        // Example with step 0.05: 10.07 becomes 10.05 for buy (floor of 201.4) and 10.10 for any
        // other side (ceiling).
        if (priceStep <= 0m)
            return price;

        return side == "buy"
            ? Math.Floor(price / priceStep) * priceStep
            : Math.Ceiling(price / priceStep) * priceStep;
    }

    /// <summary>
    /// Validates a transient Scale-bound drag without mutating a live order. Only the bound
    /// roles are accepted, and the candidate must stay at least one step away from the other bound.
    /// </summary>
    public static bool TryGetScaleBoundPrice(string role, decimal requestedPrice, decimal? currentUpperBound, decimal? currentLowerBound, decimal priceStep, out decimal boundPrice)
    {
        boundPrice = 0m;
        // The pattern "is not > 0m" also refuses a null bound.
        if (requestedPrice <= 0m || priceStep <= 0m || currentUpperBound is not > 0m || currentLowerBound is not > 0m)
            return false;

        try
        {
            var roundedPrice = TradingViewTradingProjector.RoundPriceToStep(requestedPrice, priceStep);
            if (role == TradingViewOrderTicketPreviewRoles.ScaleUpperBound)
            {
                // The upper bound can't drop below one step above the lower bound, rounded up to
                // the grid. Example: a lower bound of 10.00 with step 0.05 gives 10.05, so a drag
                // to 9.80 yields 10.05.
                var minimumUpper = Math.Ceiling((currentLowerBound.Value + priceStep) / priceStep) * priceStep;
                boundPrice = Math.Max(roundedPrice, minimumUpper);
            }
            else if (role == TradingViewOrderTicketPreviewRoles.ScaleLowerBound)
            {
                // The lower bound follows the mirror rule. An upper bound of 10.50 with step 0.05
                // caps it at 10.45, so a drag to 11.00 yields 10.45. A cap at or below zero fails
                // the final check.
                var maximumLower = Math.Floor((currentUpperBound.Value - priceStep) / priceStep) * priceStep;
                boundPrice = Math.Min(roundedPrice, maximumLower);
            }
            else
            {
                return false;
            }

            return boundPrice > 0m;
        }
        catch (OverflowException)
        {
            // Decimal division and multiplication can overflow near the edge of decimal's range.
            // Such a drag is refused with a zero price.
            boundPrice = 0m;
            return false;
        }
    }
}

/// <summary>
/// Holds the single current preview and relays drag requests. Reads and writes of the snapshot go
/// through _sync, and both events are raised after the lock is released.
/// </summary>
public sealed class TradingViewOrderTicketPreviewService
{
    private readonly object _sync = new();
    private TradingViewOrderTicketPreview _current;

    public event Action PreviewChanged;
    public event Action<TradingViewOrderTicketPreview, TradingViewOrderTicketPreviewLine, decimal> PriceChangeRequested;

    public TradingViewOrderTicketPreview Current
    {
        get
        {
            lock (_sync)
                return _current;
        }
    }

    public void Publish(TradingViewOrderTicketPreview preview)
    {
        lock (_sync)
        {
            // Publishing an equal snapshot is a no-op, so listeners are not notified a second
            // time.
            if (SnapshotsEqual(_current, preview))
                return;
            _current = preview;
        }

        PreviewChanged?.Invoke();
    }

    public void Refresh()
    {
        PreviewChanged?.Invoke();
    }

    /// <summary>
    /// The request must match the snapshot's account, instrument hash and symbol. It must also name
    /// an editable line whose role allows price changes, give a positive price and find a
    /// subscribed handler. Otherwise nothing is raised and the method returns false.
    /// </summary>
    public bool TryRequestPriceChange(string accountId, int instrumentHashCode, string symbolSW, string lineId, decimal price)
    {
        TradingViewOrderTicketPreview snapshot;
        TradingViewOrderTicketPreviewLine line;
        Action<TradingViewOrderTicketPreview, TradingViewOrderTicketPreviewLine, decimal> requested;
        lock (_sync)
        {
            snapshot = _current;
            line = snapshot?.Lines.FirstOrDefault(candidate => candidate.Id == lineId);
            // The handler is copied under the lock and invoked outside it. It gets the snapshot
            // and line captured at check time, even if a newer preview is published in the
            // meantime.
            requested = PriceChangeRequested;
            if (snapshot is null || snapshot.AccountId != accountId || snapshot.InstrumentHashCode != instrumentHashCode
                || snapshot.SymbolSW != symbolSW || line is null || !line.Editable
                || !TradingViewOrderTicketPreviewRoles.CanChangePrice(line.Role) || price <= 0m || requested is null)
            {
                return false;
            }
        }

        requested(snapshot, line, price);
        return true;
    }

    private static bool SnapshotsEqual(TradingViewOrderTicketPreview first, TradingViewOrderTicketPreview second)
    {
        if (ReferenceEquals(first, second))
            return true;
        if (first is null || second is null)
            return false;

        // Record equality on the preview would compare Lines by reference. The lines are therefore
        // compared one by one, and each line record compares by value.
        return first.TicketId == second.TicketId
            && first.AccountId == second.AccountId
            && first.InstrumentHashCode == second.InstrumentHashCode
            && first.SymbolSW == second.SymbolSW
            && first.Lines.SequenceEqual(second.Lines);
    }
}

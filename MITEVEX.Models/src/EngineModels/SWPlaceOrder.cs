using MITEVEX.WebService.Models;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A request to place an order. Quantity is signed: positive buys, negative sells. The concrete
/// order kinds carry a type discriminator so a stored request reads back as the same kind.
/// </summary>
[JsonDerivedType(typeof(SWPlaceMarketOrder), nameof(SWPlaceMarketOrder))]
[JsonDerivedType(typeof(SWPlaceLimitOrder), nameof(SWPlaceLimitOrder))]
[JsonDerivedType(typeof(SWPlaceMaxPercentSlippageIOCLimitOrder), nameof(SWPlaceMaxPercentSlippageIOCLimitOrder))]
[JsonDerivedType(typeof(MITEVEX.Engine.Utilities.SWPlaceBacktestingLimitOrder), nameof(MITEVEX.Engine.Utilities.SWPlaceBacktestingLimitOrder))]
[JsonDerivedType(typeof(MITEVEX.Engine.Utilities.SWPlaceBacktestingMarketOrder), nameof(MITEVEX.Engine.Utilities.SWPlaceBacktestingMarketOrder))]
public abstract class SWPlaceOrder
{
    public string SymbolSW { get; set; }
    public decimal Quantity { get; set; }
    public OrderSide OrderSide { get; set; }
    public BuySell BuySell => Quantity >= 0 ? BuySell.Buy : BuySell.Sell;
    public MarginMode MarginMode { get; set; }
    public bool ReduceOnly { get; set; }
    public string? ClientOrderId { get; set; }
    public Guid? SourceGuid { get; set; }
    public OrderCreationSource OrderCreationSource { get; set; }
    public bool ProvideTradingFeedback { get; set; } = true;
    [JsonIgnore]
    public SyncHelper? SyncHelper { get; set; }

    /// <summary>
    /// Sources are flags: each call adds one to those already set.
    /// </summary>
    public void AddOrderCreationSource(OrderCreationSource source) => OrderCreationSource |= source;
}

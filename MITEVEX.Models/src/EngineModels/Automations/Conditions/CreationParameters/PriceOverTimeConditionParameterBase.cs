using System.Text.Json.Serialization;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;

/// <summary>
/// A condition on an instrument's price reaching TargetPrice, from below (GreaterThan) or above
/// (LessThan). With SecondsToRemainWithinRange the price must stay there that long. A condition
/// model holds it under this type, so it is saved as its concrete kind.
/// </summary>
[JsonDerivedType(typeof(LastPriceConditionParameters), nameof(LastPriceConditionParameters))]
[JsonDerivedType(typeof(BBOPriceConditionParameters), nameof(BBOPriceConditionParameters))]
[JsonDerivedType(typeof(SweepPriceConditionParameters), nameof(SweepPriceConditionParameters))]
public abstract class PriceOverTimeConditionParameterBase : IConditionParameters
{
    public abstract ConditionType ConditionType { get; }

    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite Site { get; set; }
    public string SymbolSW { get; set; }
    public decimal TargetPrice { get; set; }
    public PriceBasedConditionOperators PriceBasedConditionOperator { get; set; }
    public int? SecondsToRemainWithinRange { get; set; }

    /// <summary>
    /// The name of the watched price, as the short message shows it.
    /// </summary>
    protected abstract string PriceName { get; }

    /// <summary>
    /// For example "BTC-USDT Last Price >= 65000 for 30s".
    /// </summary>
    public string GetShortMessage()
    {
        string comparison = PriceBasedConditionOperator == PriceBasedConditionOperators.GreaterThan ? ">=" : "<=";
        string hold = SecondsToRemainWithinRange is int seconds ? $" for {seconds}s" : "";
        return $"{SymbolSW} {PriceName} {comparison} {TargetPrice}{hold}";
    }
}

public class LastPriceConditionParameters : PriceOverTimeConditionParameterBase
{
    public override ConditionType ConditionType => ConditionType.LastPrice;

    protected override string PriceName => "Last Price";
}

public class BBOPriceConditionParameters : PriceOverTimeConditionParameterBase
{
    public override ConditionType ConditionType => ConditionType.BBOPrice;

    public BBOSide BBOSide { get; set; }

    protected override string PriceName => BBOSide == BBOSide.Bid ? "Best Bid" : "Best Ask";
}

/// <summary>
/// The average price a market order of Quantity on Side would fill at, read from the order book.
/// </summary>
public class SweepPriceConditionParameters : PriceOverTimeConditionParameterBase
{
    public override ConditionType ConditionType => ConditionType.SweepPrice;

    public decimal Quantity { get; set; }
    public BuySell Side { get; set; }

    protected override string PriceName => $"{Side} {Quantity} Sweep Price";
}

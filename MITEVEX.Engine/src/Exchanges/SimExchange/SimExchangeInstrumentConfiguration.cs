using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// The trading rules of one simulated instrument. An empty SettlementCurrency makes it spot; with
/// one it is a linear perpetual settled in that currency.
/// </summary>
public class SimExchangeInstrumentConfiguration
{
    public string BaseCurrency { get; set; } = "BTC";
    public string QuoteCurrency { get; set; } = "USDT";
    public string SettlementCurrency { get; set; } = string.Empty;
    public decimal MinQuantity { get; set; } = 0.00005m;
    public decimal MaxQuantityLimit { get; set; } = 5m;
    public decimal MaxQuantityMarket { get; set; } = 1m;
    public decimal PriceStepSize { get; set; } = 0.01m;
    public bool PostOnlySupported { get; set; } = true;
    public bool MarketOrdersSupported { get; set; } = true;
    public bool CanDoNativeAmendOrder { get; set; } = true;
    public bool CanCancelAdvancedOrder { get; set; } = true;
    public bool MarginModeRequired { get; set; }
    public bool ReduceOnlyMarketSupported { get; set; } = true;
    public List<TimeInForce> SupportedTimeInForce { get; set; } = new() { TimeInForce.GoodTillCancel, TimeInForce.FillOrKill, TimeInForce.ImmediateOrCancel, TimeInForce.GoodTillDate };
}

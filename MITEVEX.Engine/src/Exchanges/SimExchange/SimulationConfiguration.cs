using System.Text.Json.Serialization;
using MITEVEX.Engine.Exchanges.SimExchange.Matching;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// How the simulated exchange makes a market in one instrument: the simulated market maker quotes
/// BookDepth levels a side, PriceLevelDistance (a fraction of the mid) apart, and every
/// TimerIntervalMilliseconds the mid moves with Trend and Volatility and simulated takers trade
/// about MeanTradeSize, more often for a higher Throughput. The same Seed replays the same market.
/// </summary>
public class SimulationConfiguration
{
    /// <summary>
    /// The instrument's exchange symbol.
    /// </summary>
    public string Symbol { get; set; } = string.Empty;
    public SimulatedVolatility Volatility { get; set; } = SimulatedVolatility.Low;
    public SimulatedTrend Trend { get; set; } = SimulatedTrend.Sideways;
    public SimulatedThroughput Throughput { get; set; } = SimulatedThroughput.Low;
    /// <summary>
    /// Not persisted: a loaded configuration uses the standard fee schedule.
    /// </summary>
    [JsonIgnore]
    public IFeeProvider FeeProvider { get; set; } = new FeeProvider();
    /// <summary>
    /// Quantity step of simulated orders.
    /// </summary>
    public decimal StepSize { get; set; } = 0.001m;
    /// <summary>
    /// Decimal places the simulated mid price is rounded to.
    /// </summary>
    public int QuoteCurrencyDecimalPlaces { get; set; } = 2;
    public double MidPrice { get; set; } = 50_000d;
    public int BookDepth { get; set; } = 20;
    public double PriceLevelDistance { get; set; } = 0.0005d;
    public int TimerIntervalMilliseconds { get; set; } = 1_000;
    public int Seed { get; set; }
    public double MeanTradeSize { get; set; } = 0.03d;
    /// <summary>
    /// While true the simulation neither moves the market nor trades; resting orders stay and
    /// accounts can still trade with each other.
    /// </summary>
    public bool TradingHalted { get; set; }
}

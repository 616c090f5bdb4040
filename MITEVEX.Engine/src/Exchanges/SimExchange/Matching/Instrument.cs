namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// One listed instrument of the simulated exchange. Symbol is its numeric key in the repository;
/// SymbolExchange is the name the exchange's REST and socket messages use.
/// </summary>
public class Instrument
{
    public int Symbol { get; set; }
    public string SymbolExchange { get; set; } = string.Empty;
    public SimExchangeInstrumentConfiguration Configuration { get; set; } = new();
    public SimulationConfiguration Simulation { get; set; } = new();
    /// <summary>
    /// False once the instrument is marked not tradeable; orders for it are then rejected.
    /// </summary>
    public bool Tradeable { get; set; } = true;

    /// <summary>
    /// An instrument with a settlement currency is a linear perpetual settled in that currency;
    /// one without is spot.
    /// </summary>
    public bool IsPerpetual => !string.IsNullOrEmpty(Configuration.SettlementCurrency);
}

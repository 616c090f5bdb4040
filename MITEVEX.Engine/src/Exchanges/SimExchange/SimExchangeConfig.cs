using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// Everything that defines the simulated exchange: its instruments, how each is simulated and
/// whether it can be traded. This is what the exchange saves and starts from.
/// </summary>
public class SimExchangeConfig
{
    public List<SimExchangeInstrument> SimExchangeInstruments { get; set; } = new();

    /// <summary>
    /// The listing the exchange starts with when nothing was saved: BTC and ETH spot against USDT
    /// and a BTC perpetual settled in USDT, each with a minimum quantity of one quantity step.
    /// </summary>
    public static SimExchangeConfig CreateDefault() => new()
    {
        SimExchangeInstruments =
        {
            new SimExchangeInstrument
            {
                SimulationConfiguration = new SimulationConfiguration { Symbol = "BTCUSDT", MidPrice = 60_000d, Seed = 1 },
                SimExchangeInstrumentConfiguration = new SimExchangeInstrumentConfiguration { BaseCurrency = "BTC", QuoteCurrency = "USDT", MinQuantity = 0.001m },
            },
            new SimExchangeInstrument
            {
                SimulationConfiguration = new SimulationConfiguration { Symbol = "ETHUSDT", MidPrice = 3_000d, Seed = 2, StepSize = 0.01m, MeanTradeSize = 0.5d },
                SimExchangeInstrumentConfiguration = new SimExchangeInstrumentConfiguration { BaseCurrency = "ETH", QuoteCurrency = "USDT", MinQuantity = 0.01m, MaxQuantityLimit = 100m, MaxQuantityMarket = 20m },
            },
            new SimExchangeInstrument
            {
                SimulationConfiguration = new SimulationConfiguration { Symbol = "BTCUSDT-PERP", MidPrice = 60_000d, Seed = 3 },
                SimExchangeInstrumentConfiguration = new SimExchangeInstrumentConfiguration { BaseCurrency = "BTC", QuoteCurrency = "USDT", SettlementCurrency = "USDT", MarginModeRequired = true, MinQuantity = 0.001m },
            },
        }
    };
}

/// <summary>
/// One listed instrument: its simulation and its trading rules.
/// </summary>
public class SimExchangeInstrument
{
    public SimulationConfiguration SimulationConfiguration { get; set; } = new();
    public SimExchangeInstrumentConfiguration SimExchangeInstrumentConfiguration { get; set; } = new();
    public bool Tradeable { get; set; } = true;
}

/// <summary>
/// Where and how the simulated exchange's configuration is stored.
/// </summary>
public static class SimExchangePersistence
{
    public static string GetConfigFilePath(string settingsFolder) => Path.Combine(settingsFolder, "SimExchange", "SimExchangeConfig.json");

    /// <summary>
    /// The saved configuration, or the default listing when there is none or it cannot be read.
    /// </summary>
    public static SimExchangeConfig LoadOrDefault(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                var config = JsonSerializer.Deserialize<SimExchangeConfig>(File.ReadAllText(filePath), GetJsonOptions());
                if (config != null && config.SimExchangeInstruments.Count > 0)
                {
                    return config;
                }
            }
        }
        catch (JsonException)
        {
        }
        catch (IOException)
        {
        }
        return SimExchangeConfig.CreateDefault();
    }

    internal static JsonSerializerOptions GetJsonOptions() => new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}

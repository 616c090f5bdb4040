using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Models.Interfaces;

/// <summary>
/// Loads, saves and publishes the trading defaults.
/// </summary>
public interface ITradingDefaultsSettingsService
{
    /// <summary>
    /// A new instance holding the built-in defaults.
    /// </summary>
    TradingDefaultsSettingsDTO GetTradingDefaults();
    TradingDefaultsSettingsDTO GetTradingDefaultsClone();
    Task<bool> UpdateTo(TradingDefaultsSettingsDTO settings);
    bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<TradingDefaultsSettingsDTO, Task> callback);
}

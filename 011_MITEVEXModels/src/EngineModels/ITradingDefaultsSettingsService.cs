using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// Loads, saves and publishes the trading defaults.
/// </summary>
public interface ITradingDefaultsSettingsService
{
    TradingDefaultsSettingsDTO GetTradingDefaultsClone();
    Task<bool> UpdateTo(TradingDefaultsSettingsDTO settings);
    bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<TradingDefaultsSettingsDTO, Task> callback);
}

using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// The bot-chat settings, kept apart from the engine settings.
    /// </summary>
    public interface ITelegramSettingsService
    {
        TelegramSettingsDTO GetTelegramSettingsClone();
        bool UpdateTo(TelegramSettingsDTO settings);
        bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<TelegramSettingsDTO, Task> callback);
    }
}

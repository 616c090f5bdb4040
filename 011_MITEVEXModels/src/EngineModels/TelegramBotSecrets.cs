namespace MITEVEX.Models.EngineModels;

/// <summary>
/// The Telegram bot's credentials; stored encrypted in the engine settings.
/// </summary>
public class TelegramBotSecrets
{
}

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// The Telegram bot's token and who may use it; stored encrypted in the engine settings.
/// </summary>
public record TelegramBotSecrets
{
    public string BotToken { get; set; } = "";
    public List<TelegramUser> AuthorizedUsers { get; set; } = new();
    public List<long> KnownChatIds { get; set; } = new();
}

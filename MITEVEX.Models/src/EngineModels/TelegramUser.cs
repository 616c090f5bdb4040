namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A Telegram user as the bot saw them.
/// </summary>
public record TelegramUser
{
    public long UserId { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
}

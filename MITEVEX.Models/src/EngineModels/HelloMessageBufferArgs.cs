namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A Telegram user who greeted the bot and waits to be authorised, with the chat and the message
/// to remove once they are.
/// </summary>
public class HelloMessageBufferArgs
{
    public long ChatId { get; set; }
    public int InitialMessageId { get; set; }
    public TelegramUser User { get; set; }
}

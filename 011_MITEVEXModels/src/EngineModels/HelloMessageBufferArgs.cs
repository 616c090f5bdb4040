namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A Telegram user who greeted the bot and is waiting to be authorised.
/// </summary>
public class HelloMessageBufferArgs
{
    public long ChatId { get; set; }
}

namespace MITEVEX.Engine.TelegramBot.Telemetry;

/// <summary>
/// Counts what the bot's users do and how the bot's dispatch and the controllers' actions end.
/// </summary>
public interface ITelegramUsageTelemetry
{
    void RecordInteraction(string action);
    void RecordDispatchOutcome(string outcome);
    void RecordActionOutcome(string action, bool succeeded);
}

using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Bots;

/// <summary>
/// Keeps the whole exception object, unlike AlgoCreationFeedback, which keeps only the message.
/// Guid is null on failure.
/// </summary>
public class BotCreationFeedback
{
    public string Guid { get; set; }

    [JsonInclude]
    public bool Success { get; protected set; }

    [JsonInclude]
    public Exception Exception { get; protected set; }

    [JsonConstructor]
    private BotCreationFeedback()
    {
    }

    public BotCreationFeedback(string guid)
    {
        Success = true;
        Guid = guid;
    }

    public BotCreationFeedback(Exception exception)
    {
        Success = false;
        Exception = exception;
    }
}

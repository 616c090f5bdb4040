/*
 * Reports the outcome of creating an algo: success with the new algo's guid, or failure with the
 * exception's message.
 */
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class AlgoCreationFeedback
{
    public string Guid { get; set; }

    /// <summary>
    /// JsonInclude lets the serializer handle Success and ErrorMessage although their setters are
    /// protected.
    /// </summary>
    [JsonInclude]
    public bool Success { get; protected set; }

    [JsonInclude]
    public string ErrorMessage { get; protected set; }

    [JsonConstructor]
    private AlgoCreationFeedback()
    {
    }

    public AlgoCreationFeedback(string guid)
    {
        Guid = guid;
        Success = true;
    }

    /// <summary>
    /// On failure Guid stays null and only the message is kept.
    /// </summary>
    public AlgoCreationFeedback(Exception exception)
    {
        Success = false;
        ErrorMessage = exception.Message;
    }
}

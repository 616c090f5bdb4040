/*
 * Records the outcome of creating a bot: success with an identifier, or failure with the
 * exception. A nested converter writes the exception as an object holding its type name, message
 * and stack trace. Reading it back rebuilds only a plain Exception carrying the message.
 */
using System.Text.Json;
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
    [JsonConverter(typeof(ExceptionJsonConverter))]
    public Exception Exception { get; protected set; }

    private sealed class ExceptionJsonConverter : JsonConverter<Exception>
    {
        public override Exception Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            string message = null;
            // ParseValue consumes the whole value, leaving the reader past it even when no message
            // is found.
            using (var doc = JsonDocument.ParseValue(ref reader))
            {
                // Any other shape, or a non-string Message, gives an Exception with a null
                // message.
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("Message", out var m) && m.ValueKind == JsonValueKind.String)
                    message = m.GetString();
            }
            return new Exception(message);
        }

        public override void Write(Utf8JsonWriter writer, Exception value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("Type", value.GetType().FullName);
            writer.WriteString("Message", value.Message);
            writer.WriteString("StackTrace", value.StackTrace);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// The serializer uses this constructor, and JsonInclude lets it fill the protected setters.
    /// </summary>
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

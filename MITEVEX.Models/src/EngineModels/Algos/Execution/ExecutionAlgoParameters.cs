/*
 * Base parameters shared by the execution algos, serialized by a custom converter that writes the
 * concrete subtype name into a "$type" field and reads it back to rebuild that subtype.
 */
using MITEVEX.Models.DTO.Private;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

[JsonConverter(typeof(ExecutionAlgoParametersConverter))]
public class ExecutionAlgoParameters
{
    [Browsable(false)]
    public BuySell BuySell => this.TotalOrderQuantity >= 0 ? BuySell.Buy : BuySell.Sell;

    /// <summary>
    /// Browsable(false) hides these members from property grids that honour the attribute.
    /// </summary>
    [Browsable(false)]
    public OrderSide OrderSide { get; set; }

    [Browsable(false)]
    public ApiKeyDTO ApiKeyDTO { get; set; }

    public string SymbolSW { get; set; }

    public decimal TotalOrderQuantity { get; set; }

    public decimal MinValueInDefaultQuantityCurrency { get; set; }

    public bool ReduceOnly { get; set; }

    [Browsable(false)]
    public string Notes { get; set; }

    /// <summary>
    /// Starts empty, so callers can add entries without a null check.
    /// </summary>
    [Browsable(false)]
    public Dictionary<string, string> ConvenienceDictionaryForUserInterface { get; set; } = new Dictionary<string, string>();
}

public class ExecutionAlgoParametersConverter : JsonConverter<ExecutionAlgoParameters>
{
    /// <summary>
    /// Parses the whole value as a document, reads "$type", maps engine namespaces to this
    /// assembly's, resolves the type and deserializes the raw JSON as that type; every other path
    /// ends in the JsonException.
    /// </summary>
    public override ExecutionAlgoParameters Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using (var doc = JsonDocument.ParseValue(ref reader))
        {
            var root = doc.RootElement;
            if (root.TryGetProperty("$type", out var typeElement))
            {
                string typeName = typeElement.GetString();
                // The specific namespace must be replaced first. Example:
                // "MITEVEX.Engine.Algos.Execution.IcebergParams, MITEVEX.Engine" becomes
                // "MITEVEX.Models.EngineModels.Algos.Execution.IcebergParams, MITEVEX.Models".
                // Swapping the two replaces would give "MITEVEX.Models.Algos.Execution".
                typeName = typeName.Replace("MITEVEX.Engine.Algos.Execution", "MITEVEX.Models.EngineModels.Algos.Execution");
                typeName = typeName.Replace("MITEVEX.Engine", "MITEVEX.Models");
                // Type.GetType returns null when the assembly-qualified name cannot be resolved,
                // which falls through to the exception.
                var actualType = Type.GetType(typeName);
                // Any resolved type that is not this class or a subclass is refused.
                if (actualType != null && typeof(ExecutionAlgoParameters).IsAssignableFrom(actualType))
                {
                    return (ExecutionAlgoParameters)JsonSerializer.Deserialize(root.GetRawText(), actualType, options);
                }
            }
        }

        throw new JsonException("Type discriminator missing or type could not be loaded.");
    }

    /// <summary>
    /// Writes "$type" as the full type name plus the assembly's simple name, the form Read resolves
    /// after its namespace mapping.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ExecutionAlgoParameters value, JsonSerializerOptions options)
    {
        var type = value.GetType();
        writer.WriteStartObject();
        writer.WriteString("$type", $"{type.FullName}, {type.Assembly.GetName().Name}");

        // Emits every public readable instance property under its CLR name, so computed members
        // such as BuySell or NumberOfClips are written too, and JsonPropertyName, JsonIgnore and
        // naming policies are not consulted here.
        foreach (var prop in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.CanRead)
            {
                var propValue = prop.GetValue(value);
                writer.WritePropertyName(prop.Name);
                // Each value is serialized with its declared property type and the same options.
                JsonSerializer.Serialize(writer, propValue, prop.PropertyType, options);
            }
        }
        writer.WriteEndObject();
    }
}

/*
 * Wraps an InversionOutput under the JSON key Inversion_Result.
 */
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class InversionResult
{
    [JsonPropertyName("Inversion_Result")]
    public required InversionOutput Result { get; init; }
}

/*
 * Low-pass filter description read from JSON: a filter count and its cut-off frequencies.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public sealed record LpFilter
{
    [JsonPropertyName("N_Filt")]
    public int FilterCount
    {
        get => filterCount;
        init => filterCount = value;
    }

    [JsonPropertyName("CutOff")]
    public required IReadOnlyList<double> CutOffFrequencies
    {
        get => cutOffFrequencies;
        init => cutOffFrequencies = value;
    }
    /// <summary>
    /// Record equality compares the list reference, not its values, so equal cut-offs held in
    /// separate lists are unequal.
    /// </summary>
    private readonly int filterCount;
    private readonly IReadOnlyList<double> cutOffFrequencies;
}

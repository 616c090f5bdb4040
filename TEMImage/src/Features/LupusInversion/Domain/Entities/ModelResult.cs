/*
 * Per-position inversion result: position metadata echoed from the input plus the fitted model,
 * DataFit, DOI and output datasets.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class ModelResult
{
    [JsonPropertyName("XYZ")]
    public required double[] Position { get; init; }

    public DateTime Time { get; init; }

    [JsonPropertyName("LineNum")]
    public int LineNumber { get; init; }

    [JsonPropertyName("StaNum")]
    public int StationNumber { get; init; }

    /// <summary>
    /// Non-nullable here, so it stays 0 when absent from the JSON.
    /// </summary>
    public long LineId { get; init; }

    public double? LineProfileCoordinate { get; init; }

    public double GlobalProfileCoordinate { get; init; }

    [JsonPropertyName("Model_result")]
    public required Model ModelOut { get; init; }

    /// <summary>
    /// A List here, where the input side uses ICollection.
    /// </summary>
    public required List<long> UsedStationIds { get; init; }

    public double DataFit { get; init; }

    public double DOI { get; init; }

    [JsonPropertyName("DataSet")]
    public required List<OutputDataset> Datasets { get; init; }
}

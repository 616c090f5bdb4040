/*
 * Carries the inversion request as JSON: settings, per-position inputs, the layer count, and flags
 * for smooth, IP, Tx-height or Rx-Tx-distance inversion.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class InversionInput
{
    [JsonPropertyName("Lupus_Settings")]
    public LupusSettings LupusSettings { get; init; }

    [JsonPropertyName("Model_position")]
    public ICollection<ModelPosition> ModelPositions { get; init; }

    [JsonPropertyName("N_Layer")]
    public int NumberOfLayers { get; init; }

    /// <summary>
    /// Read-only count of positions, 0 when ModelPositions is null; with no attribute it serializes
    /// under its own name.
    /// </summary>
    public int N_Model_position => ModelPositions?.Count ?? 0;

    [JsonPropertyName("Smooth_model")]
    public bool IsSmoothModel { get; init; }

    [JsonPropertyName("TxHeight_inv")]
    public bool InvertUsingTxHeight { get; init; }

    [JsonPropertyName("RxTxdist_inv")]
    public bool InvertUsingRxTxDistance { get; init; }

    [JsonPropertyName("IP_model")]
    public bool IsIpModel { get; init; }

    public int EPSG { get; set; }
}

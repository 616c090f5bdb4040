/*
 * Mirrors InversionInput for the inversion's JSON reply. It swaps positions for per-position
 * results and adds the parameter types in use and norms for data, prior, vertical and lateral
 * constraints and total.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class InversionOutput
{
    [JsonPropertyName("Lupus_Settings")]
    public LupusSettings LupusSettings { get; init; }

    [JsonPropertyName("Model_position")]
    public required ICollection<ModelResult> ModelResults { get; init; }

    [JsonPropertyName("N_Layer")]
    public int NumberOfLayers { get; init; }

    [JsonPropertyName("Smooth_model")]
    public bool IsSmoothModel { get; init; }

    [JsonPropertyName("TxHeight_inv")]
    public bool InvertUsingTxHeight { get; init; }

    [JsonPropertyName("RxTxdist_inv")]
    public bool InvertUsingRxTxDistance { get; init; }

    [JsonPropertyName("IP_model")]
    public bool IsIpModel { get; init; }

    public int EPSG { get; set; }

    /// <summary>
    /// Required, like ModelResults, so every object initializer must supply it; unlike the flags it
    /// has no JSON attribute.
    /// </summary>
    public required int[] ParTypes_InUse { get; init; }

    public double Norm_Data { get; init; }

    public double Norm_PriorCon { get; init; }

    public double Norm_VerticalCon { get; init; }

    public double Norm_LateralCon { get; init; }

    public double Norm_Total { get; init; }
}

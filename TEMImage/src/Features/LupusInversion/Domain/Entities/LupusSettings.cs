/*
 * Optional solver settings sent to Lupus; nullable members can stay unset, while the norm types
 * and DOI maximum depth always hold a value, 0 by default.
 */
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public sealed class LupusSettings
{
    /// <summary>
    /// No attribute, so this binds under its own property name.
    /// </summary>
    public bool? LogData { get; set; }

    [JsonPropertyName("SCI_Contraints")]
    public bool? SCIConstraints { get; set; }

    [JsonPropertyName("SCI_MaxDistance")]
    public double? SCIMaxDistance { get; set; }

    [JsonPropertyName("LC_RefDistance")]
    public double? LCReferenceDistance { get; set; }

    [JsonPropertyName("LC_AutoScale")]
    public bool? LateralConstraintsAutoScale { get; set; }

    [JsonPropertyName("LC_AutoScalePower")]
    public double? LateralConstraintsAutoScalePower { get; set; }

    [JsonPropertyName("LC_ElevationRef")]
    public bool? LateralConstrainedElevationReference { get; set; }

    [JsonPropertyName("NormType_VerticalCon")]
    public int NormTypeVerticalConstraints { get; set; }

    [JsonPropertyName("NormType_LateralCon")]
    public int NormTypeLateralConstraints { get; set; }

    /// <summary>
    /// The DOI layer count is optional, but the DOI maximum depth below is not.
    /// </summary>
    [JsonPropertyName("DOINlayer")]
    public int? DoiNumberOfLayers { get; set; }

    [JsonPropertyName("DOIdepthMax")]
    public double DoiMaxDepth { get; set; }

    [JsonPropertyName("N_Threads")]
    public int? NumberOfThreads { get; set; }

    [JsonPropertyName("IteMax")]
    public int? MaximumIterations { get; set; }
}

using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Geometry of the TX loop relative to the RX coil.
/// </summary>
public sealed record RxTxGeometry
{
    /// <summary>
    /// Effective area of the TX loop.
    /// </summary>
    [JsonPropertyName("TxLoop_Area")]
    public double TxLoopArea { get; init; }

    /// <summary>
    /// X, Y, Z coordinates of the RX coil.
    /// </summary>
    [JsonPropertyName("RxCoil_XYZPos")]
    public required double[] RxCoilPosition { get; init; }

    /// <summary>
    /// X, Y, Z coordinates of the TX loop center.
    /// </summary>
    [JsonPropertyName("TxLoop_XYZPos")]
    public required double[] TxLoopPosition { get; init; }

    /// <summary>
    /// Relative X coordinates of the TX loop corners around the center.
    /// </summary>
    [JsonPropertyName("TxLoop_CornersX")]
    public required ICollection<double> TxLoopCornersX { get; init; }

    /// <summary>
    /// Relative Y coordinates of the TX loop corners around the center.
    /// </summary>
    [JsonPropertyName("TxLoop_CornersY")]
    public required ICollection<double> TxLoopCornersY { get; init; }
}

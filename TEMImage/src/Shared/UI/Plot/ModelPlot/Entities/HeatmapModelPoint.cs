/* Immutable point for heatmap sections: distance, elevation, optional depth
 * of investigation and the layer resistivity/thickness arrays. */
namespace TEMImage.Shared.UI.Plot.ModelPlot.Entities;

/// <summary>
/// Record equality compares the two arrays by reference, so points with equal layer values but
/// separate arrays are not equal.
/// </summary>
public sealed record HeatmapModelPoint(
    double Distance,
    double Elevation,
    double? Doi,
    double[] Resistivity,
    double[] Thickness);

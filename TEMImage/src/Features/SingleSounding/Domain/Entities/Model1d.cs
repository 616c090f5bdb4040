namespace TEMImage.Features.SingleSounding.Domain.Entities;

/// <summary>The 1D layered-earth model for a station: per-layer resistivity/thickness, layer depths, and the depth of investigation.</summary>
public sealed record Model1d(
    IReadOnlyList<double> Resistivities,
    IReadOnlyList<double> Thicknesses,
    IReadOnlyList<double> Depths,
    double DepthOfInvestigation);

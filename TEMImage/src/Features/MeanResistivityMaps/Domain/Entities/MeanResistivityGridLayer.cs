namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

/// <summary>One depth layer's log10 resistivities in MeanResistivityGrid row-major order plus its center depth.</summary>
public sealed record MeanResistivityGridLayer(int LayerIndex, double CenterDepthMeters, double[] LogValues, double MinX = 0, double MinY = 0, double MaxX = 0, double MaxY = 0);

/*
 * Immutable records that carry mean-resistivity grid data; a grid set links a named, timestamped
 * payload to an inversion run by its id.
 */
namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

public sealed record InversionRunOption(long InversionRunId, string InversionRunName);

public sealed record MeanResistivityGridSet(
    long Id,
    long InversionRunId,
    string Name,
    DateTime CreatedUtc,
    MeanResistivityGridPayload Payload
);

/// <summary>
/// Describes an Nx by Ny grid over the bounding box, in the coordinate system named by the EPSG
/// code.
/// </summary>
public sealed record MeanResistivityGridPayload(
    int Nx,
    int Ny,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    int Epsg,
    double ResolutionMeters,
    string Method,
    string ParametersJson,
    double[] LayerCenters,
    IReadOnlyList<MeanResistivityGridLayer> Layers
);

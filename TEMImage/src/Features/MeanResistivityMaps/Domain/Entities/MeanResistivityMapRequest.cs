/*
 * Immutable request: inversion run, grid name, interpolation method, log-transform flag, grid
 * resolution, and nullable settings for each method.
 */
namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

public sealed record MeanResistivityMapRequest(
    long InversionRunId,
    string GridName,
    InterpolationMethod Method,
    bool UseLogTransform,
    double GridResolutionMeters,
    IdwSettings? Idw,
    KrigingSettings? Kriging);

namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>Elevations applied to a model source's coordinates, per point kind.</summary>
public sealed record DemApplySummary(int StationPositions, int ModelPositions);

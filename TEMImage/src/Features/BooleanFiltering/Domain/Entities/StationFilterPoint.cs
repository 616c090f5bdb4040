/*
 * Adds Times and UsedPoints lists to a FilterPoint, making it usable as station-level filter data.
 */
namespace TEMImage.Features.BooleanFiltering.Domain.Entities;

public record StationFilterPoint : FilterPoint, IStationFilterReasonGates
{
    public required List<double> Times { get; init; }
    public required List<int> UsedPoints { get; init; }
}

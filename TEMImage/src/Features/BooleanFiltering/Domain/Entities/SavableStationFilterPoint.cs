/*
 * A station point that also carries its stored DataId, with IsStation fixed to true.
 */
namespace TEMImage.Features.BooleanFiltering.Domain.Entities;

public sealed record SavableStationFilterPoint: StationFilterPoint, ISavableFilterPoint
{
    public required long DataId { get; init; }
    public bool IsStation => true;
}

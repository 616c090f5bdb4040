/*
 * Station IDs affected by a filter change; HasRestackTargets is true when at least one exists.
 */
using System.Collections.Generic;
namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed record SoundingFilterMutationResult(
    IReadOnlyCollection<long> StationIds)
{
    public static SoundingFilterMutationResult None { get; } = new([]);
    public bool HasRestackTargets => StationIds.Count > 0;
}

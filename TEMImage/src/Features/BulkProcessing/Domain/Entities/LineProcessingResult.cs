using TEMImage.Shared.Types;

namespace TEMImage.Features.BulkProcessing.Domain.Entities;

/// <summary>
/// The results of a single line processing run.
/// </summary>
/// <param name="StationIds">The database ids of the stations created.</param>
/// <param name="RawDataIds">The database ids of the raw data entries stored.</param>
/// <param name="Moments">Distinct moment types generated.</param>
public sealed record LineProcessingResult(
    IReadOnlyList<long> StationIds,
    IReadOnlyList<long> RawDataIds,
    IReadOnlyList<MomentType> Moments);

/*
 * Groups station ids, raw data ids and moment types as read-only lists.
 */
using System;
using System.Collections.Generic;

namespace TEMImage.Shared.Contracts.GateProcessing;

public sealed record GateProcessingResult(
    IReadOnlyList<long> StationIds,
    IReadOnlyList<long> RawDataIds,
    IReadOnlyList<TEMImage.Shared.Types.MomentType> Moments)
{
    /// <summary>
    /// A shared instance with three empty arrays, so an empty result needs no new allocation.
    /// </summary>
    public static readonly GateProcessingResult Empty = new(
        StationIds: Array.Empty<long>(),
        RawDataIds: Array.Empty<long>(),
        Moments: Array.Empty<TEMImage.Shared.Types.MomentType>());
}

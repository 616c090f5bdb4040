namespace TEMImage.Features.GateProcessing.Domain.Entities;

using TEMImage.Shared.Types;

/// <summary>
/// What one gate-selection pass produced, for the caller to publish downstream.
/// </summary>
/// <param name="StationIds">Station primary keys processed during the run.</param>
/// <param name="RawDataIds">Raw-data primary keys the pass stamped results into.</param>
/// <param name="Moments">The moments the run processed.</param>
public sealed record GateProcessingOutcome(
    IReadOnlyList<long> StationIds,
    IReadOnlyList<long> RawDataIds,
    IReadOnlyList<MomentType> Moments)
{
    /// <summary>A pass that produced nothing.</summary>
    public static readonly GateProcessingOutcome Empty =
        new(Array.Empty<long>(), Array.Empty<long>(), Array.Empty<MomentType>());

    /// <summary>
    /// True when the pass touched any station or raw-data row.
    /// </summary>
    public bool HasImpact => StationIds.Count > 0 || RawDataIds.Count > 0;
}

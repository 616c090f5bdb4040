using TEMImage.Shared.Processing;

namespace TEMImage.Shared.Contracts.Reprocessing;

/// <summary>
/// ReprocessAsync restacks only; RestackAfterLineAssignmentAsync also re-anchors LineMembership and
/// refreshes station readings.
/// </summary>
public interface IReprocessProjectContract
{
    /// <summary>Restacks every raw-data row in the project using <paramref name="settings"/>.</summary>
    Task ReprocessAsync(long projectId, ProcessingSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Refreshes station-reading values for the project's per-measurement sign
    /// criterion (Reprocess All behavior) AND re-anchors LineMembership against
    /// the currently active signing criterion (re-line / Reprocess Metadata
    /// behavior). Use this instead of <see cref="ReprocessAsync"/> when the
    /// caller has manually changed station or line assignments — it picks up
    /// whatever criterion is currently active and brings both LineMembership
    /// and station readings up to date in one pass.
    /// </summary>
    /// <param name="fallbackSettings">
    /// Settings used by the underlying criteria-driven path (DistanceThreshold
    /// flag, threshold value, etc.) when the project's current criterion is
    /// StationNumberRead (where sign is read directly from raw rows and these
    /// settings are not consumed).
    /// </param>
    Task RestackAfterLineAssignmentAsync(long projectId, ProcessingSettings fallbackSettings, CancellationToken ct = default);
}

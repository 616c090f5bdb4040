namespace TEMImage.Shared.Contracts.LineIntervals;

/// <summary>
/// Re-anchors LineNumber partition rows after a restack. Delegates to
/// ProjectService.RebuildLineMembershipsAsync against whatever signing
/// criterion is currently active for the project.
///
/// Why this exists: LineMembership is signing-derived and is NOT touched
/// by Reprocess_All / Reprocess_Time_Systems (those only write MasterTime
/// codes). Time interpolation, distance thresholding, and station sign
/// anchoring re-stack data via a path that historically never wrote
/// LineMembership, so the Line Numbers dialog stats, the project's
/// associated-lines summary, and the Gate Line Editing screens all read
/// stale rows after a restack. This contract gives those callers a way
/// to bring LineMembership back in sync with the new canonical model
/// without triggering a full reprocess (re-anchor only, station data
/// already written by the sign driver is preserved).
/// </summary>
public interface IRebuildLineMembershipsContract
{
    /// <summary>
    /// Re-derives LineMembership against the project's currently active
    /// signing criterion. No-op when the project has a valid line range
    /// file (manual memberships are preserved by design).
    /// </summary>
    Task RebuildAfterRestackAsync(long projectId, CancellationToken ct = default);
}

namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>
/// Cross-plugin contract for kicking off a model inversion job.
/// </summary>
public interface IRunInversionContract
{
    /// <summary>
    /// Launches inversion of <paramref name="projectId"/> as a fire-and-forget
    /// background job, runs preflight checks (estimating mag-field ranges,
    /// generating the model grid, selecting a layered-earth configuration,
    /// exporting templates), and enqueues the job into the 1D inversion queue.
    /// Returns the user-assigned inversion name on success, or an empty string
    /// when the user declined a preflight prompt or the dialog was dismissed.
    /// </summary>
    Task<string> RunAsync(long projectId, CancellationToken ct);

    /// <summary>
    /// Same as <see cref="RunAsync(long, CancellationToken)"/> but limits the
    /// inversion to the supplied station IDs, producing a subset project.
    /// </summary>
    Task<string> RunAsync(long projectId, IReadOnlyList<long> stationIds, CancellationToken ct);
}

/*
 * Manages inversion jobs. It starts a named inversion over plot sections with run settings and
 * reruns a run by id. It cancels or removes jobs singly or in batches, and it queries jobs, runs
 * and stored progress. Listeners are told of changes through InversionListChanged. Cancelling all
 * running inversions comes in both a synchronous and an asynchronous form, and
 * AnyRunningInversions reports whether any remain.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.ValueObjects;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface IInversionJobManager
{
    Task StartNewInversion(
        long projectId,
        string inversionName,
        IList<PlotSection> sections,
        ILupusRunSettings settings,
        CancellationToken ct = default);

    Task RerunInversionWithId(long runId);

    Task<Error> RemoveJobAsync(long inversionId, CancellationToken ct = default);

    Task<IReadOnlyList<long>> RemoveJobsAsync(
        IReadOnlyList<long> inversionIds,
        CancellationToken ct = default);

    void CancelAllRunningInversions();

    Task CancelAllRunningInversionsAsync();

    Task<Error> CancelJobAsync(long inversionId, CancellationToken ct = default);

    InversionJob GetInversion(long inversionId);

    IEnumerable<InversionJob> GetAllInversions();

    (InversionRun Run, InversionProgress Progress, DateTime? CompletedAt) GetInversionRunFromId(long runId);

    /// <summary>
    /// Returns the persisted InversionProgress for a run, or null when no stored progress is available.
    /// </summary>
    Task<InversionProgress?> LoadStoredProgressAsync(long runId);

    Task ShowJobStatus(long inversionId, CancellationToken ct = default);

    bool AnyRunningInversions();
    event EventHandler InversionListChanged;
}

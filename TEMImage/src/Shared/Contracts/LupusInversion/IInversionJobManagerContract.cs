/*
 * Tracks inversion jobs: cancels or removes them by id, lists or looks them up, shows a job's
 * status, and raises InversionListChanged so views can refresh.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.LupusInversion;

public interface IInversionJobManagerContract
{
    /// <summary>
    /// Each single-job call reports its outcome as an Error value; the batch remove takes a list of
    /// ids and gives back a list of ids.
    /// </summary>
    Task<Error> CancelJobAsync(long inversionId, CancellationToken ct = default);
    Task<Error> RemoveJobAsync(long inversionId, CancellationToken ct = default);
    Task<IReadOnlyList<long>> RemoveJobsAsync(IReadOnlyList<long> inversionIds, CancellationToken ct = default);

    Task ShowJobStatus(long inversionId, CancellationToken ct = default);

    IEnumerable<InversionJobInfo> GetAllInversions();
    InversionJobInfo? GetInversion(long inversionId);
    bool AnyRunningInversions();
    Task CancelAllRunningInversionsAsync();
    event EventHandler InversionListChanged;
}

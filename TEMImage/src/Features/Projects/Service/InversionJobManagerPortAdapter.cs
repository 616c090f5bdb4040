/*
 * Exposes inversion job management to the projects feature by forwarding deletes, cancels and the
 * status and properties dialogs to two shared contracts, and by mapping job records into
 * InversionInfo. The list-changed event has no backing field. Subscriptions attach directly to the
 * job manager contract's event, so the contract raises the handlers, and removing a handler
 * unregisters it there.
 */
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Service;

public sealed class InversionJobManagerPortAdapter(
    IInversionJobManagerContract jobManagerContract,
    IInversionPropertiesDialogContract propertiesDialogContract) : IInversionJobManagerPort
{
    public async Task<Error> DeleteInversionRunAsync(long inversionRunId, CancellationToken ct = default)
        => await jobManagerContract.RemoveJobAsync(inversionRunId, ct);

    public async Task<IReadOnlyList<long>> DeleteInversionRunsAsync(
        IReadOnlyList<long> inversionRunIds, CancellationToken ct = default)
        => await jobManagerContract.RemoveJobsAsync(inversionRunIds, ct);

    public async Task<Error> CancelInversionRunAsync(long inversionRunId, CancellationToken ct = default)
        => await jobManagerContract.CancelJobAsync(inversionRunId, ct);

    public IEnumerable<InversionInfo> GetAllInversions()
    {
        // ToList builds the mapped list immediately, so callers get a snapshot of the contract's
        // current jobs rather than a query that runs again on each enumeration.
        return jobManagerContract.GetAllInversions()
            .Select(jobInfo => ToInversionInfo(jobInfo))
            .ToList();
    }

    public InversionInfo? GetInversions(long inversionId)
    {
        var jobInfo = jobManagerContract.GetInversion(inversionId);
        // A missing job yields null rather than an empty InversionInfo.
        return jobInfo != null ? ToInversionInfo(jobInfo) : null;
    }

    public async Task ShowJobStatus(long inversionRunId, CancellationToken ct = default)
        => await jobManagerContract.ShowJobStatus(inversionRunId, ct);

    public Task ShowInversionPropertiesAsync(long inversionRunId)
        => propertiesDialogContract.ShowAsync(inversionRunId);

    public event EventHandler? InversionListChanged
    {
        add => jobManagerContract.InversionListChanged += value;
        remove => jobManagerContract.InversionListChanged -= value;
    }

    /// <summary>
    /// Copies seven fields one by one. A field added to InversionJobInfo is not carried into
    /// InversionInfo unless it is added here too.
    /// </summary>
    private static InversionInfo ToInversionInfo(InversionJobInfo jobInfo)
    {
        return new InversionInfo
        {
            InversionId = jobInfo.InversionId,
            InversionName = jobInfo.InversionName,
            CurrentIteration = jobInfo.CurrentIteration,
            MaximumIterations = jobInfo.MaximumIterations,
            StatusText = jobInfo.StatusText,
            Sections = jobInfo.Sections,
            State = jobInfo.State
        };
    }
}

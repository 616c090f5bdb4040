/*
 * Adapts the feature's internal inversion job manager to the shared job-manager contract so that
 * other features do not depend on its entities. Commands, the running checks and cancel-all are
 * passed straight to the manager. The provider keeps no state of its own besides that reference.
 * The list-changed event is forwarded by its add and remove accessors, so handlers attach directly
 * to the manager's event. The query methods turn each InversionJob into an InversionJobInfo and
 * map the internal run state onto the shared ProcessState.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Service;

public class JobManagerProvider : IInversionJobManagerContract
{
    private readonly IInversionJobManager _inversionJobManager;

    public JobManagerProvider(IInversionJobManager inversionJobManager)
    {
        _inversionJobManager = inversionJobManager;
    }

    public Task<Error> CancelJobAsync(long inversionId, CancellationToken ct = default)
    {
        return _inversionJobManager.CancelJobAsync(inversionId, ct);
    }

    public Task<Error> RemoveJobAsync(long inversionId, CancellationToken ct = default)
    {
        return _inversionJobManager.RemoveJobAsync(inversionId, ct);
    }

    public Task<IReadOnlyList<long>> RemoveJobsAsync(IReadOnlyList<long> inversionIds, CancellationToken ct = default)
    {
        return _inversionJobManager.RemoveJobsAsync(inversionIds, ct);
    }

    public Task ShowJobStatus(long inversionId, CancellationToken ct = default)
    {
        return _inversionJobManager.ShowJobStatus(inversionId, ct);
    }

    public bool AnyRunningInversions()
    {
        return _inversionJobManager.AnyRunningInversions();
    }

    public Task CancelAllRunningInversionsAsync()
    {
        return _inversionJobManager.CancelAllRunningInversionsAsync();
    }

    /// <summary>
    /// Subscribing here adds the handler to the manager's event, and removing the same delegate
    /// here takes it off there; this class never raises the event itself.
    /// </summary>
    public event EventHandler? InversionListChanged
    {
        add => _inversionJobManager.InversionListChanged += value;
        remove => _inversionJobManager.InversionListChanged -= value;
    }

    public IEnumerable<InversionJobInfo> GetAllInversions()
    {
        var inversions = _inversionJobManager.GetAllInversions();

        // Select is lazy, so every enumeration of the result converts the jobs again and yields
        // new InversionJobInfo objects.
        return inversions.Select(ConvertToInversionJobInfo);
    }

    public InversionJobInfo? GetInversion(long inversionId)
    {
        var inversionJob = _inversionJobManager.GetInversion(inversionId);
        // An unknown id yields null instead of an exception.
        if (inversionJob == null)
        {
            return null;
        }

        return ConvertToInversionJobInfo(inversionJob);
    }

    private InversionJobInfo ConvertToInversionJobInfo(InversionJob inversionJob)
    {
        // Fields are copied one to one; only State needs a translation, because the shared
        // contract uses its own enum.
        return new InversionJobInfo
        {
            InversionId = inversionJob.InversionId,
            InversionName = inversionJob.InversionName,
            CurrentIteration = inversionJob.CurrentIteration,
            MaximumIterations = inversionJob.MaximumIterations,
            StatusText = inversionJob.StatusText,
            Sections = inversionJob.Sections,
            State = this.InversionStateToProcessState(inversionJob.State)
        };
    }

    /// <summary>
    /// The five known run states map to ProcessState values of the same name; any other value, for
    /// example an undefined cast, becomes ProcessState.None instead of throwing.
    /// </summary>
    private ProcessState InversionStateToProcessState(InversionRunState state)
    {
        switch (state)
        {
            case InversionRunState.Queued:
                return ProcessState.Queued;
            case InversionRunState.Running:
                return ProcessState.Running;
            case InversionRunState.Finished:
                return ProcessState.Finished;
            case InversionRunState.Cancelled:
                return ProcessState.Cancelled;
            case InversionRunState.Failed:
                return ProcessState.Failed;
            default:
                return ProcessState.None;
        }
    }
}

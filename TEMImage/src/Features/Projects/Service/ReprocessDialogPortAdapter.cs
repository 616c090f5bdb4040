using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.Reprocessing;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Bridges the Projects-side <see cref="IReprocessDialogPort"/> to the
/// app-level <see cref="IReprocessDialogContract"/>. Keeps Projects independent of the
/// <c>Reprocessing</c> feature — only the contract type is referenced here.
/// </summary>
public sealed class ReprocessDialogPortAdapter : IReprocessDialogPort
{
    /// <summary>
    /// Only the contract type is held, which keeps the Reprocessing feature out of this assembly's
    /// references.
    /// </summary>
    private readonly IReprocessDialogContract _contract;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReprocessDialogPortAdapter"/> class.
    /// </summary>
    /// <param name="contract">
    /// The late-bound contract that forwards dialog requests to the Reprocessing feature.
    /// </param>
    public ReprocessDialogPortAdapter(IReprocessDialogContract contract) => _contract = contract;

    /// <summary>
    /// Forwards the dialog request to the Reprocessing feature through the late-bound
    /// <see cref="IReprocessDialogContract"/>.
    /// </summary>
    /// <param name="projectId">
    /// The project identifier to pass to the Reprocessing dialog.
    /// </param>
    /// <param name="ct">
    /// Cancellation token forwarded to the underlying contract call.
    /// </param>
    /// <returns>A task that completes when the contract call has completed.</returns>
    public Task ShowAsync(long projectId, CancellationToken ct = default) =>
        _contract.ShowAsync(projectId, ct);
}

using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.SingleSounding;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Projects-side client that forwards <see cref="ISingleSoundingDialog"/> calls
/// to <see cref="ISingleSoundingDialogContract"/>. Keeps a clean Projects →
/// SingleSounding contract boundary (no feature-to-feature references).
/// </summary>
public sealed class SingleSoundingDialogClient : ISingleSoundingDialog
{
    /// <summary>
    /// Only the contract is referenced, so Projects compiles without the SingleSounding feature.
    /// </summary>
    private readonly ISingleSoundingDialogContract _contract;

    /// <summary>
    /// Initializes a new instance of the <see cref="SingleSoundingDialogClient"/> class.
    /// </summary>
    /// <param name="contract">
    /// The late-bound contract that forwards dialog requests to the SingleSounding feature.
    /// </param>
    public SingleSoundingDialogClient(ISingleSoundingDialogContract contract)
    {
        _contract = contract;
    }

    /// <summary>
    /// Forwards the show request through the late-bound
    /// <see cref="ISingleSoundingDialogContract"/>.
    /// </summary>
    /// <param name="projectId">
    /// The numeric database identifier of the project whose soundings are to be displayed.
    /// </param>
    /// <param name="ct">
    /// Cancellation token forwarded to the underlying contract call.
    /// </param>
    /// <returns>A task that completes when the contract call has completed.</returns>
    public Task ShowForProjectAsync(int projectId, CancellationToken ct = default) =>
        _contract.ShowForProjectAsync(projectId, ct);

    /// <summary>
    /// Forwards the show request through the late-bound
    /// <see cref="ISingleSoundingDialogContract"/>.
    /// </summary>
    /// <param name="inversionRunId">
    /// The database identifier of the inversion run whose project soundings are to be displayed.
    /// </param>
    /// <param name="ct">
    /// Cancellation token forwarded to the underlying contract call.
    /// </param>
    /// <returns>A task that completes when the contract call has completed.</returns>
    public Task ShowForInversionAsync(long inversionRunId, CancellationToken ct = default) =>
        _contract.ShowForInversionAsync(inversionRunId, ct);
}

/*
 * Adapts the coordinator's progress-window call to the asynchronous dialog contract. The window is
 * requested synchronously, and its answer (whether buttons should be shown) is returned as an
 * already completed task.
 */
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Shared.Contracts.MeanResistivityMaps;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class MeanResistivityMapsProgressDialogProvider : IMeanResistivityMapsProgressDialogContract
{
    private readonly IMeanResistivityMapsCoordinator _coordinator;

    public MeanResistivityMapsProgressDialogProvider(IMeanResistivityMapsCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public Task<bool> ShowProgressDialogAsync(
        long inversionRunId,
        long? gridSetId = null,
        CancellationToken ct = default)
    {
        // Cancellation is checked only once, before the window is requested; the request itself
        // cannot be cancelled.
        ct.ThrowIfCancellationRequested();

        bool showButtons = _coordinator.TryShowProgressWindow(inversionRunId, gridSetId);
        return Task.FromResult(showButtons);
    }
}

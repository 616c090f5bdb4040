/*
 * Port that enables or disables gates for a project from lists of station gate selections. Both
 * calls are asynchronous and cancellable.
 */
using TEMImage.Features.GateProcessing.Domain.Entities;

namespace TEMImage.Features.GateProcessing.Domain.Interfaces;

public interface IManualGateFilteringPort
{
    Task EnableAsync(int projectId,
        IReadOnlyList<StationGateSelection> selections,
        CancellationToken cancellationToken = default);

    Task DisableAsync(int projectId,
        IReadOnlyList<StationGateSelection> selections,
        CancellationToken cancellationToken = default);
}

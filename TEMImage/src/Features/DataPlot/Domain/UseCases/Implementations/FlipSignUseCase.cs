/*
 * Checks a flip-sign request and passes it to the gate-processing service, which does the
 * flipping. A project id of zero or below throws. A null or empty target collection returns at
 * once without calling the service.
 */
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

/// <summary>
/// Flips the sign of the selected plot points.
/// </summary>
public sealed class FlipSignUseCase : IFlipSignUseCase
{
    private readonly IDataPlotGateProcessing _gateProcessing;

    public FlipSignUseCase(IDataPlotGateProcessing gateProcessing)
    {
        _gateProcessing = gateProcessing;
    }

    public async Task ApplyAsync(
        int projectId,
        IReadOnlyCollection<DataPlotPointFilterTarget> targets,
        CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(projectId));
        }

        // Null and empty are both treated as nothing to flip, so callers need not check before
        // calling.
        if (targets == null || targets.Count == 0)
        {
            return;
        }

        await _gateProcessing.FlipSignAsync(projectId, targets, cancellationToken);
    }
}

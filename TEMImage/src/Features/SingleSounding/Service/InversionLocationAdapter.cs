/*
 * Resolves an inversion run ID to the project that owns it and the lowest line number among its
 * model coordinates, using the model-node data contract. It fetches the full run list and then
 * that run's coordinates, and returns null when no run has the ID.
 */
using TEMImage.Features.SingleSounding.Domain.Entities;
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.SingleSounding.Service;

/// <summary>
/// Adapts LupusInversion's contract DTOs into our domain value type, mapping only what we need.
/// </summary>
public sealed class InversionLocationAdapter : IInversionLocationPort
{
    private readonly IModelNodeDataContract _modelNodeData;

    public InversionLocationAdapter(IModelNodeDataContract modelNodeData)
    {
        _modelNodeData = modelNodeData;
    }

    public async Task <InversionLocation?> GetInversionLocationAsync(long     inversionRunId,
                                                                     CancellationToken ct = default)
    {
        IReadOnlyList <InversionRunInfoDto> runs          = await _modelNodeData.GetAllInversionRunsAsync(ct);
        // This is a linear search over every run; if IDs repeat, the first match wins.
        InversionRunInfoDto?                run           = runs.FirstOrDefault(r => r.InversionRunId == inversionRunId);
        if (run is null)
            return null;

        IReadOnlyList <ModelCoordinateDto> coordinates = await _modelNodeData.GetModelCoordinatesForInversionAsync(inversionRunId, ct);
        int?                               firstLine   = coordinates.Count > 0 ? coordinates.Min(c => c.LineNumber) : null;

        return new InversionLocation(
                                     ProjectId       : (int)run.ProjectId,
                                     FirstLineNumber : firstLine);
    }
}

/*
 * Selections are split into a high-moment group and a group for everything else. Each group
 * becomes one batch of DTOs and at most one contract call. Empty input, or selections that carry
 * no gates, produce no call.
 */
using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Features.GateProcessing.Domain.Interfaces;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Service;

/// <summary>
/// Drives BooleanFiltering's manual gate API from an explicit station–gate selection.
/// Groups by moment so each group is a single contract call. Station Stack
/// only — this port applies the selection verbatim.
/// </summary>
public sealed class GateProcessingFilteringClient : IManualGateFilteringPort
{
    private readonly IBooleanFilteringContract _booleanFiltering;

    public GateProcessingFilteringClient(IBooleanFilteringContract booleanFiltering)
    {
        _booleanFiltering = booleanFiltering ?? throw new ArgumentNullException(nameof(booleanFiltering));
    }

    public Task EnableAsync(int projectId, IReadOnlyList<StationGateSelection> selections, CancellationToken cancellationToken = default)
        => ApplyAsync(projectId, selections, disable: false, cancellationToken);

    public Task DisableAsync(int projectId, IReadOnlyList<StationGateSelection> selections, CancellationToken cancellationToken = default)
        => ApplyAsync(projectId, selections, disable: true, cancellationToken);

    private async Task ApplyAsync(int projectId, IReadOnlyList<StationGateSelection> selections, bool disable, CancellationToken cancellationToken)
    {
        if (selections == null || selections.Count == 0)
        {
            return;
        }

        // The key is a bool, so any moment other than High lands in the false group and is sent
        // with IsHighMoment false. For example, two High selections and one Low selection give two
        // groups and at most two contract calls.
        foreach (var group in selections.GroupBy(s => s.Moment == MomentType.High))
        {
            bool isHighMoment = group.Key;
            // Selections with no gate indices are dropped, so the contract never receives an empty
            // gate list for a station.
            var dtos = group
                .Where(s => s.GateIndices.Count > 0)
                .Select(s => new FilterGatesDto
                {
                    DataId = s.StationId,
                    IsStation = true,
                    IsHighMoment = isHighMoment,
                    Gates = s.GateIndices
                })
                .ToList();

            // A group whose selections all had no gates is skipped rather than sent as an empty
            // batch.
            if (dtos.Count == 0)
            {
                continue;
            }

            if (disable)
            {
                await _booleanFiltering.DisableGatesAsync(projectId, dtos, cancellationToken);
            }
            else
            {
                await _booleanFiltering.EnableGatesAsync(projectId, dtos, cancellationToken);
            }
        }
    }
}

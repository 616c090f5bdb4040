namespace TEMImage.Features.LineIntervals.Service;

using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Contracts.LineIntervals;

/// <summary>
/// Provides the <see cref="IRebuildLineMembershipsContract"/> implementation.
///
/// Rebuild membership keys under the current partition: refresh active line config,
/// then recompute the drawn-line overlay.
/// </summary>
public sealed class RebuildLineMembershipsContractAdapter : IRebuildLineMembershipsContract
{
    private readonly ILineConfigActivationRepository _activation;
    private readonly IDrawnLineRepository _drawnLines;

    public RebuildLineMembershipsContractAdapter(
        ILineConfigActivationRepository activation,
        IDrawnLineRepository drawnLines)
    {
        _activation = activation;
        _drawnLines = drawnLines;
    }

    /// <summary>
    /// The active config is refreshed first so the drawn-line overlay is rebuilt against the
    /// current partition. In the other order, memberships would be computed from the config that
    /// was active before the restack.
    /// </summary>
    public async Task RebuildAfterRestackAsync(long projectId, CancellationToken ct = default)
    {
        await _activation.RefreshActiveConfigAsync(projectId, ct);
        await _drawnLines.RebuildDrawnOverlayMembershipsAsync(projectId, ct);
    }
}

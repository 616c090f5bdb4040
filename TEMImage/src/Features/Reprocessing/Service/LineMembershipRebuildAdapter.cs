/*
 * Forwards the restack rebuild request for a project, with its cancellation token, unchanged to
 * the shared line-intervals contract; the injected contract is its only state.
 */
using TEMImage.Features.Reprocessing.Domain.Interfaces;
using TEMImage.Shared.Contracts.LineIntervals;

namespace TEMImage.Features.Reprocessing.Service;

/// <summary>
/// Wires the reprocessing use case's line-membership-rebuild step to the shared
/// IRebuildLineMembershipsContract.
/// </summary>
public sealed class LineMembershipRebuildAdapter : ILineMembershipRebuilder
{
    private readonly IRebuildLineMembershipsContract _contract;

    public LineMembershipRebuildAdapter(IRebuildLineMembershipsContract contract)
    {
        _contract = contract;
    }

    /// <summary>
    /// The contract's task is returned directly, so its faults and cancellation reach the caller
    /// unchanged.
    /// </summary>
    public Task RebuildAfterRestackAsync(long projectId, CancellationToken ct = default)
        => _contract.RebuildAfterRestackAsync(projectId, ct);
}

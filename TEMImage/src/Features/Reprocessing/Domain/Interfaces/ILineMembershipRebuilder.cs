/*
 * Rebuilds line membership for a project after a restack.
 */
namespace TEMImage.Features.Reprocessing.Domain.Interfaces;

public interface ILineMembershipRebuilder
{
    Task RebuildAfterRestackAsync(long projectId, CancellationToken ct = default);
}

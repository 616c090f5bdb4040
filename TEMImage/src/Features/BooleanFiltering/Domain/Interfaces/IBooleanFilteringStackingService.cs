/*
 * Declares stacking operations in the boolean filtering feature: restacking a set of stations,
 * restacking one file under given processing settings, and rebuilding line memberships for a
 * project.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.BooleanFiltering.Domain.Interfaces;

public interface IBooleanFilteringStackingService
{
    Task RestackStationsAsync(IReadOnlyCollection<long> stationIds, CancellationToken cancellationToken = default);
    Task RestackFileAsync(long fileId, ProcessingSettings settings, CancellationToken cancellationToken = default);
    Task RebuildLineMembershipsAsync(long projectId, CancellationToken cancellationToken = default);
}

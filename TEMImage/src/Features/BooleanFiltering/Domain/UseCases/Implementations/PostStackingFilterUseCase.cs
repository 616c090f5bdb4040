/*
 * Runs the post-stacking checks on one station's filter reasons. The enough-used-points check runs
 * first, against minimumUsedPoints, and the minimum-gates check runs second, both on the same
 * object.
 */
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;

namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Implementations;

public sealed class PostStackingFilterUseCase : IPostStackingFilterUseCase
{
    public void Run(
        IStationFilterReasonGates filterReasons,
        IMinimumGatesFilterSettings minimumGates,
        int minimumUsedPoints,
        CancellationToken ct = default)
    {
        Filters.FilterEnoughPoints(filterReasons, minimumUsedPoints, ct);
        Filters.FilterMinimumGates(filterReasons, minimumGates, ct);
    }
}

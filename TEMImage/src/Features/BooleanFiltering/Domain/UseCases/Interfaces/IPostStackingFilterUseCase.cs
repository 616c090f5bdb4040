/*
 * Declares a synchronous step run on a station's filter reasons with the minimum-gates settings
 * and a minimum count of used points.
 */
using System.Threading;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;

namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;

public interface IPostStackingFilterUseCase
{
    void Run(IStationFilterReasonGates filterReasons, IMinimumGatesFilterSettings minimumGates, int minimumUsedPoints, CancellationToken ct = default);
}

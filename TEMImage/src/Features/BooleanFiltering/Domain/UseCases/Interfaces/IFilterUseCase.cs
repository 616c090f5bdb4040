/*
 * Declares the boolean filtering use case with two kinds of entry point: FilterRawAsync and
 * FilterStationAsync take a file or project id plus an optional source tag, while the Apply
 * methods take points already in memory and the target currents. All four take the same
 * IFilterSettings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;

namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;

public interface IFilterUseCase
{
    Task FilterRawAsync(long fileId, IFilterSettings filterSettings, string? source = null, CancellationToken ct = default);
    Task FilterStationAsync(long projectId, IFilterSettings filterSettings, string? source = null, CancellationToken ct = default);
    Task ApplyStationFilterAsync(IReadOnlyList<StationFilterPoint> dataPoints, IFilterSettings filterSettings, ICollection<double> targetCurrents, CancellationToken ct = default);
    Task ApplyRawFilterAsync(IReadOnlyList<FilterPoint> dataPoints, IFilterSettings filterSettings, ICollection<double> targetCurrents, CancellationToken ct = default);
}

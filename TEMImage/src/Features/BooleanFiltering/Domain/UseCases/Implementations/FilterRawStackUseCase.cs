/*
 * Runs the boolean filters over raw or station data and saves the resulting filter reasons through
 * the repository. Each entry point loads the project's target currents and the points, applies the
 * filters in place, then passes the same points to SetFilterReason with the optional source.
 * Points are split by channel and moment, and each group is filtered in its own task; groups share
 * no points, so tasks never write the same flags. Raw data gets the transmitter current and spike
 * filters; station data gets the per-gate filters, with the minimum-gates filter last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Implementations;

public sealed class FilterRawStackUseCase(IBooleanFilteringRepository repository) : IFilterUseCase
{
    public async Task FilterRawAsync(long fileId, IFilterSettings filterSettings, string? source = null, CancellationToken ct = default)
    {
        // The target currents are stored per project, so the file's project id is looked up first.
        long projectId = await repository.GetProjectId(fileId, ct);
        ICollection<double> targetCurrents = await repository.GetTargetCurrentsAsync(projectId, ct);
        List<SavableRawFilterPoint> raw = await repository.GetRawAsync(fileId, ct);
        await ApplyRawFilterAsync(raw, filterSettings, targetCurrents, ct);
        await SetFilterReason(raw, source, ct);
    }

    public async Task FilterStationAsync(long projectId, IFilterSettings filterSettings, string? source = null, CancellationToken ct = default)
    {
        ICollection<double> targetCurrents = await repository.GetTargetCurrentsAsync(projectId, ct);
        List<SavableStationFilterPoint> station = await repository.GetStationAsync(projectId, ct);
        await ApplyStationFilterAsync(station, filterSettings, targetCurrents, ct);
        await SetFilterReason(station, source, ct);
    }

    public async Task SetFilterReason(IEnumerable<ISavableFilterPoint> dataPoints, string? source = null, CancellationToken ct = default)
    {
        await repository.SetFilterReason(dataPoints, source, ct);
    }

    public async Task ApplyRawFilterAsync(IReadOnlyList<FilterPoint> dataPoints, IFilterSettings filterSettings, ICollection<double> targetCurrents, CancellationToken ct = default)
    {
        List<IGrouping<(ChannelType Channel, MomentType Moment), FilterPoint>> grouped = dataPoints.GroupBy(p => (p.Channel, p.Moment)).ToList();
        if (dataPoints.Count == 0)
        {
            return;
        }

        var tasks = new List<Task>();
        // Parallel per moment and channel. Sequential is too slow for larger datasets, 
        // and parallel per gate increases total runtime due to increased overhead.
        foreach (IGrouping<(ChannelType Channel, MomentType Moment), FilterPoint> group in grouped)
        {
            // The moment's integer value indexes the target currents, so their order has to match
            // MomentType.
            double targetCurrent = targetCurrents.ElementAt((int)group.Key.Moment);
            IFilterSettingsMoment momentFilterSettings = group.Key.Moment == MomentType.High ? filterSettings.HighMoment : filterSettings.LowMoment;
            List<FilterPoint> groupedList = group.ToList();
            tasks.Add(Task.Run(() =>
            {
                foreach (FilterPoint point in groupedList)
                {
                    // Transmitter current flags are set before spikes because FilterSpikes leaves
                    // points rejected by other filters out of its window statistics.
                    Filters.FilterTxCurrent(point, momentFilterSettings.Tx.Enabled, targetCurrent, momentFilterSettings.Tx.Tolerance, ct);
                }

                Filters.FilterSpikes(groupedList, momentFilterSettings.Spike, ct);
            }));
        }

        // Waits for every group; an exception or cancellation in any task surfaces here.
        await Task.WhenAll(tasks);
    }

    public async Task ApplyStationFilterAsync(IReadOnlyList<StationFilterPoint> dataPoints, IFilterSettings filterSettings, ICollection<double> targetCurrents, CancellationToken ct = default)
    {
        List<IGrouping<(ChannelType Channel, MomentType Moment), StationFilterPoint>> grouped = dataPoints.GroupBy(p => (p.Channel, p.Moment)).ToList();
        if (dataPoints.Count == 0)
        {
            return;
        }

        var tasks = new List<Task>();
        // Parallel per moment and channel. Sequential is too slow for larger datasets, 
        // and parallel per gate increases total runtime due to increased overhead.
        foreach (IGrouping<(ChannelType Channel, MomentType Moment), StationFilterPoint> group in grouped)
        {
            IFilterSettingsMoment momentFilterSettings = group.Key.Moment == MomentType.High ? filterSettings.HighMoment : filterSettings.LowMoment;
            List<StationFilterPoint> groupedList = group.ToList();
            tasks.Add(Task.Run(() =>
            {
                foreach (StationFilterPoint point in groupedList)
                {
                    // Order matters only for FilterMinimumGates, which counts the gates the
                    // earlier filters left unflagged and so has to come last.
                    Filters.FilterEnoughPoints(point, momentFilterSettings.EnoughPoints.MinimumPoints, ct);
                    Filters.FilterDBdt(point, momentFilterSettings.Dbdt, ct);
                    Filters.SignFilter(point, momentFilterSettings.Sign, ct);
                    Filters.SlopeFilter(point, point.Times, momentFilterSettings.Slope, ct);
                    Filters.FilterStd(point, point.Times, momentFilterSettings.Std, ct);
                    Filters.FilterMinimumGates(point, momentFilterSettings.MinimumGates, ct);
                }
            }));
        }

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Puts projectUid in the first Guid field and zeros in all the rest.
    /// </summary>
    private static Guid ToProjectGuid(int projectUid)
    {
        return new Guid(projectUid, 0, 0, new byte[8]);
    }
}

/*
 * Runs Boolean filtering of station data, raw files, in-memory data points and manually selected
 * gates by passing each request on to the filter and manual-filter use cases. Overloads without
 * explicit settings read the current filter settings from the setting reader at each call.
 * In-memory points are copied into domain entities, filtered, and only their filter reasons are
 * copied back onto the caller's DTOs. Manual gate changes are first checked to come from a single
 * source kind, then split by transmitter moment so each group is applied with that moment's
 * minimum-gates settings.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.BooleanFiltering.Domain;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Service;

public sealed class BooleanFilteringService : IBooleanFilteringContract
{
    private readonly IManuallyFilterGatesUseCase _manualFilters;
    private readonly IFilterUseCase _filter;
    /// <summary>
    /// Read through Value at each call rather than stored at construction, so later calls pick up
    /// whatever the reader returns then.
    /// </summary>
    private readonly ISettingReader<IFilterSettings> _filterSettings;
    private readonly ILogger<BooleanFilteringService> _logger;

    public BooleanFilteringService(
        ITxCurrentFilterUseCase txCurrent,
        ISettingReader<IFilterSettings> filterSettings,
        IFilterUseCase filter,
        IManuallyFilterGatesUseCase manualFilters,
        ILogger<BooleanFilteringService> logger
    )
    {
        _filter = filter;
        _manualFilters = manualFilters;
        _logger = logger;
        _filterSettings = filterSettings;
    }

    public async Task FilterStationAsync(long projectId, string? source = null, CancellationToken ct = default)
    {
        await _filter.FilterStationAsync(projectId, _filterSettings.Value, source, ct);
    }

    public async Task FilterStationAsync(long projectId, IFilterSettings filterSettings, string? source = null, CancellationToken ct = default)
    {
        await _filter.FilterStationAsync(projectId, filterSettings, source, ct);
    }

    public async Task FilterRawAsync(long fileId, string? source = null, CancellationToken ct = default)
    {
        await _filter.FilterRawAsync(fileId, _filterSettings.Value, source, ct);
    }

    public async Task FilterRawAsync(long fileId, IFilterSettings filterSettings, string? source = null, CancellationToken ct = default)
    {
        await _filter.FilterRawAsync(fileId, filterSettings, source, ct);
    }

    public async Task FilterDataAsync(ICollection<FilterPointDto> dataPoints, ICollection<double> targetCurrents, CancellationToken ct = default)
    {
        // Each DTO becomes a domain FilterPoint in the same order, which the write-back loop below
        // depends on because it pairs results to DTOs by position.
        var filterPoints = dataPoints.Select(p => new Domain.Entities.FilterPoint
        {
            Channel = p.Channel,
            Moment = p.Moment,
            DBdt = p.DBdt,
            Std = p.Std,
            TxCurrent = p.TxCurrent,
            FilterReason = p.FilterReason
        }).ToList();

        await _filter.ApplyRawFilterAsync(filterPoints, _filterSettings.Value, targetCurrents, ct);

        // Zip pairs the i-th filtered point with the i-th DTO and stops at the shorter sequence,
        // and only FilterReason is copied back onto the caller's objects.
        foreach (var (modified, original) in filterPoints.Zip(dataPoints))
        {
            original.FilterReason = modified.FilterReason;
        }
    }


    public async Task DisableGatesAsync(long projectId, ICollection<FilterGatesDto> data, CancellationToken ct = default)
    {
        var groups = GroupGatesByMoment(data);

        // Groups are applied one after another inside a thread-pool task; if ct is already
        // cancelled when Task.Run is called, the delegate never runs and no gates change.
        await Task.Run(async () =>
        {
            foreach (var (settings, gates) in groups)
            {
                await _manualFilters.DisableGatesAsync(projectId, gates, settings, ct);
            }
        }, ct);
    }

    public async Task EnableGatesAsync(long projectId, ICollection<FilterGatesDto> data, CancellationToken ct = default)
    {
        var groups = GroupGatesByMoment(data);

        await Task.Run(async () =>
        {
            foreach (var (settings, gates) in groups)
            {
                await _manualFilters.EnableGatesAsync(projectId, gates, settings, ct);
            }
        }, ct);
    }


    /// <summary>
    /// Builds at most two groups, high moment first, each paired with its moment's minimum-gates
    /// settings; for example two high-moment DTOs and one low-moment DTO give groups of sizes 2 and
    /// 1, and an empty selection gives no groups.
    /// </summary>
    private List<(IMinimumGatesFilterSettings Settings, List<Domain.Entities.FilterGates> Gates)> GroupGatesByMoment(ICollection<FilterGatesDto> data)
    {
        var filterSettings = _filterSettings.Value;
        // Validation runs before any group is built, so a selection mixing raw and station entries
        // throws ArgumentException and no gates are disabled or enabled.
        ValidateSingleSource(data);

        var groups = new List<(IMinimumGatesFilterSettings, List<Domain.Entities.FilterGates>)>();

        var highMomentGates = data.Where(d => d.IsHighMoment).Select(DtoToFilterGates).ToList();
        if (highMomentGates.Count > 0)
        {
            groups.Add((filterSettings.HighMoment.MinimumGates, highMomentGates));
        }

        var lowMomentGates = data.Where(d => !d.IsHighMoment).Select(DtoToFilterGates).ToList();
        if (lowMomentGates.Count > 0)
        {
            groups.Add((filterSettings.LowMoment.MinimumGates, lowMomentGates));
        }

        return groups;
    }

    private static void ValidateSingleSource(ICollection<FilterGatesDto> data)
    {
        // An empty selection passes, and GroupGatesByMoment then returns no groups.
        if (data.Count == 0)
        {
            return;
        }

        var firstIsStation = data.First().IsStation;
        if (data.Any(d => d.IsStation != firstIsStation))
        {
            throw new System.ArgumentException("Cannot filter a selection that mixes raw and station data.");
        }
    }

    /// <summary>
    /// IsStation chooses Station as the source type; every other DTO is treated as raw data.
    /// </summary>
    private Domain.Entities.FilterGates DtoToFilterGates(FilterGatesDto dto)
        => new(dto.DataId, dto.IsStation ? SourceType.Station : SourceType.Raw, dto.Gates);
}

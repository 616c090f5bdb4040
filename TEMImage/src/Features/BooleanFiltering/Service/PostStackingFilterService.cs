/*
 * Runs the post-stacking filter for one station's filter reasons and used points, using either the
 * high-moment or the low-moment filter settings. The work happens synchronously inside the call,
 * and a completed task is returned only to fit the asynchronous contract.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Service;

public sealed class PostStackingFilterService : IPostStackingFilterContract
{
    private readonly ISettingReader<IFilterSettings> _filterSettings;
    private readonly IPostStackingFilterUseCase _postStackingFilter;
    private readonly ILogger<PostStackingFilterService> _logger;

    public PostStackingFilterService(
        ISettingReader<IFilterSettings> filterSettings,
        IPostStackingFilterUseCase postStackingFilter,
        ILogger<PostStackingFilterService> logger
    )
    {
        _logger = logger;
        _filterSettings = filterSettings;
        _postStackingFilter = postStackingFilter;
    }

    public Task RunPostStackingFilter(long projectId, StationFilterDto filterReasons, bool isHighMoment, CancellationToken ct = default)
    {
        _logger.LogTrace("Running post-stacking filter for a station in project {ProjectId} (high moment: {IsHighMoment})", projectId, isHighMoment);

        // The moment is chosen once, so the minimum-gates settings and the enough-points minimum
        // always come from the same branch.
        IFilterSettingsMoment settings = isHighMoment
            ? _filterSettings.Value.HighMoment
            : _filterSettings.Value.LowMoment;

        // Run is called synchronously, so filtering finishes or throws before this method returns;
        // an exception surfaces to the caller directly rather than through the returned task.
        _postStackingFilter.Run(
            new RestackStationGates(filterReasons),
            settings.MinimumGates,
            settings.EnoughPoints.MinimumPoints,
            ct);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Adapter exposing the DTO's filter reasons and used points through IStationFilterReasonGates,
    /// the type the use case accepts.
    /// </summary>
    private class RestackStationGates : IStationFilterReasonGates
    {
        public RestackStationGates(StationFilterDto stationGates)
        {
            FilterReason = stationGates.FilterReason;
            UsedPoints = stationGates.UsedPoints;
        }

        public System.Collections.Generic.List<FilteringReason> FilterReason { get; }
        public System.Collections.Generic.List<int> UsedPoints { get; }
    }
}

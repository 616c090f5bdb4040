using TEMImage.Features.DataStacking.Domain.Interfaces;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataStacking.Service;

/// <summary>
/// Runs BooleanFiltering's post-stacking filters on a restacked station. The lists are handed
/// over as they are, so the reasons the filters set land in the caller's list.
/// </summary>
public sealed class StationFilterClient : IStationFilter
{
    private readonly IPostStackingFilterContract _postStackingFilter;

    public StationFilterClient(IPostStackingFilterContract postStackingFilter)
    {
        _postStackingFilter = postStackingFilter;
    }

    public void RunPostStackingFilters(
        long projectId,
        bool isHighMoment,
        List<FilteringReason> filterReasons,
        List<int> usedPoints)
        => _postStackingFilter
            .RunPostStackingFilter(projectId, new StationFilterDto(filterReasons, usedPoints), isHighMoment)
            .GetAwaiter()
            .GetResult();
}

/*
 * Runs post-stacking filters for one project and moment, given the filter reasons and used points
 * as lists.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataStacking.Domain.Interfaces;

public interface IStationFilter
{
    void RunPostStackingFilters(
        long projectId,
        bool isHighMoment,
        List<FilteringReason> filterReasons,
        List<int> usedPoints);
}

using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Features.DataStacking.Settings;

namespace TEMImage.Features.Reprocessing.Domain.Interfaces;

/// <summary>
/// Filters raw data, stacks it, then filters stations; stacking works on the output of raw
/// filtering.
/// </summary>
public interface IReprocessingPipeline
{
    /// <summary>
    /// Apply filtering to raw data for a single file.
    /// </summary>
    Task FilterRawAsync(long fileId, FilterSettings filterSettings, CancellationToken ct = default);

    /// <summary>
    /// Stack filtered raw data for a single file.
    /// </summary>
    /// <param name="preserveManualStationFilters">
    /// When <c>true</c>, preserves manual station filter marks across restacking;
    /// when <c>false</c>, the previous manual marks are cleared.
    /// </param>
    Task StackFilteredRawDataAsync(long fileId, StackingSettings stacking, CancellationToken ct = default, bool preserveManualStationFilters = true);

    /// <summary>
    /// Apply full filtering to the specified project.
    /// </summary>
    Task FilterStationsAsync(long projectId, FilterSettings filterSettings, CancellationToken ct = default);
}

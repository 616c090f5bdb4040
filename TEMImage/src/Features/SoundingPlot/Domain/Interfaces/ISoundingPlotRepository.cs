using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.Interfaces;

/// <summary>
/// Repository for loading stacked and raw sounding curve data from the database.
/// </summary>
public interface ISoundingPlotRepository
{
    /// <summary>
    /// Loads stacked data (data_stacked_total) for the given stations.
    /// </summary>
    Task<IReadOnlyList<StationStackData>> GetStationStacksAsync(
        int projectId,
        IReadOnlyList<long> stationIds,
        MomentType? moment = null);

    /// <summary>
    /// Returns raw data ids for reloaded stacked stations.
    /// </summary>
    Task<IReadOnlyList<long>> GetRawDataIdsForStationsAsync(int projectId, IReadOnlyList<long> stationIds);

    /// <summary>
    /// Loads raw data (data.data column) for the given data ids.
    /// </summary>
    Task<IReadOnlyList<RawSoundingData>> GetRawSoundingsAsync(
        int projectId,
        IReadOnlyList<long> rawDataIds,
        MomentType? moment = null);

    /// <summary>
    /// Gets scaled protocol timing from project_system for Time Gate Legacy mode.
    /// </summary>
    ProtocolTiming GetProtocolTiming(int projectId);

    /// <summary>
    /// Gets target current per moment from system_settings for TCVDataGateStatus.
    /// </summary>
    IReadOnlyDictionary<MomentType, double> GetTargetCurrents(int projectId);

    /// <summary>
    /// Gets station ids for a specific project line.
    /// </summary>
    IReadOnlyList<long> GetStationIdsForLine(
        int projectId,
        int lineNumber,
        MomentType? moment = null);

    /// <summary>
    /// Returns those of the given station ids that exist in data_stacked_total.
    /// </summary>
    Task<IReadOnlyList<long>> GetExistingStationIdsAsync(
        int projectId,
        IReadOnlyCollection<long> stationIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies manual filter in a single transaction: updates rows in data_stacked_total
    /// for the given targets. If boolean_filter uses bitmask (SupportsManualFilterBitwise),
    /// sets MANUAL_BAD=1 or clears it; otherwise sets BOOLEAN_FILTER=1 or 0 in bulk.
    /// </summary>
    Task<SoundingFilterMutationResult> ApplyManualFilteringAsync(
        int projectId,
        IReadOnlyCollection<SoundingPointFilterTarget> targets,
        bool disable,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies std modification. Loads all rows from data_stacked_total for the given
    /// station ids starting at <see cref="SoundingStdTarget.GateStart"/>.
    /// Writes x + x×fraction to x_std_error/y_std_error columns and stores the pre-modification
    /// std in x_std_error_original/y_std_error_original, setting IS_STD_MODIFIED=1.
    /// </summary>
    Task AddStdToStationGatesAsync(
        int projectId, IReadOnlyCollection<SoundingStdTarget> targets, double stdFraction,
        CancellationToken cancellationToken = default);
}

using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for loading station soundings for chart display.
/// </summary>
public interface IShowSoundingPlotUseCase
{
    /// <summary>
    /// Executes station sounding query.
    /// </summary>
    /// <param name="projectId">Current project id.</param>
    /// <param name="stationIds">Target station ids.</param>
    /// <param name="moment">Optional moment filter.</param>
    /// <returns>Sounding curves for chart rendering.</returns>
    Task<IReadOnlyList<SoundingCurve>> ExecuteAsync(
        int projectId,
        IReadOnlyList<long> stationIds,
        MomentType? moment = null);

    /// <summary>
    /// Returns raw data ids for the given stations (raw-only mode).
    /// </summary>
    Task<IReadOnlyList<long>> GetRawDataIdsForStationsAsync(
        int projectId,
        IReadOnlyList<long> stationIds);

    /// <summary>
    /// Executes raw data sounding query (no stacking).
    /// </summary>
    Task<IReadOnlyList<SoundingCurve>> ExecuteRawAsync(
        int projectId,
        IReadOnlyList<long> rawDataIds,
        MomentType? moment = null);

    /// <summary>
    /// Returns target current per moment (for TCVDataGateStatus badge).
    /// </summary>
    IReadOnlyDictionary<MomentType, double> GetTargetCurrents(int projectId);
}

using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for resolving station ids for a single project line.
/// </summary>
public interface IGetSoundingLineStationIdsUseCase
{
    /// <summary>
    /// Executes query and returns stations for one line.
    /// </summary>
    /// <param name="projectId">Current project id.</param>
    /// <param name="lineNumber">Target project line number.</param>
    /// <param name="moment">Optional moment filter.</param>
    /// <returns>Station ids for the requested line.</returns>
    Task<IReadOnlyList<long>> ExecuteAsync(
        int projectId,
        int lineNumber,
        MomentType? moment = null);
}

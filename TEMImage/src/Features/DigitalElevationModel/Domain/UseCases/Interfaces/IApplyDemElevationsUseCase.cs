using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

public interface IApplyDemElevationsUseCase
{
    /// <summary>
    ///     Writes the elevations from a sampling pass into the database, skipping the
    ///     coordinates that have no answer.
    /// </summary>
    /// <remarks>
    ///     Writes, so callers must wait for it before reading anything it changes.
    /// </remarks>
    Task<DemApplySummary> ApplyAsync(
        ProjectElevationTargets targets,
        DemSampleResult result,
        CancellationToken ct = default);
}

namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

public interface IEpsgRepository
{
    /// <summary>
    ///     Gets the EPSG code stored on the project.
    /// </summary>
    /// <param name="projectId">The id of the project.</param>
    /// <param name="ct">CancellationToken.</param>
    /// <returns>The EPSG code of the project.</returns>
    Task<int> GetProjectEpsgAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Gets the EPSG code of the coordinate system a resistivity model was distributed in.
    ///     A model has its own EPSG, carried on its inversion run, which may differ from the
    ///     project's; once a model is exported into another coordinate system the two diverge.
    /// </summary>
    /// <param name="inversionId">The id of the inversion whose model nodes are being elevated.</param>
    /// <param name="ct">CancellationToken.</param>
    /// <returns>The EPSG code of the model's coordinate system.</returns>
    Task<int> GetInversionEpsgAsync(long inversionId, CancellationToken ct = default);
}

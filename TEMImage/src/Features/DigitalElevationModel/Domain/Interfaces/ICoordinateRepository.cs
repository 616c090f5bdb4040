using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

/// <summary>
/// Reads and writes elevations. Stations belong to a project, while model nodes belong to an
/// inversion run.
/// </summary>
public interface ICoordinateRepository
{
    /// <summary>
    ///     Gets acquisition station coordinates.
    /// </summary>
    /// <param name="projectId">The id of the project.</param>
    /// <param name="ct">CancellationToken.</param>
    /// <returns>List of station coordinates.</returns>
    Task<List<Coordinate>> GetStationCoordinatesAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Applies elevation data to the given station coordinates.
    /// </summary>
    /// <param name="stations">Station coordinates with elevation data.</param>
    /// <param name="ct">CancellationToken.</param>
    Task UpdateElevationAsync(IList<Coordinate> stations, CancellationToken ct = default);

    /// <summary>
    ///     Gets resistivity model coordinates for one inversion run.
    /// </summary>
    /// <param name="inversionRunId">The inversion run whose model to read.</param>
    /// <param name="ct">CancellationToken.</param>
    /// <returns>List of model node coordinates.</returns>
    Task<List<Coordinate>> GetModelCoordinatesAsync(long inversionRunId, CancellationToken ct = default);

    /// <summary>
    ///     Gets the model coordinates of a project's <i>active</i> inversion run. Model nodes
    ///     live on inversion runs, not on projects, so elevation is applied to the active run;
    ///     a project with data but no run yet has none and yields an empty list.
    /// </summary>
    Task<List<Coordinate>> GetModelCoordinatesFromProjectAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Applies elevation data to model node coordinates.
    /// </summary>
    /// <param name="stations">Model node coordinates with elevation data.</param>
    /// <param name="ct">CancellationToken.</param>
    Task UpdateModelElevationAsync(IList<Coordinate> stations, CancellationToken ct = default);

    /// <summary>
    ///     Sets all elevation values to null for station and model data for a project.
    /// </summary>
    /// <param name="projectId">The id of the project.</param>
    /// <param name="ct">CancellationToken.</param>
    Task RemoveDigitalElevationModelAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Gets EPSG id, station count and model node count for each project.
    /// </summary>
    /// <param name="ct">CancellationToken.</param>
    /// <returns>List of project coordinate details.</returns>
    Task<List<ProjectCoordinateDetails>> GetProjectCoordinateDetailsAsync(CancellationToken ct = default);
}

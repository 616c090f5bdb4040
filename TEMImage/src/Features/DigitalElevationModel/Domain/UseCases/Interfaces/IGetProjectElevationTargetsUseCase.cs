using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

/// <summary>
///     Reads the points whose elevation the DEM dialog offers to write.
/// </summary>
public interface IGetProjectElevationTargetsUseCase
{
    /// <summary>
    ///     Reads the project's stations and its active inversion's model nodes in one pass,
    ///     so extent, sampling positions and any online request agree on the coordinate
    ///     system the terrain is requested in. The model half is empty when there is no active run.
    /// </summary>
    Task<ProjectElevationTargets> GetAsync(long projectId, CancellationToken ct = default);
}

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

public interface IResetDigitalElevationUseCase
{
    /// <summary>
    ///     Sets all station and model elevations to null for the project.
    /// </summary>
    Task ResetDigitalElevationAsync(long projectId, CancellationToken ct = default);
}

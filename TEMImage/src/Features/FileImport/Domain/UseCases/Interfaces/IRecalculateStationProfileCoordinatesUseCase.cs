namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

/// <summary>
/// Applies the current lag/sounding settings to the coordinates already stored for a project
/// without triggering a new import.
/// </summary>
public interface IRecalculateStationProfileCoordinatesUseCase
{
    /// <summary>
    /// Recalculates the project's stored coordinates; ct is the cancellation token.
    /// </summary>
    Task RecalculateAsync(long projectId, CancellationToken ct = default);
}

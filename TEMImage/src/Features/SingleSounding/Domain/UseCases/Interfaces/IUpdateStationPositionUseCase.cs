namespace TEMImage.Features.SingleSounding.Domain.UseCases.Interfaces;

/// <summary>
/// Use case to update station position in database using UTM coordinates linked by lat/long.
/// </summary>
public interface IUpdateStationPositionUseCase
{
    /// <summary>
    /// Updates station position and calculates UTM coordinates.
    /// </summary>
    Task ExecuteAsync(int projectId, int lineNumber, int stationNumber,
        double latitude, double longitude, double elevation,
        long? fileId = null, CancellationToken ct = default);
}

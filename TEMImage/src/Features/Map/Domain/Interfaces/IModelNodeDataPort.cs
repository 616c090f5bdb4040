using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Supplies model node coordinates for map display, looking up Moment X and Moment Y via input_data_moment.
/// </summary>
public interface IModelNodeDataPort
{
    /// <summary>
    /// Model node positions for one run, resolved through input_data_moment.
    /// </summary>
    Task<IReadOnlyList<ModelCoordinate>> GetModelCoordinatesForInversionAsync(
        long inversionRunId,
        CancellationToken ct = default);
}

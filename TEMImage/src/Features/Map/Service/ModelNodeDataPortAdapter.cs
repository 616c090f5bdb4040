using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.Map.Service;

/// <summary>
/// A type-converting client that calls the shared contract and adapts DTOs into Map domain types.
/// </summary>
public sealed class ModelNodeDataPortAdapter(IModelNodeDataContract contract) : IModelNodeDataPort
{
    /// <inheritdoc/>
    public async Task<IReadOnlyList<ModelCoordinate>> GetModelCoordinatesForInversionAsync(
        long inversionRunId, CancellationToken ct = default)
    {
        // ConfigureAwait(false) keeps the continuation off the UI thread; the projection below
        // needs no thread affinity.
        IReadOnlyList<ModelCoordinateDto> dtos = await contract.GetModelCoordinatesForInversionAsync(
            inversionRunId, ct).ConfigureAwait(false);

        // Field order matters here because ModelCoordinate takes coordinates positionally with
        // their EPSG code.
        return dtos.Select(d => new ModelCoordinate(d.ModelId, d.UtmX, d.UtmY, d.UtmZ, d.Epsg)).ToList();
    }
}

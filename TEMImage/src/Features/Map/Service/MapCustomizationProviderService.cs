/*
 * Connects callers that pass and receive plain numbers to the map feature's stored customization
 * entities, and leaves storage to the repository. The save methods cast integer symbol codes to
 * the enum types, build one entity and pass it to the repository. The get methods fetch entities
 * for a set of ids and flatten each one into a tuple keyed by id. In project tuples the primary
 * color, symbol and size are never null, while the station, raw off-line and highlight values may
 * be null.
 */
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Events.Events.Projects;

namespace TEMImage.Features.Map.Service;
/// <summary>
/// Implements map customization contract for project and node styling.
/// </summary>
public class MapCustomizationProviderService(
    IMapCustomizationRepository repository) : IMapCustomizationServiceContract
{
    /// <inheritdoc/>
    public Task SaveProjectMapCustomizationAsync(
        long projectId, 
        int colorArgb, 
        int symbol, 
        double size,
        int stationColorArgb,
        int stationSymbol,
        double stationSize,
        int rawOffLineColorArgb,
        int rawOffLineSymbol,
        double rawOffLineSize,
        int highlightColorArgb,
        int highlightSymbol,
        double highlightSize)
    {
        // C# enum casts are unchecked, so a symbol code with no matching SymbolType member is
        // stored as that raw value rather than rejected.
        return repository.UpsertProjectCustomizationAsync(new ProjectMapCustomization(
            projectId,
            colorArgb,
            (CustomizationOptionsChangedEvent.SymbolType)symbol,
            size,
            stationColorArgb,
            (CustomizationOptionsChangedEvent.SymbolType)stationSymbol,
            stationSize,
            rawOffLineColorArgb,
            (CustomizationOptionsChangedEvent.SymbolType)rawOffLineSymbol,
            rawOffLineSize,
            highlightColorArgb,
            (CustomizationOptionsChangedEvent.SymbolType)highlightSymbol,
            highlightSize));
    }

    /// <inheritdoc/>
    public Task SaveModelNodeMapCustomizationAsync(
        long inversionRunId, 
        bool isChecked, 
        int colorArgb, 
        int symbol, 
        double size)
    {
        // Model nodes use ModelNodeCustomizationChangedEvent.SymbolType, a separate enum from the
        // project one, so the same integer code can mean different symbols here.
        return repository.UpsertModelNodeCustomizationAsync(new ModelNodeMapCustomization(
            inversionRunId, 
            isChecked, 
            colorArgb, 
            (ModelNodeCustomizationChangedEvent.SymbolType)symbol, 
            size));
    }

    /// <summary>
    /// Returns a flat tuple so callers outside the map feature need no domain types.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, (int, int, double, int?, int?, double?, int?, int?, double?, int?, int?, double?)>>
        GetProjectMapCustomizationsAsync(IReadOnlyCollection<long> projectIds)
    {
        IReadOnlyDictionary<long, ProjectMapCustomization> customizations =
            await repository.GetProjectCustomizationsAsync(projectIds);

        Dictionary<long, (int, int, double, int?, int?, double?, int?, int?, double?, int?, int?, double?)> result = new();

        // Keys come only from what the repository returns, so a requested id with no stored
        // customization is absent from the result rather than mapped to a default.
        foreach ((long projectId, ProjectMapCustomization customization) in customizations)
        {
            // Tuple order is the primary color, symbol code and size, then the station, raw
            // off-line and highlight triples. A null symbol stays null; otherwise it becomes the
            // enum's integer value.
            result[projectId] = (
                customization.PrimaryColorArgb,
                (int)customization.Symbol,
                customization.Size,
                customization.StationColorArgb,
                customization.StationSymbol is null ? null : (int?)customization.StationSymbol,
                customization.StationSize,
                customization.RawOffLineColorArgb,
                customization.RawOffLineSymbol is null ? null : (int?)customization.RawOffLineSymbol,
                customization.RawOffLineSize,
                customization.HighlightColorArgb,
                customization.HighlightSymbol is null ? null : (int?)customization.HighlightSymbol,
                customization.HighlightSize);
        }

        return result;
    }

    public async Task<IReadOnlyDictionary<long, (bool, int, int, double)>> GetModelNodeMapCustomizationsAsync(IReadOnlyCollection<long> inversionRunIds)
    {
        // The repository result is already keyed by run id, so ToDictionary sees no duplicate
        // keys. Each value is (IsChecked, color, symbol code, size).
        return (await repository.GetModelNodeCustomizationsAsync(inversionRunIds))
            .ToDictionary(
                kvp => kvp.Key, 
                kvp => (kvp.Value.IsChecked, kvp.Value.PrimaryColorArgb, (int)kvp.Value.Symbol, kvp.Value.Size));
    }
}

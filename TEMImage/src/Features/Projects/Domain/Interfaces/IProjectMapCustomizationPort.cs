/*
 * Saves and loads map styles for each project and each model node. A project stores four color,
 * symbol and size triples, for the project, its stations, raw off-line points and highlights. A
 * model node stores one triple plus a checked flag. The batch getters take a collection of ids and
 * return dictionaries keyed by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Persistence port for project-map rendering preferences and the model-node
/// map-checkbox / rendering preferences.
/// </summary>
public interface IProjectMapCustomizationPort
{
    Task SaveProjectMapCustomizationAsync(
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
        double highlightSize);

    Task SaveModelNodeMapCustomizationAsync(
        long inversionRunId,
        bool isChecked,
        int colorArgb,
        int symbol,
        double size);

    /// <summary>
    /// In the returned tuple, only the first color, symbol and size are non-nullable; the station,
    /// raw off-line and highlight values may be null.
    /// </summary>
    Task<IReadOnlyDictionary<long, (int ColorArgb, int Symbol, double Size, int? StationColorArgb, int? StationSymbol, double? StationSize, int? RawOffLineColorArgb, int? RawOffLineSymbol, double? RawOffLineSize, int? HighlightColorArgb, int? HighlightSymbol, double? HighlightSize)>> GetProjectMapCustomizationsAsync(
        IReadOnlyCollection<long> projectIds);

    Task<IReadOnlyDictionary<long, (bool IsChecked, int ColorArgb, int Symbol, double Size)>> GetModelNodeMapCustomizationsAsync(
        IReadOnlyCollection<long> inversionRunIds);
}

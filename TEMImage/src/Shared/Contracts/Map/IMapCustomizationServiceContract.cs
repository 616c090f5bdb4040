/*
 * Saves and loads map point styling, each style being an ARGB colour int, a symbol int and a size.
 * Styles are kept per project for four point sets (main, station, raw off-line and highlight) and
 * per inversion run for model nodes, which also carry a checked flag.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.Map;

public interface IMapCustomizationServiceContract
{
    Task SaveProjectMapCustomizationAsync(long projectId, int colorArgb, int symbol, double size,
        int stationColorArgb, int stationSymbol, double stationSize,
        int rawOffLineColorArgb, int rawOffLineSymbol, double rawOffLineSize,
        int highlightColorArgb, int highlightSymbol, double highlightSize);
    Task SaveModelNodeMapCustomizationAsync(long inversionRunId, bool isChecked, int colorArgb, int symbol, double size);
    /// <summary>
    /// Results are keyed by project id; only the main set's three fields are non-nullable, so the
    /// station, raw off-line and highlight values may each come back null.
    /// </summary>
    Task<IReadOnlyDictionary<long, (int Color, int Symbol, double Size,
        int? StationColor, int? StationSymbol, double? StationSize,
        int? RawOffLineColor, int? RawOffLineSymbol, double? RawOffLineSize,
        int? HighlightColor, int? HighlightSymbol, double? HighlightSize)>> GetProjectMapCustomizationsAsync(
        IReadOnlyCollection<long> projectIds);
    /// <summary>
    /// Results are keyed by inversion run id.
    /// </summary>
    Task<IReadOnlyDictionary<long, (bool IsChecked, int Color, int Symbol, double Size)>>
        GetModelNodeMapCustomizationsAsync(IReadOnlyCollection<long> inversionRunIds);
}

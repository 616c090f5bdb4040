/*
 * Immutable per-project map styling, using SymbolType from the statically imported
 * CustomizationOptionsChangedEvent.
 */
namespace TEMImage.Features.Map.Domain.Entities;

using static TEMImage.Shared.Events.Events.Projects.CustomizationOptionsChangedEvent;

/// <summary>
/// Primary color, symbol and size are required; the station, raw off-line and highlight values are
/// all nullable.
/// </summary>
public sealed record ProjectMapCustomization(
    long ProjectId,
    int PrimaryColorArgb,
    SymbolType Symbol,
    double Size,
    int? StationColorArgb,
    SymbolType? StationSymbol,
    double? StationSize,
    int? RawOffLineColorArgb,
    SymbolType? RawOffLineSymbol,
    double? RawOffLineSize,
    int? HighlightColorArgb,
    SymbolType? HighlightSymbol,
    double? HighlightSize 
);

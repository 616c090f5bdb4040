using Avalonia.Media;

namespace TEMImage.Features.Projects.Presentation.Dialogs;

/// <summary>
/// Symbol settings chosen in the point-symbol editor for regular, station,
/// raw off-line and highlighted points.
/// </summary>
public sealed record MapPointsEditorResult(
    Color Color,
    int SymbolType,
    double Size,
    Color? StationColor = null,
    int? StationSymbolType = null,
    double? StationSize = null,
    Color? RawOffLineColor = null,
    int? RawOffLineSymbolType = null,
    double? RawOffLineSize = null,
    Color? HighlightColor = null,
    int? HighlightSymbolType = null,
    double? HighlightSize = null);

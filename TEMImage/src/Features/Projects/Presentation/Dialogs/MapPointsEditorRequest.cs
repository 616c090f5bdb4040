using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;

namespace TEMImage.Features.Projects.Presentation.Dialogs;

/// <summary>
/// Request for a Map Points editor or preview dialog.
/// </summary>
public sealed record MapPointsEditorRequest(
    string Title,
    Color InitialColor,
    int InitialSymbolType,
    double InitialSize,
    bool IsAlphaEnabled,
    bool ShowSymbolSelector = true,
    bool ShowSizeSelector = true,
    string? SubjectText = null,
    bool ShowGpsColorSections = false,
    Color? InitialStationColor = null,
    int? InitialStationSymbolType = null,
    double? InitialStationSize = null,
    Color? InitialRawOffLineColor = null,
    int? InitialRawOffLineSymbolType = null,
    double? InitialRawOffLineSize = null,
    Color? InitialHighlightColor = null,
    int? InitialHighlightSymbolType = null,
    double? InitialHighlightSize = null);

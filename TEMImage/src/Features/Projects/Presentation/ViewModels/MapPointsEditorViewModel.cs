/*
 * Backs a dialog that edits how map points are drawn: a color, symbol and size for general points,
 * plus separate sets for station, raw off-line and highlight points. The constructor copies
 * display flags from a MapPointsEditorRequest and seeds each group. A group with no initial value
 * of its own takes the general color, size or symbol. The view binds to the generated observable
 * properties and commands. Confirm packs all four groups into a MapPointsEditorResult and Cancel
 * sends null, both through CloseRequested, so a listener can tell the two outcomes apart.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Lang;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public sealed partial class MapPointsEditorViewModel : ObservableObject
{
    /// <summary>
    /// Bounds used by SanitizeSize; finite positive sizes between them pass through unchanged.
    /// </summary>
    private const double MinSize = 2;
    private const double MaxSize = 100;

    [ObservableProperty]
    private Color _color;

    [ObservableProperty]
    private SymbolOption _selectedSymbol;

    [ObservableProperty]
    private double _size;

    [ObservableProperty]
    private Color _stationColor;

    [ObservableProperty]
    private SymbolOption _selectedStationSymbol;

    [ObservableProperty]
    private double _stationSize;

    [ObservableProperty]
    private Color _rawOffLineColor;

    [ObservableProperty]
    private SymbolOption _selectedRawOffLineSymbol;

    [ObservableProperty]
    private double _rawOffLineSize;

    [ObservableProperty]
    private Color _highlightColor;

    [ObservableProperty]
    private SymbolOption _selectedHighlightSymbol;

    [ObservableProperty]
    private double _highlightSize;

    public string Title { get; }
    public bool IsAlphaEnabled { get; }
    public bool ShowSymbolSelector { get; }
    public bool ShowSizeSelector { get; }
    public string SubjectText { get; }
    /// <summary>
    /// The alignment properties below follow this flag: with subject text the color section, header
    /// and picker are centered, without it they stretch or align left.
    /// </summary>
    public bool IsSubjectTextVisible => !string.IsNullOrWhiteSpace(SubjectText);
    public bool ShowGpsColorSections { get; }
    public bool IsSingleColorEditor => !ShowGpsColorSections;
    public bool ShowSingleSymbolSelector => false;
    public bool ShowSingleSizeSelector => false;
    public int ColorColumnSpan => 2;
    public HorizontalAlignment ColorSectionHorizontalAlignment =>
        IsSubjectTextVisible ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
    public HorizontalAlignment ColorHeaderHorizontalAlignment =>
        IsSubjectTextVisible ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    public HorizontalAlignment ColorPickerHorizontalAlignment =>
        IsSubjectTextVisible ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    public IReadOnlyList<Color> ShortcutColors { get; }
    /// <summary>
    /// Value is the int carried in requests and results, while Name comes from localized resources;
    /// the first entry, the ellipse, is the fallback when a requested symbol value matches no
    /// option.
    /// </summary>
    public IReadOnlyList<SymbolOption> SymbolOptions { get; } =
    [
        new(Resources.MapPointsEditor_Ellipse, 0),
        new(Resources.MapPointsEditor_Rectangle, 1),
        new(Resources.MapPointsEditor_Triangle, 2)
    ];

    public event System.Action<MapPointsEditorResult?>? CloseRequested;

    public MapPointsEditorViewModel(MapPointsEditorRequest request, IReadOnlyList<Color>? shortcutColors = null)
    {
        Title = request.Title;
        IsAlphaEnabled = request.IsAlphaEnabled;
        ShowSymbolSelector = request.ShowSymbolSelector;
        ShowSizeSelector = request.ShowSizeSelector;
        SubjectText = request.SubjectText;
        ShowGpsColorSections = request.ShowGpsColorSections;
        // Without a supplied palette, the defaults of a new AppearanceSettings instance provide
        // the shortcut colors.
        ShortcutColors = shortcutColors ?? new AppearanceSettings().Defaults.Shortcuts.Colors;
        Color = request.InitialColor;
        StationColor = request.InitialStationColor ?? request.InitialColor;
        // Initial sizes go through SanitizeSize, so an initial size of 0 or NaN becomes 6 and 250
        // becomes 100.
        Size = SanitizeSize(request.InitialSize);
        StationSize = SanitizeSize(request.InitialStationSize ?? request.InitialSize);
        RawOffLineColor = request.InitialRawOffLineColor ?? request.InitialColor;
        RawOffLineSize = SanitizeSize(request.InitialRawOffLineSize ?? request.InitialSize);
        HighlightColor = request.InitialHighlightColor ?? request.InitialColor;
        HighlightSize = SanitizeSize(request.InitialHighlightSize ?? request.InitialSize);
        // These assign backing fields rather than the generated properties, so no change
        // notifications are raised for them during construction. A station type of 7 matches no
        // option and takes the general symbol, which itself falls back to the first option.
        _selectedSymbol = SymbolOptions.FirstOrDefault(o => o.Value == request.InitialSymbolType) ?? SymbolOptions[0];
        _selectedStationSymbol = SymbolOptions.FirstOrDefault(o => o.Value == request.InitialStationSymbolType) ?? _selectedSymbol;
        _selectedRawOffLineSymbol = SymbolOptions.FirstOrDefault(o => o.Value == request.InitialRawOffLineSymbolType) ?? _selectedSymbol;
        _selectedHighlightSymbol = SymbolOptions.FirstOrDefault(o => o.Value == request.InitialHighlightSymbolType) ?? _selectedSymbol;
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(null);
    }

    [RelayCommand]
    private void Confirm()
    {
        // Sizes are sanitized again because the bound properties can be set to any double from the
        // view after construction.
        var result = new MapPointsEditorResult(
            Color,
            SelectedSymbol.Value,
            SanitizeSize(Size),
            StationColor,
            SelectedStationSymbol.Value,
            SanitizeSize(StationSize),
            RawOffLineColor,
            SelectedRawOffLineSymbol.Value,
            SanitizeSize(RawOffLineSize),
            HighlightColor,
            SelectedHighlightSymbol.Value,
            SanitizeSize(HighlightSize));
        CloseRequested?.Invoke(result);
    }

    [RelayCommand]
    private void SetShortcutColor(Color color)
    {
        // Only RGB comes from the shortcut swatch; the current alpha is kept, so a
        // half-transparent color stays half-transparent after a shortcut is picked.
        Color = Color.FromArgb(Color.A, color.R, color.G, color.B);
    }

    [RelayCommand]
    private void SetStationShortcutColor(Color color)
    {
        StationColor = Color.FromArgb(StationColor.A, color.R, color.G, color.B);
    }

    [RelayCommand]
    private void SetRawOffLineShortcutColor(Color color)
    {
        RawOffLineColor = Color.FromArgb(RawOffLineColor.A, color.R, color.G, color.B);
    }

    [RelayCommand]
    private void SetHighlightShortcutColor(Color color)
    {
        HighlightColor = Color.FromArgb(HighlightColor.A, color.R, color.G, color.B);
    }

    private static double SanitizeSize(double size)
    {
        // NaN, infinities and non-positive values return the default 6 before clamping, since
        // Math.Clamp would pass NaN through unchanged and would turn -5 into 2.
        if (double.IsNaN(size) || double.IsInfinity(size) || size <= 0)
        {
            return 6;
        }

        // For example, 1 becomes 2, 50 stays 50 and 150 becomes 100.
        return System.Math.Clamp(size, MinSize, MaxSize);
    }

    public sealed record SymbolOption(string Name, int Value);
}

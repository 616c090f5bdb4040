/*
 * Holds the model plot's display state and keeps it in two-way sync with a settings port. That
 * state covers the colour map and its range, bar width, fit and DOI lines, display mode and a
 * station selection filter. Setting a property writes it back to the port unless
 * _suppressPortUpdates is raised; the flag is raised while values are copied in from the port, so
 * the copy does not echo back. Many property changes, theme-variant switches and replacement of
 * the model plot settings value raise RebuildRequested, which tells subscribers to redraw. The
 * class also builds the legend brush and logarithmic ticks, the palette and log-spaced levels
 * handed to renderers, and a cached default width for interpolated columns. Dispose detaches the
 * handlers attached in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.Plotting;
using OxyPlot;
using OxyPlot.Axes;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Plot.ModelPlot;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;
using TEMImage.Shared.UI.Plot.ModelPlot.Renderers;
using TEMImage.Shared.UI.Theme;

namespace TEMImage.Features.ModelPlot.Presentation.ViewModels;

public partial class ModelPlotDisplayViewModel : ObservableObject, IModelPlotRenderParameters, IDisposable
{
    /// <summary>
    /// Fewer groups than this turn interpolated view off; see UpdateInterpolatedViewEligibility,
    /// where a count of 3 is ineligible and 4 is eligible.
    /// </summary>
    private const int MinModelsForInterpolatedView = 4;

    private readonly IModelPlotDisplaySettingsPort _settingsPort;
    private readonly ISettingReader<ModelPlotSettings> _modelPlotSettings;
    private readonly ILogger<ModelPlotDisplayViewModel> _logger;
    private Application? _themeApplication;
    /// <summary>
    /// While true, property change handlers skip writing to the port and OnPortSettingsChanged
    /// ignores port events, which breaks the port-to-property-to-port loop.
    /// </summary>
    private bool _suppressPortUpdates;

    /// <summary>
    /// Read from the settings reader on every access, so a replaced settings value takes effect on
    /// the next rebuild without any cached copy.
    /// </summary>
    public double DoiBelowOpacity => _modelPlotSettings.Value.DoiOverlayTransparency;
    public bool IsJetPaletteSelected => SelectedColorMap == ColorMapKind.Jet;
    public bool IsTurboPaletteSelected => SelectedColorMap == ColorMapKind.Turbo;
    public bool IsGistNcarPaletteSelected => SelectedColorMap == ColorMapKind.GistNcar;
    public bool IsRainbowPaletteSelected => SelectedColorMap == ColorMapKind.Rainbow;
    public bool IsCertR1PaletteSelected => SelectedColorMap == ColorMapKind.CertR1;
    public bool IsViridisPaletteSelected => SelectedColorMap == ColorMapKind.Viridis;

    [ObservableProperty] private bool _isColorMapFlipped;
    [ObservableProperty] private ColorMapKind _selectedColorMap;
    [ObservableProperty] private bool _useDiscreteColorBands;


    [ObservableProperty] private double _colorScaleMin = 1;
    [ObservableProperty] private double _colorScaleMax = 1000;
    [ObservableProperty] private IBrush _colorScaleBrush = Brushes.Transparent;

    public ObservableCollection<ColorScaleTick> ColorScaleTicks { get; } = [];


    [ObservableProperty] private double? _barWidth;
    [ObservableProperty] private bool _showDataFitLine;
    [ObservableProperty] private bool _showDoiLine;

    /// <summary>
    /// Model display mode: bars only, interpolated only, or both.
    /// </summary>
    [ObservableProperty]
    private ModelDisplayMode _displayMode = ModelDisplayMode.Bar1D;

    public event Action? RebuildRequested;
    public bool IsBar1DViewSelected => DisplayMode == ModelDisplayMode.Bar1D;
    public bool IsInterpolatedOnlyViewSelected => DisplayMode == ModelDisplayMode.Interpolated;
    public bool IsBothViewsSelected => DisplayMode == ModelDisplayMode.Both;

    [ObservableProperty]
    private bool _isInterpolatedViewEligible;

    // Selection filter: only show selected stations
    [ObservableProperty]
    private bool _filterToSelection;
    /// <summary>
    /// Membership uses StationPlotModel equality; an empty set disables filtering even when
    /// FilterToSelection is on.
    /// </summary>
    private readonly HashSet<StationPlotModel> _selectedStations = [];

    /// <summary>
    /// Applies the Y-axis display mode. In depth-below-Moho mode an extra
    /// dashed gridline is drawn at zero.
    /// </summary>
    public void ApplyYAxisMode(PlotModel pm, LinearAxis yAxis, YAxisMode mode)
    {
        // LabelFormatter is reset to null in both branches so that default numeric labels are
        // restored.
        if (mode == YAxisMode.Depth)
        {
            yAxis.LabelFormatter = null;
            yAxis.ExtraGridlines = null;
        }
        else // DepthBelowMoho
        {
            yAxis.LabelFormatter = null;
            // A single extra gridline at 0 marks the reference depth in depth-below-Moho mode;
            // Depth mode removes it again by nulling the list.
            yAxis.ExtraGridlines = [0.0];
            yAxis.ExtraGridlineStyle = LineStyle.Dash;
            yAxis.ExtraGridlineThickness = 1.0;
        }
    }

    // ---- Brush helper ----------------------------------------------------

    private static Color ToAva(OxyColor c) =>
        Color.FromArgb(c.A, c.R, c.G, c.B);


    public ModelPlotDisplayViewModel(
        IModelPlotDisplaySettingsPort settingsPort,
        ISettingReader<ModelPlotSettings> modelPlotSettings,
        ILogger<ModelPlotDisplayViewModel> logger)
    {
        _settingsPort = settingsPort;
        _modelPlotSettings = modelPlotSettings;
        _logger = logger;
        _settingsPort.SettingsChanged += OnPortSettingsChanged;
        _modelPlotSettings.PropertyChanged += OnModelPlotSettingsChanged;
        SubscribeToThemeChanges();

        // Assigning the generated properties runs their change handlers, so suppression stops
        // these initial values from being written straight back to the port.
        _suppressPortUpdates = true;
        try
        {
            ColorScaleMin = _settingsPort.ColorScaleMin;
            ColorScaleMax = _settingsPort.ColorScaleMax;
            IsColorMapFlipped = _settingsPort.IsColorMapFlipped;
            SelectedColorMap = _settingsPort.SelectedColorMap;
            UseDiscreteColorBands = _settingsPort.UseDiscreteColorBands;
            ShowDataFitLine = _settingsPort.ShowDataFitLine;
            ShowDoiLine = _settingsPort.ShowDoiLine;
            DisplayMode = _settingsPort.DisplayMode;
            BarWidth = _settingsPort.BarWidth;
        }
        finally
        {
            _suppressPortUpdates = false;
        }

        // Called explicitly because property setters skip their handlers when the port value
        // equals the field default, such as a minimum of 1 and a maximum of 1000, which would
        // leave the legend brush transparent.
        BuildColorScaleVisuals();
    }

    private void SubscribeToThemeChanges()
    {
        // The instance is kept so Dispose unsubscribes from the same application object; without a
        // current application no theme tracking happens.
        _themeApplication = Application.Current;
        if (_themeApplication is null)
            return;

        _themeApplication.PropertyChanged += OnThemeApplicationPropertyChanged;
    }

    private void OnThemeApplicationPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        string? propertyName = e.Property?.Name;
        // Only a change of the requested or actual theme variant triggers a rebuild; every other
        // application property change is ignored.
        if (propertyName != nameof(Application.ActualThemeVariant)
            && propertyName != nameof(Application.RequestedThemeVariant))
        {
            return;
        }

        RebuildRequested?.Invoke();
    }

    public void Dispose()
    {
        _settingsPort.SettingsChanged -= OnPortSettingsChanged;
        _modelPlotSettings.PropertyChanged -= OnModelPlotSettingsChanged;

        if (_themeApplication is not null)
        {
            _themeApplication.PropertyChanged -= OnThemeApplicationPropertyChanged;
            // Clearing the reference makes a second Dispose skip the theme unsubscription.
            _themeApplication = null;
        }
    }

    private void OnModelPlotSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only when the whole settings Value is replaced, not to other property
        // notifications from the reader.
        if (e.PropertyName == nameof(ISettingReader<ModelPlotSettings>.Value))
        {
            RebuildRequested?.Invoke();
        }
    }

    private void OnPortSettingsChanged()
    {
        // Port events raised while this view model is itself writing or copying are dropped here.
        if (_suppressPortUpdates)
            return;

        _suppressPortUpdates = true;
        try
        {
            ColorScaleMin = _settingsPort.ColorScaleMin;
            ColorScaleMax = _settingsPort.ColorScaleMax;
            IsColorMapFlipped = _settingsPort.IsColorMapFlipped;
            SelectedColorMap = _settingsPort.SelectedColorMap;
            UseDiscreteColorBands = _settingsPort.UseDiscreteColorBands;
            ShowDataFitLine = _settingsPort.ShowDataFitLine;
            ShowDoiLine = _settingsPort.ShowDoiLine;
            DisplayMode = _settingsPort.DisplayMode;
            BarWidth = _settingsPort.BarWidth;
        }
        finally
        {
            _suppressPortUpdates = false;
        }
    }

    public void ClearSelection()
    {
        _selectedStations.Clear();
        // Clearing the set alone would already disable filtering; the flag is reset too so the UI
        // toggle matches.
        FilterToSelection = false;
        RebuildRequested?.Invoke();
    }

    public List<StationPlotModel> GetVisibleStations(List<StationPlotModel> all)
    {
        // Returns a new filtered list only when filtering is active and something is selected;
        // otherwise the caller's own list instance is returned unchanged.
        if (FilterToSelection && _selectedStations.Count > 0)
            return [.. all.Where(s => _selectedStations.Contains(s))];
        return all;
    }


    // ---- Color scale visual ----------------------------------------------

    /// <summary>
    /// Kept private. Called internally by any public method
    /// that updates the color scale visual and needs the bar chart refreshed.
    /// </summary>
    private void UpdateColorScaleAndRequestRebuild()
    {
        // The legend is rebuilt before RebuildRequested so subscribers redrawing the plot see the
        // updated brush and ticks.
        BuildColorScaleVisuals();
        RebuildRequested?.Invoke();
    }

    partial void OnColorScaleMinChanged(double value)
    {
        if (!_suppressPortUpdates)
            _settingsPort.ColorScaleMin = value;
        UpdateColorScaleAndRequestRebuild();
    }

    partial void OnColorScaleMaxChanged(double value)
    {
        if (!_suppressPortUpdates)
            _settingsPort.ColorScaleMax = value;
        UpdateColorScaleAndRequestRebuild();
    }

    partial void OnIsColorMapFlippedChanged(bool value)
    {
        if (!_suppressPortUpdates)
            _settingsPort.IsColorMapFlipped = value;
        UpdateColorScaleAndRequestRebuild();
    }

    partial void OnSelectedColorMapChanged(ColorMapKind value)
    {
        if (!_suppressPortUpdates)
            _settingsPort.SelectedColorMap = value;

        // The palette flags are computed from SelectedColorMap, so their change notifications are
        // raised by hand here.
        OnPropertyChanged(nameof(IsJetPaletteSelected));
        OnPropertyChanged(nameof(IsTurboPaletteSelected));
        OnPropertyChanged(nameof(IsGistNcarPaletteSelected));
        OnPropertyChanged(nameof(IsRainbowPaletteSelected));
        OnPropertyChanged(nameof(IsCertR1PaletteSelected));
        OnPropertyChanged(nameof(IsViridisPaletteSelected));

        UpdateColorScaleAndRequestRebuild();
    }

    partial void OnUseDiscreteColorBandsChanged(bool value)
    {
        if (!_suppressPortUpdates)
            _settingsPort.UseDiscreteColorBands = value;
    }

    private (double min, double max) GetValidColorScaleRange()
    {
        double min = ColorScaleMin;
        double max = ColorScaleMax;

        // The negated test also catches NaN. For example, min 0 and max 0 become (1, 10), and min
        // 50 with max 20 becomes (50, 500).
        if (!(min > 0))
            min = 1;

        if (!(max > min))
            max = min * 10.0;

        return (min, max);
    }

    public void BuildColorScaleVisuals()
    {
        var (min, max) = GetValidColorScaleRange();
        // 256 colour entries feed the legend gradient brush.
        int paletteSize = 256;
        var palette = BuildCurrentPalette(paletteSize);

        // An empty palette yields a plain gray legend with no ticks.
        if (palette.Colors.Count == 0)
        {
            ColorScaleBrush = Brushes.Gray;
            ColorScaleTicks.Clear();
            return;
        }

        ColorScaleBrush = ColorScaleBrushFactory.CreateExactBrush(palette);

        ColorScaleTicks.Clear();

        foreach (var tick in BuildLogTicks(min, max))
            ColorScaleTicks.Add(tick);
    }

    private IEnumerable<ColorScaleTick> BuildLogTicks(double min, double max)
    {
        List<ColorScaleTick> ticks = [];

        // Logarithms need positive, increasing bounds; anything else yields no ticks.
        if (!(min > 0) || !(max > 0) || min >= max)
            return ticks;

        double logMin = Math.Log(min);
        double logMax = Math.Log(max);
        // Positions are fractions of the log span, so the result is the same in any logarithm base
        // as long as both terms use the same one.
        double invSpan = 1.0 / (logMax - logMin);

        double startDecade = Math.Log10(min);
        double endDecade = Math.Log10(max);

        // Floor and ceiling widen the decade loop to cover both ends. For min 1 and max 1000,
        // decades 0 to 3 are visited, giving ticks 1 to 9, 10 to 90, 100 to 900 and 1000, where 10
        // lands at position 1/3.
        int firstDecade = (int)Math.Floor(startDecade);
        int lastDecade = (int)Math.Ceiling(endDecade);

        for (int d = firstDecade; d <= lastDecade; d++)
        {
            double decadeValue = Math.Pow(10.0, d);

            for (int step = 1; step <= 9; step++)
            {
                double tickValue = step * decadeValue;

                // The 1e-12 tolerance keeps ticks that sit on the bounds despite floating-point
                // rounding.
                if (tickValue < min - 1e-12 || tickValue > max + 1e-12)
                    continue;

                double position = (Math.Log(tickValue) - logMin) * invSpan;
                position = Math.Clamp(position, 0.0, 1.0);

                // Only multiples 1, 2, 3 and 5 get text; the rest remain unlabelled minor ticks.
                string label = step == 1 || step == 2 || step == 3 || step == 5
                    ? FormatTickLabel(tickValue)
                    : string.Empty;

                ticks.Add(new ColorScaleTick(position, label));
            }
        }

        return ticks.OrderBy(t => t.Position);
    }

    public (OxyPalette palette, double min, double max, double[] levels) BuildPaletteForPlot(int paletteSize = 256)
    {
        var (min, max) = GetValidColorScaleRange();
        // Seven levels are spread evenly in log10 between the validated bounds. With 1 and 1000
        // they are 1, 3.16, 10, 31.6, 100, 316 and 1000.
        double[] levels = BuildColorLevels(7);
        var palette = BuildCurrentPalette(paletteSize);

        return (palette, min, max, levels);
    }

    private static string FormatTickLabel(double value)
    {
        // Values of 1 and above print as integers, so 20 gives "20"; smaller values keep one
        // decimal, so 0.2 gives "0.2".
        if (value >= 1.0)
            return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        return value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private OxyPalette BuildCurrentPalette(int n)
    {
        return CreatePalette(
            ColorScaleMin,
            ColorScaleMax,
            SelectedColorMap,
            IsColorMapFlipped,
            n);
    }

    /// <summary>
    /// Static so palettes can be created without an instance; it only forwards its arguments to
    /// PaletteFactory.
    /// </summary>
    public static OxyPalette CreatePalette(
        double min,
        double max,
        ColorMapKind colorMapKind,
        bool isFlipped,
        int n = 256)
    {
        return PaletteFactory.CreatePalette(
            min,
            max,
            colorMapKind,
            isFlipped,
            n);
    }

    private double[] BuildColorLevels(int count = 7)
    {
        var (min, max) = GetValidColorScaleRange();

        double[] levels = new double[count];
        double log10Min = Math.Log10(min);
        double log10Max = Math.Log10(max);

        for (int i = 0; i < count; i++)
        {
            // t runs from 0 to 1 in equal steps of 1/(count - 1), so the levels form a geometric
            // series from min to max.
            double t = i / (double)(count - 1);
            levels[i] = Math.Pow(10.0, log10Min + t * (log10Max - log10Min));
        }

        return levels;
    }
    private double GetOrComputeInterpolatedGroupWidth(
    double[] centers,
    XSharedAxisMode mode)
    {
        if (centers == null || centers.Length == 0)
            return 1.0;

        // Centers are sorted so the signature can use the smallest and largest values, and so the
        // gap computation can take neighbouring differences.
        var sorted = centers.OrderBy(v => v).ToArray();

        var signature = (mode, sorted.Length, sorted[0], sorted[^1]);

        // The cache is reused when axis mode, center count and both endpoints match within 1e-9.
        // Centers that differ only between the endpoints reuse the cached width.
        if (_interpolatedFixedBarWidth is not null &&
            _interpolatedFixedBarWidthSignature is { } cached &&
            cached.mode == signature.mode &&
            cached.count == signature.Item2 &&
            Math.Abs(cached.first - signature.Item3) < 1e-9 &&
            Math.Abs(cached.last - signature.Item4) < 1e-9)
        {
            return _interpolatedFixedBarWidth.Value;
        }

        // A positive user bar width wins; otherwise the width is derived from the spacing of the
        // centers.
        double groupWidth =
            BarWidth is > 0
                ? BarWidth.Value
                : ComputeDefaultInterpolatedWidth(sorted);

        _interpolatedFixedBarWidth = groupWidth;
        _interpolatedFixedBarWidthSignature = signature;

        return groupWidth;
    }

    private static double ComputeDefaultInterpolatedWidth(double[] sortedCenters)
    {
        if (sortedCenters.Length <= 1)
            return 1.0;

        List<double> gaps = new(sortedCenters.Length - 1);

        for (int i = 0; i < sortedCenters.Length - 1; i++)
        {
            double dx = sortedCenters[i + 1] - sortedCenters[i];

            // Non-finite and zero gaps, including those from duplicate centers, are skipped so
            // they cannot pull the median to zero.
            if (!double.IsFinite(dx) || dx <= 0)
                continue;

            gaps.Add(dx);
        }

        if (gaps.Count == 0)
            return 1.0;

        gaps.Sort();

        // For an even count the upper middle value is taken. Gaps 1, 2, 3 and 4 give index 2, so
        // the width is 3.
        double median =
            gaps[gaps.Count / 2];

        // Preserve dense local resolution by default.
        return Math.Max(1e-9, median);
    }

    /// <summary>
    /// The cached width and its key are cleared whenever bar width or display mode changes, forcing
    /// a recompute on the next call.
    /// </summary>
    private double? _interpolatedFixedBarWidth;
    private (XSharedAxisMode mode, int count, double first, double last)? _interpolatedFixedBarWidthSignature;

    internal void UpdateInterpolatedViewEligibility(int groupCount)
    {
        bool eligible = groupCount >= MinModelsForInterpolatedView;

        // Assigning only on a real change avoids redundant notifications.
        if (IsInterpolatedViewEligible != eligible)
            IsInterpolatedViewEligible = eligible;

        // HasFlag treats any mode whose flags include Interpolated as needing the fallback.
        if (!eligible && DisplayMode.HasFlag(ModelDisplayMode.Interpolated))
        {
            // Suppression keeps this automatic fall back to Bar1D out of the port, so the stored
            // preference stays unchanged. OnDisplayModeChanged still runs and requests a rebuild.
            _suppressPortUpdates = true;
            try
            {
                DisplayMode = ModelDisplayMode.Bar1D;
                _interpolatedFixedBarWidth = null;
                _interpolatedFixedBarWidthSignature = null;
            }
            finally
            {
                _suppressPortUpdates = false;
            }
        }
    }

    partial void OnBarWidthChanged(double? value)
    {
        // A zero or negative width is replaced by null, meaning automatic width. That assignment
        // re-enters this handler with null first; the outer call then stores the now-null value.
        if (value.HasValue && value.Value <= 0.0)
        {
            BarWidth = null;
        }

        if (!_suppressPortUpdates)
        {
            _settingsPort.BarWidth = BarWidth;
        }

        _interpolatedFixedBarWidth = null;
        _interpolatedFixedBarWidthSignature = null;
        RebuildRequested?.Invoke();
    }

    partial void OnShowDataFitLineChanged(bool value)
    {
        if (!_suppressPortUpdates)
            _settingsPort.ShowDataFitLine = value;
    }

    partial void OnShowDoiLineChanged(bool value)
    {
        if (!_suppressPortUpdates)
            _settingsPort.ShowDoiLine = value;
    }

    partial void OnDisplayModeChanged(ModelDisplayMode value)
    {
        if (!_suppressPortUpdates)
        {
            // Suppression is raised around the port write so any SettingsChanged it raises
            // synchronously is ignored by OnPortSettingsChanged instead of re-reading every
            // property.
            _suppressPortUpdates = true;
            try
            {
                _settingsPort.DisplayMode = value;
            }
            finally
            {
                _suppressPortUpdates = false;
            }
        }
        _interpolatedFixedBarWidth = null;
        _interpolatedFixedBarWidthSignature = null;
        RebuildRequested?.Invoke();
    }

    partial void OnFilterToSelectionChanged(bool value)
    {
        // The filter is applied by GetVisibleStations during the rebuild, so a toggle only needs
        // to request one.
        RebuildRequested?.Invoke();
    }
}

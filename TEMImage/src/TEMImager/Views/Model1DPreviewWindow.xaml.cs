/*
 * Lists inversion models and plots the selected ones as stepped resistivity-versus-depth curves,
 * with resistivity on a logarithmic axis and depth increasing downward. Entries are kept sorted in
 * an observable list bound to the list box, with a keyed lookup so a model arriving again replaces
 * its old entry. Each selection change, add, remove or axis change rebuilds the whole plot from
 * the current selection. A static, locked registry of open windows lets other threads push a new
 * model into every open preview through each window's dispatcher. Manual axis bounds from the
 * settings dialog override the automatically computed bounds until the user resets to automatic.
 */
using System.Collections.ObjectModel;
using System.Windows;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImager.Services;

namespace TEMImager.Views;

public partial class Model1DPreviewWindow : Window
{
    /// <summary>
    /// _entries drives the list box display order; _entryLookup maps BuildKey strings to entries so
    /// a re-added model replaces the old one instead of duplicating it.
    /// </summary>
    private readonly ObservableCollection<ModelEntry> _entries = new();
    private readonly Dictionary<string, ModelEntry> _entryLookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled in OnSourceInitialized and emptied in OnClosed; it is locked because
    /// AddModelToOpenWindows may be called from any thread.
    /// </summary>
    private static readonly List<Model1DPreviewWindow> OpenWindows = new();
    private static readonly object OpenWindowsLock = new();
    private bool _useAutomaticAxes = true;
    /// <summary>
    /// The manual bounds take effect only while _useAutomaticAxes is false, and each one overrides
    /// its bound individually.
    /// </summary>
    private double? _manualXAxisMin;
    private double? _manualXAxisMax;
    private double? _manualYAxisMin;
    private double? _manualYAxisMax;
    /// <summary>
    /// Holds the last automatically computed bounds so the settings dialog can be seeded with them;
    /// the starting values match the fallback range and default depth used when nothing has been
    /// plotted yet.
    /// </summary>
    private double _lastAutoXAxisMin = 0.001;
    private double _lastAutoXAxisMax = 1000.0;
    private double _lastAutoYAxisMin;
    private double _lastAutoYAxisMax = 10.0;

    public Model1DPreviewWindow(IEnumerable<(InversionModel Model, StationStackData? Station)>? models)
    {
        InitializeComponent();
        StationListBox.ItemsSource = _entries;
        StationListBox.SelectionChanged += StationListBox_SelectionChanged;

        // A null sequence is treated as empty; refresh is suppressed because the Loaded handler
        // renders once the list is built.
        foreach (var (model, station) in models ?? Enumerable.Empty<(InversionModel, StationStackData?)>())
        {
            AddOrUpdateModel(model, station, selectNew: false, suppressRefresh: true);
        }

        Loaded += (_, _) =>
        {
            Title = $"1D Model ({_entries.Count} model{(_entries.Count == 1 ? string.Empty : "s")})";
            if (_entries.Count == 0)
            {
                RenderSelectedModels(Array.Empty<ModelEntry>());
            }
            else
            {
                // SelectAll raises SelectionChanged, which already renders; the explicit call then
                // renders all entries again.
                StationListBox.SelectAll();
                RenderSelectedModels(_entries.ToList());
            }
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        lock (OpenWindowsLock)
        {
            OpenWindows.Add(this);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        StationListBox.SelectionChanged -= StationListBox_SelectionChanged;
        lock (OpenWindowsLock)
        {
            OpenWindows.Remove(this);
        }
    }

    /// <summary>
    /// Returns false for a null model or when no window is open, otherwise true. Because of
    /// BeginInvoke, true means the add was dispatched, not that it has finished, and a model
    /// without resistivity values is still dropped later.
    /// </summary>
    public static bool AddModelToOpenWindows(InversionModel model, StationStackData? station)
    {
        if (model == null)
        {
            return false;
        }

        List<Model1DPreviewWindow> targets;
        lock (OpenWindowsLock)
        {
            if (OpenWindows.Count == 0)
            {
                return false;
            }

            // Snapshots the list under the lock so that dispatching happens outside it and a
            // window closing mid-loop cannot invalidate the enumeration.
            targets = OpenWindows.ToList();
        }

        foreach (var window in targets)
        {
            if (window.Dispatcher.CheckAccess())
            {
                window.AddOrUpdateModel(model, station, selectNew: true, suppressRefresh: false);
            }
            else
            {
                window.Dispatcher.BeginInvoke(new Action(() => window.AddOrUpdateModel(model, station, selectNew: true, suppressRefresh: false)));
            }
        }

        return true;
    }

    private void StationListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var selectedEntries = StationListBox.SelectedItems.Cast<ModelEntry>().ToList();
        RenderSelectedModels(selectedEntries);
    }

    /// <summary>
    /// Models with no resistivity values are ignored. An existing entry with the same key is
    /// removed first, and its selection state is carried over to the replacement.
    /// </summary>
    private void AddOrUpdateModel(InversionModel model, StationStackData? station, bool selectNew, bool suppressRefresh)
    {
        if (model == null || (model.Resistivity?.Length ?? 0) == 0)
        {
            return;
        }

        var key = BuildKey(model);
        var wasSelected = false;
        if (_entryLookup.TryGetValue(key, out var existing))
        {
            wasSelected = StationListBox.SelectedItems.Contains(existing);
            StationListBox.SelectedItems.Remove(existing);
            var removeIndex = _entries.IndexOf(existing);
            if (removeIndex >= 0)
            {
                _entries.RemoveAt(removeIndex);
            }
        }

        var entry = new ModelEntry(model, station);
        // Inserts at the sorted position rather than re-sorting, so the list stays ordered with no
        // extra work.
        var insertIndex = FindInsertIndex(entry);
        _entries.Insert(insertIndex, entry);
        _entryLookup[key] = entry;

        if (selectNew || wasSelected)
        {
            StationListBox.SelectedItems.Add(entry);
        }

        if (!suppressRefresh)
        {
            var selectedEntries = StationListBox.SelectedItems.Cast<ModelEntry>().ToList();
            RenderSelectedModels(selectedEntries);
        }
    }

    /// <summary>
    /// Linear scan ordered by ProfileLocalDistance, then LineNumber, then StationLabel ignoring
    /// case, placing the entry after any full ties. For example, with existing distances 0, 50 and
    /// 100 and a new distance of 60, the first smaller comparison occurs at 100, so the new entry
    /// goes at index 2.
    /// </summary>
    private int FindInsertIndex(ModelEntry entry)
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            var existing = _entries[i];
            var compare = entry.Model.ProfileLocalDistance.CompareTo(existing.Model.ProfileLocalDistance);
            if (compare < 0)
            {
                return i;
            }

            if (compare == 0)
            {
                compare = entry.Model.LineNumber.CompareTo(existing.Model.LineNumber);
                if (compare < 0)
                {
                    return i;
                }

                if (compare == 0)
                {
                    compare = string.Compare(entry.StationLabel, existing.StationLabel, StringComparison.OrdinalIgnoreCase);
                    if (compare < 0)
                    {
                        return i;
                    }
                }
            }
        }

        return _entries.Count;
    }

    /// <summary>
    /// A nonzero InversionID identifies a model on its own, for example "id:42". Otherwise the key
    /// combines the line number, the averaged-data id and the inversion name.
    /// </summary>
    private static string BuildKey(InversionModel model)
    {
        if (model.InversionID != 0)
        {
            return $"id:{model.InversionID}";
        }

        return $"line:{model.LineNumber}|avg:{model.AverageDataID}|inv:{model.InversionName ?? string.Empty}";
    }

    private void RenderSelectedModels(IList<ModelEntry> selectedEntries)
    {
        // With nothing selected, a placeholder plot whose title serves as the instruction replaces
        // the chart.
        if (selectedEntries == null || selectedEntries.Count == 0)
        {
            ModelPlotView.Model = new PlotModel
            {
                Title = "Select models on the left to display their 1D curves.",
                Background = OxyColors.White
            };
            ModelPlotView.InvalidatePlot(true);
            return;
        }

        var (xAxisMin, xAxisMax) = CalculateResistivityBounds(selectedEntries);
        var yAxisMax = CalculateDepthBound(selectedEntries);
        // The automatic bounds are stored on every render, even in manual mode, so the dialog can
        // fall back to them for any bound that was never set manually.
        _lastAutoXAxisMin = xAxisMin;
        _lastAutoXAxisMax = xAxisMax;
        _lastAutoYAxisMin = 0.0;
        _lastAutoYAxisMax = yAxisMax;

        double xMin = xAxisMin;
        double xMax = xAxisMax;
        double yMin = 0.0;
        double yMax = yAxisMax;
        if (!_useAutomaticAxes)
        {
            if (_manualXAxisMin.HasValue) xMin = _manualXAxisMin.Value;
            if (_manualXAxisMax.HasValue) xMax = _manualXAxisMax.Value;
            if (_manualYAxisMin.HasValue) yMin = _manualYAxisMin.Value;
            if (_manualYAxisMax.HasValue) yMax = _manualYAxisMax.Value;
        }

        var plotModel = new PlotModel
        {
            Background = OxyColors.White,
            Title = $"1D Resistivity ({selectedEntries.Count} selected)"
        };

        plotModel.Axes.Add(new LogarithmicAxis
        {
            Position = AxisPosition.Bottom,
            Title = "Resistivity (Ohm-m)",
            Minimum = xMin,
            Maximum = xMax,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot
        });

        // StartPosition 1 with EndPosition 0 reverses the axis, so depth 0 is at the top and grows
        // downward.
        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Depth (m)",
            Minimum = yMin,
            Maximum = yMax,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            StartPosition = 1,
            EndPosition = 0
        });

        // Requests at least three hues; the modulo keeps the index valid in any case.
        var palette = OxyPalettes.HueDistinct(Math.Max(3, selectedEntries.Count));
        for (var i = 0; i < selectedEntries.Count; i++)
        {
            var entry = selectedEntries[i];
            var color = palette.Colors[i % palette.Colors.Count];

            var lineSeries = new LineSeries
            {
                Color = color,
                StrokeThickness = 2,
                Title = entry.LegendLabel
            };

            // Passing yMax extends the deepest layer's value to the bottom of the visible depth
            // axis.
            PlotEntrySeries(lineSeries, entry, yMax);
            plotModel.Series.Add(lineSeries);

            // Draws a dashed horizontal line at the depth of investigation in the same color as
            // the curve.
            if (entry.Model.DOI.HasValue && entry.Model.DOI.Value > 0)
            {
                plotModel.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal,
                    Y = entry.Model.DOI.Value,
                    Color = color,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1.5,
                    Text = entry.StationLabel + " DOI"
                });
            }
        }

        plotModel.IsLegendVisible = true;
        ModelPlotView.Model = plotModel;
        ModelPlotView.InvalidatePlot(true);
    }

    /// <summary>
    /// Only positive resistivities count, since the axis is logarithmic. The result is rounded
    /// outward to whole decades: a min of 3.2 and a max of 450 give 1 to 1000. With no positive
    /// values at all, it falls back to 0.001–1000.
    /// </summary>
    private static (double Min, double Max) CalculateResistivityBounds(IEnumerable<ModelEntry> entries)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var entry in entries)
        {
            var values = (entry.Model.Resistivity ?? Array.Empty<double>()).Where(v => v > 0).ToList();
            if (values.Count == 0)
            {
                continue;
            }

            min = Math.Min(min, values.Min());
            max = Math.Max(max, values.Max());
        }

        if (!double.IsFinite(min) || !double.IsFinite(max) || min <= 0)
        {
            return (0.001, 1000.0);
        }

        var lower = Math.Pow(10, Math.Floor(Math.Log10(min)));
        var upper = Math.Pow(10, Math.Ceiling(Math.Log10(max)));
        // Happens when min and max round to the same decade, for example both exactly 100; the
        // upper bound is then pushed one decade higher, to 1000.
        if (upper <= lower)
        {
            upper = lower * 10.0;
        }

        return (lower, upper);
    }

    /// <summary>
    /// Takes the deepest of each entry's last interface depth and its positive DOI, defaulting to
    /// 10 m, then adds 20% headroom. For example, a deepest value of 50 m gives an axis bottom of
    /// 60 m.
    /// </summary>
    private static double CalculateDepthBound(IEnumerable<ModelEntry> entries)
    {
        var deepest = 0.0;
        foreach (var entry in entries)
        {
            if (entry.InterfaceDepths.Count > 0)
            {
                deepest = Math.Max(deepest, entry.InterfaceDepths.Last());
            }

            if (entry.Model.DOI.HasValue && entry.Model.DOI.Value > 0)
            {
                deepest = Math.Max(deepest, entry.Model.DOI.Value);
            }
        }

        if (deepest <= 0)
        {
            deepest = 10.0;
        }

        return deepest * 1.2;
    }

    /// <summary>
    /// Builds a step curve: at each interface depth it adds two points, the layer value above and
    /// the value below, which forms a horizontal jump. Values are clamped to 1e-6 so they stay
    /// valid on the log axis. For example, resistivities [100, 10] with an interface at 20 give
    /// (100,0), (100,20), (10,20), (10,bottom).
    /// </summary>
    private static void PlotEntrySeries(LineSeries series, ModelEntry entry, double axisBottom)
    {
        var values = entry.Model.Resistivity ?? Array.Empty<double>();
        if (values.Length == 0)
        {
            return;
        }

        var interfaces = entry.InterfaceDepths;
        var first = Math.Max(values[0], 1e-6);
        series.Points.Add(new DataPoint(first, 0.0));

        for (var i = 0; i < interfaces.Count; i++)
        {
            var depth = interfaces[i];
            // The indexes are clamped to the last value in case the interfaces outnumber the layer
            // boundaries.
            var leftValue = Math.Max(values[Math.Min(i, values.Length - 1)], 1e-6);
            var rightValue = Math.Max(values[Math.Min(i + 1, values.Length - 1)], 1e-6);
            series.Points.Add(new DataPoint(leftValue, depth));
            series.Points.Add(new DataPoint(rightValue, depth));
        }

        var last = Math.Max(values.Last(), 1e-6);
        series.Points.Add(new DataPoint(last, axisBottom));
    }

    /// <summary>
    /// Seeds the dialog with the manual bounds where they are set and with the last automatic
    /// bounds otherwise.
    /// </summary>
    private void PreviewAxisSettings_Click(object sender, RoutedEventArgs e)
    {
        double xMin;
        double xMax;
        if (!_useAutomaticAxes)
        {
            xMin = _manualXAxisMin ?? _lastAutoXAxisMin;
            xMax = _manualXAxisMax ?? _lastAutoXAxisMax;
        }
        else
        {
            xMin = _lastAutoXAxisMin;
            xMax = _lastAutoXAxisMax;
        }

        double yMin;
        double yMax;
        if (!_useAutomaticAxes)
        {
            yMin = _manualYAxisMin ?? _lastAutoYAxisMin;
            yMax = _manualYAxisMax ?? _lastAutoYAxisMax;
        }
        else
        {
            yMin = _lastAutoYAxisMin;
            yMax = _lastAutoYAxisMax;
        }

        var dialog = new Model1DAxisSettingsWindow(xMin, xMax, yMin, yMax)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            // All four bounds become manual at once, even any that the user left unchanged.
            _manualXAxisMin = dialog.XAxisMin;
            _manualXAxisMax = dialog.XAxisMax;
            _manualYAxisMin = dialog.YAxisMin;
            _manualYAxisMax = dialog.YAxisMax;
            _useAutomaticAxes = false;

            var selectedEntries = StationListBox.SelectedItems.Cast<ModelEntry>().ToList();
            RenderSelectedModels(selectedEntries);
        }
    }

    /// <summary>
    /// Clears every override, so the next render uses the computed bounds only.
    /// </summary>
    private void PreviewAxesAuto_Click(object sender, RoutedEventArgs e)
    {
        _useAutomaticAxes = true;
        _manualXAxisMin = null;
        _manualXAxisMax = null;
        _manualYAxisMin = null;
        _manualYAxisMax = null;

        var selectedEntries = StationListBox.SelectedItems.Cast<ModelEntry>().ToList();
        RenderSelectedModels(selectedEntries);
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = StationListBox.SelectedItems.Cast<ModelEntry>().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        // Removes each entry from both collections so the lookup never keeps a key for an entry
        // that is no longer listed.
        foreach (var entry in selected)
        {
            var key = BuildKey(entry.Model);
            _entryLookup.Remove(key);
            _entries.Remove(entry);
        }

        StationListBox.SelectedItems.Clear();
        RenderSelectedModels(Array.Empty<ModelEntry>());
    }

    private void RemoveAll_Click(object sender, RoutedEventArgs e)
    {
        _entries.Clear();
        _entryLookup.Clear();
        StationListBox.SelectedItems.Clear();
        RenderSelectedModels(Array.Empty<ModelEntry>());
    }

    /// <summary>
    /// Wraps a model with precomputed display strings and interface depths, so rendering and
    /// sorting do no repeated work.
    /// </summary>
    private sealed class ModelEntry
    {
        public ModelEntry(InversionModel model, StationStackData? station)
        {
            Model = model;
            Station = station;
            // Without station data, the label falls back to the averaged-data id.
            StationLabel = station?.StationId ?? $"Avg #{model.AverageDataID}";
            LegendLabel = $"{StationLabel} ({model.InversionName})";
            Details = BuildDetails(model);
            InterfaceDepths = CalculateInterfaceDepths(model.Resistivity?.Length ?? 0, model.Thickness ?? Array.Empty<double>());
        }

        public InversionModel Model { get; }
        public StationStackData? Station { get; }
        public string StationLabel { get; }
        public string Details { get; }
        public string LegendLabel { get; }
        public IReadOnlyList<double> InterfaceDepths { get; }
        public bool HasResistivityData => (Model.Resistivity?.Length ?? 0) > 0;

        private static string BuildDetails(InversionModel model)
        {
            var parts = new List<string>
            {
                $"Line {model.LineNumber}",
                model.InversionName ?? "Unnamed inversion"
            };

            if (model.DataFit.HasValue)
            {
                parts.Add($"Fit {model.DataFit.Value:F2}");
            }

            if (model.DOI.HasValue)
            {
                parts.Add($"DOI {model.DOI.Value:F1} m");
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Produces cumulative interface depths, one for each of the first min(thickness count,
        /// layers − 1) thicknesses. A NaN, infinite or non-positive thickness adds nothing but
        /// still yields a depth. For example, thicknesses [5, NaN, 10] with 4 layers give [5, 5,
        /// 15].
        /// </summary>
        private static IReadOnlyList<double> CalculateInterfaceDepths(int resistivityLayers, IReadOnlyList<double> thickness)
        {
            var depths = new List<double>();
            if (resistivityLayers <= 1 || thickness.Count == 0)
            {
                return depths;
            }

            var accumulated = 0.0;
            for (var i = 0; i < Math.Min(thickness.Count, Math.Max(0, resistivityLayers - 1)); i++)
            {
                var layerThickness = thickness[i];
                if (!double.IsNaN(layerThickness) && !double.IsInfinity(layerThickness) && layerThickness > 0)
                {
                    accumulated += layerThickness;
                }

                depths.Add(accumulated);
            }

            return depths;
        }
    }
}

/*
 * Shows the raw stacked voltage readings of one station on one line as two log-scale time plots,
 * one for the LM channel and one for the HM channel, and lets the user drag a rectangle to select
 * points and switch their in-use flags. The constructor plots through PlotRawProfilesForStation,
 * which builds each channel with PlotChannelRawForStation from the records returned by
 * ResolveRawRecordsForStation. The mouse handlers share the drag fields and fill _selectedPoints.
 * ApplyFlagChange hands those points' tags to the data plot service, recomputes the station
 * average in memory from the same resolved records, and replots. Save persists through the project
 * service, and Prev/Next move to the neighbouring station by profile distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.SkiaSharp.Wpf;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using TEMImager.Static_Classes;
using TEMImager.Helpers;
using TEMImager.Models;
using TEMImager.Services;
using TEMImage_Beta.Processing;

namespace TEMImager.Views
{
    public partial class RawProfileWindow : Window
    {
        private readonly TEMProjectService _project;
        private readonly TEMDataPlotService _plots;
        private readonly int _lineNumber;
        private string _stationId;
        private readonly PlottingService _plottingService = new PlottingService();
        /// <summary>
        /// One overlay canvas and one selection rectangle per plot view, both created lazily by
        /// EnsureCanvas and kept under the same key.
        /// </summary>
        private readonly Dictionary<PlotView, Canvas> _selectionCanvases = new();
        private readonly Dictionary<PlotView, Rectangle> _selectionRects = new();
        /// <summary>
        /// The current selection, shared by the mouse-up collection, the overlay rendering and
        /// ApplyFlagChange. A new drag replaces it, and it is cleared after a flag change or a
        /// station change.
        /// </summary>
        private readonly List<ScatterPoint> _selectedPoints = new();

        // Track drag state / last selection rect and which plot is active
        private bool _isSelecting;
        /// <summary>
        /// Screen coordinates relative to the plot view. MouseDown sets both to the press position
        /// and MouseMove moves only _end.
        /// </summary>
        private ScreenPoint _start;
        private ScreenPoint _end;
        /// <summary>
        /// The plot whose selection overlay is re-rendered after a replot. It is null after a flag
        /// change or navigation, so the fresh plots show no overlay.
        /// </summary>
        private PlotView? _lastSelectionPlot;

        public RawProfileWindow(TEMProjectService project, TEMDataPlotService plots, int lineNumber, string stationId)
        {
            // InitializeComponent must run first so that LMPlotView and HMPlotView exist before
            // they are plotted and hooked.
            InitializeComponent();
            _project = project;
            _plots = plots;
            _lineNumber = lineNumber;
            _stationId = stationId;
            PlotRawProfilesForStation();
            UpdateHeaders();
            // Hook mouse events for region selection
            HookSelectionHandlers(LMPlotView);
            HookSelectionHandlers(HMPlotView);
            // Global ctrl+E / ctrl+D hotkeys for enable/disable flags
            PreviewKeyDown += RawProfileWindow_PreviewKeyDown;
        }

        private void RawProfileWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The handler is attached as PreviewKeyDown on the window, so it sees the keys before
            // the plot views do. Ctrl+E and Ctrl+D are also unbound on the plot controllers in
            // HookSelectionHandlers.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.E)
                {
                    ApplyFlagChange(enable: true);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.D)
                {
                    ApplyFlagChange(enable: false);
                    e.Handled = true;
                    return;
                }
            }
        }

        private void PlotRawProfilesForStation()
        {
            // Both models are rebuilt from scratch on every call, so any selection series added to
            // the previous models is dropped unless it is re-rendered below.
            var lmModel = new PlotModel { Title = $"Line {_lineNumber} - LM Raw — Station {_stationId}" };
            var hmModel = new PlotModel { Title = $"Line {_lineNumber} - HM Raw — Station {_stationId}" };
            PlotChannelRawForStation(lmModel, "LM");
            PlotChannelRawForStation(hmModel, "HM");
            LMPlotView.Model = lmModel;
            HMPlotView.Model = hmModel;
            // Re-apply selection overlay for active plot if needed
            if (_lastSelectionPlot != null)
            {
                RenderSelectionOverlay(_lastSelectionPlot);
            }
        }

        private void PlotChannelRawForStation(PlotModel model, string channel)
        {
            model.Series.Clear();
            model.Axes.Clear();

            // The result is ordered by timestamp, either through the direct station match or
            // through the grouped fallback.
            var rawRecords = ResolveRawRecordsForStation(_lineNumber, _stationId, channel);

            // Calculate dynamic magnitude range from actual data
            double allMinMagnitude = double.MaxValue;
            // Only finite, non-zero absolute values count. For example, readings of -2e-6 and 5e-4
            // give a minimum of 2e-6 and a maximum of 5e-4.
            double allMaxMagnitude = double.MinValue;

            foreach (var record in rawRecords)
            {
                for (int gateIdx = 0; gateIdx < record.VoltageValues.Length; gateIdx++)
                {
                    double magnitude = Math.Abs(record.VoltageValues[gateIdx]);
                    if (double.IsFinite(magnitude) && magnitude > 0)
                    {
                        if (magnitude < allMinMagnitude) allMinMagnitude = magnitude;
                        if (magnitude > allMaxMagnitude) allMaxMagnitude = magnitude;
                    }
                }
            }

            // Use narrow defaults when no valid data is found to avoid empty axis
            if (allMinMagnitude == double.MaxValue || allMaxMagnitude == double.MinValue)
            {
                allMinMagnitude = 1e-9;
                allMaxMagnitude = 1e-3;
            }
            else
            {
                // Pad the range by a factor of 1.5 on each side
                allMinMagnitude /= 1.5;  // ~0.176 log10 reduction
                // Continuing the example above, the axis runs from about 1.33e-6 to 7.5e-4.
                allMaxMagnitude *= 1.5;  // ~0.176 log10 increase
            }

            // X axis - Time
            var dtAxis = new OxyPlot.Axes.DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Time (hh:mm:ss)",
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = channel.Equals("LM", StringComparison.OrdinalIgnoreCase) ? LineStyle.Dot : LineStyle.None,
                StringFormat = "HH:mm:ss"
            };

            // Force axis and labels to operate in UTC explicitly (safe via reflection if available)
            try
            {
                // The TimeZone property is looked up by reflection and set only when it exists and
                // is writable. Any exception from this is swallowed.
                var tzProp = typeof(OxyPlot.Axes.DateTimeAxis).GetProperty("TimeZone");
                if (tzProp != null && tzProp.CanWrite)
                {
                    tzProp.SetValue(dtAxis, TimeZoneInfo.Utc);
                }
            }
            catch { /* OxyPlot version may not expose; safe to ignore */ }

            dtAxis.LabelFormatter = (double v) =>
            {
                // The axis value is converted back to a DateTime and only its Kind is relabelled
                // as UTC, without shifting the time, so the label shows the stored clock time.
                var dt = dtAxis.ConvertToDateTime(v);
                if (dt.Kind != DateTimeKind.Utc)
                    dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                return dt.ToString("HH:mm:ss");
            };

            model.Axes.Add(dtAxis);

            // Y axis - B-field magnitude
            model.Axes.Add(new LogarithmicAxis
            {
                Position = AxisPosition.Left,
                Title = "dB/dt (V/Am⁴)",
                Minimum = allMinMagnitude,
                Maximum = allMaxMagnitude,
                UseSuperExponentialFormat = false,
                StringFormat = "0.0E+00",  // full scientific notation without bare exponent
                LabelFormatter = value => string.Format("{0,8:0.0E+00}", value) // minimal padding
            });

            // Create series per gate: positive, negative, disabled, and a line series for connecting points
            var seriesPos = new Dictionary<int, ScatterSeries>();
            var seriesNeg = new Dictionary<int, ScatterSeries>();
            var seriesDisabled = new Dictionary<int, ScatterSeries>();
            var seriesLine = new Dictionary<int, LineSeries>(); // Add line series for each gate

            foreach (var rec in rawRecords)
            {
                // Every gate of a record shares the record's timestamp as its X value.
                double x = DateTimeAxis.ToDouble(rec.Timestamp);
                int gates = rec.VoltageValues.Length;
                for (int gi = 0; gi < gates; gi++)
                {
                    // The four series for a gate are created the first time any record reaches
                    // that gate index, so all four dictionaries always share the same keys. A gate
                    // whose values are all zero still gets empty series.
                    if (!seriesPos.ContainsKey(gi))
                    {
                        seriesPos[gi] = new ScatterSeries
                        {
                            Title = $"{channel} Gate {gi + 1} (+)",
                            MarkerType = MarkerType.Circle,
                            MarkerSize = 2.5,
                            MarkerFill = OxyColors.Red,
                            MarkerStroke = OxyColors.Red
                        };
                        seriesNeg[gi] = new ScatterSeries
                        {
                            Title = $"{channel} Gate {gi + 1} (-)",
                            MarkerType = MarkerType.Circle,
                            MarkerSize = 2.5,
                            MarkerFill = OxyColors.Blue,
                            MarkerStroke = OxyColors.Blue
                        };
                        seriesDisabled[gi] = new ScatterSeries
                        {
                            Title = $"{channel} Gate {gi + 1} (Disabled)",
                            MarkerType = MarkerType.Circle,
                            MarkerSize = 2.5,
                            MarkerFill = OxyColors.Gray,
                            MarkerStroke = OxyColors.Gray
                        };

                        // Create thin gray line series for connecting points
                        seriesLine[gi] = new LineSeries
                        {
                            Title = $"{channel} Gate {gi + 1} Line",
                            Color = OxyColors.LightGray,
                            StrokeThickness = 1.0
                        };
                    }

                    double vraw = rec.VoltageValues[gi];
                    // Zero and non-finite readings are skipped entirely, with neither a marker nor
                    // a line point, because a log axis cannot show them.
                    if (!double.IsFinite(vraw) || vraw == 0.0) continue;
                    // A gate with no matching flag entry counts as enabled. Otherwise only a flag
                    // value of 1 means enabled.
                    bool enabled = gi < rec.InUseFlag.Length ? rec.InUseFlag[gi] == 1 : true;
                    double y = Math.Abs(vraw);

                    // Create scatter point with individual Tag
                    var pt = new ScatterPoint(x, y, 1, double.NaN, null)
                    {
                        Tag = new NewDataPointProperties
                        {
                            StationDataIndex = 0,
                            LineNumber = _lineNumber,
                            Channel = channel,
                            GateIndex = gi,
                            IsRawData = true,
                            RawDataIndex = rec.RawDataId,   // Stash RawDataId
                            Timestamp = rec.Timestamp       // Stash Timestamp
                        }
                    };

                    // Add points to line and scatter series
                    seriesLine[gi].Points.Add(new DataPoint(x, y));
                    if (enabled)
                    {
                        // Values are plotted as magnitudes, and the sign only decides the colour:
                        // red for positive, blue for negative.
                        if (vraw < 0) seriesNeg[gi].Points.Add(pt);
                        else seriesPos[gi].Points.Add(pt);
                    }
                    else
                    {
                        seriesDisabled[gi].Points.Add(pt);
                    }
                }
            }

            // Add all line series first (underneath)
            foreach (var ls in seriesLine.Values) model.Series.Add(ls);
            
            // Then add scatter series on top
            foreach (var ss in seriesPos.Values) model.Series.Add(ss);
            foreach (var ss in seriesNeg.Values) model.Series.Add(ss);
            foreach (var ss in seriesDisabled.Values) model.Series.Add(ss);
        }

        // Resolve raw records for the given station, with fallbacks to station-order alignment.
        private List<RawStackData> ResolveRawRecordsForStation(int lineNumber, string stationId, string? channel = null)
        {
            // Direct station match first
            var direct = _project.GetRawStackData(lineNumber, channel)
                                .Where(r => string.Equals(r.StationId, stationId, StringComparison.OrdinalIgnoreCase))
                                .OrderBy(r => r.Timestamp)
                                .ToList();
            // A non-empty direct match ends the search here. The fallbacks below return this empty
            // list whenever they cannot infer a set.
            if (direct.Count > 0)
                return direct;

            // Fallback: align the N-th station (by ProfileDistance, then StationId) to the N-th grouped raw set.
            var stations = _project.GetStationStackData(lineNumber)
                                   .OrderBy(s => s.ProfileDistance)
                                   .ThenBy(s => s.StationId, StringComparer.OrdinalIgnoreCase)
                                   .ToList();

            // The fallback pairs the station's position among all stations of the line, sorted by
            // profile distance and then by id, with the group at the same position from the
            // processing grouping. For example, the third station by distance gets groupedRaw[2].
            var stationIndex = stations.FindIndex(s => string.Equals(s.StationId, stationId, StringComparison.OrdinalIgnoreCase));
            if (stationIndex < 0)
                return direct; // nothing to infer

            // Group raw records into progressive gate sets using the same logic as the algorithm
            var allRaw = _project.GetRawStackData(lineNumber, null)
                                 .OrderBy(r => r.ProfileDistance)
                                 .ThenBy(r => r.Timestamp)
                                 .ToList();
            if (allRaw.Count == 0)
                return direct;

            // The grouping threshold is the configured station interval, or 10.0 when that setting
            // is zero or negative.
            double threshold = UserSettings.Instance.StationInterval > 0 ? UserSettings.Instance.StationInterval : 10.0;
            var groups = TrapezProcessing.GroupRawForProgressiveGatePositioning(allRaw, threshold);
            // The grouping runs over raw records of all channels, and the channel filter is
            // applied only to the chosen group.
            var groupedRaw = groups.Item1; // algorithm groups (preferred)

            // When there are fewer groups than the station's index, no group matches and the empty
            // direct result is returned.
            if (stationIndex >= groupedRaw.Count)
                return direct;

            // Channel filter (optional)
            return groupedRaw[stationIndex]
                .Where(r => string.IsNullOrEmpty(channel) || string.Equals(r.Channel, channel, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Timestamp)
                .ToList();
        }

        #region Selection Overlay and Region collection

        /// <summary>
        /// Attaches the drag handlers and replaces the plot controller. Left drags (plain, Ctrl,
        /// Shift) and right-click are unbound so a drag selects instead of panning or zooming.
        /// Ctrl+E, D, A, Z and Y are unbound so they reach the window.
        /// </summary>
        private void HookSelectionHandlers(PlotView pv)
        {
            pv.MouseDown += PlotView_MouseDown;
            pv.MouseMove += PlotView_MouseMove;
            pv.MouseUp += PlotView_MouseUp;

            // Disable built-in panning/zooming via controller but preserve any API checks
            var disabledController = new PlotController();
            disabledController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None);
            disabledController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control);
            disabledController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift);
            disabledController.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None);
            foreach (var key in new[] { OxyKey.E, OxyKey.D, OxyKey.A, OxyKey.Z, OxyKey.Y })
            {
                disabledController.UnbindKeyDown(key, OxyModifierKeys.Control);
            }
            pv.Controller = disabledController;
        }

        private void PlotView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left press starts a selection, and only on a plot that already has a model.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (sender is not PlotView pv || pv.Model == null) return;
            _lastSelectionPlot = pv;
            _isSelecting = true;
            var pos = e.GetPosition(pv);
            _start = new ScreenPoint(pos.X, pos.Y);
            _end = new ScreenPoint(pos.X, pos.Y);
            EnsureCanvas(pv);
            UpdateSelectionOverlay(pv);
            // Capturing the mouse keeps move and up events arriving at this view even when the
            // pointer leaves it during the drag.
            pv.CaptureMouse();
        }

        private void PlotView_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isSelecting) return;
            if (sender is not PlotView pv) return;
            var pos = e.GetPosition(pv);
            _end = new ScreenPoint(pos.X, pos.Y);
            UpdateSelectionOverlay(pv);
        }

        private void PlotView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing _isSelecting before the sender check means a stray release always ends the
            // drag.
            if (!_isSelecting) return;
            _isSelecting = false;
            if (sender is not PlotView pv) return;
            pv.ReleaseMouseCapture();
            // Update overlay settles
            UpdateSelectionOverlay(pv);
            // Compute selection in data coords and collect points from actual scatter series
            if (pv.Model?.Axes?.Count > 0)
            {
                // The first bottom and left axes are the time axis and the logarithmic magnitude
                // axis built in PlotChannelRawForStation.
                var xAxis = pv.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                var yAxis = pv.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
                if (xAxis != null && yAxis != null)
                {
                    double x0 = Math.Min(_start.X, _end.X);
                    double x1 = Math.Max(_start.X, _end.X);
                    // Screen Y grows downward. For a drag from (100,50) to (300,200), y1=200 is
                    // the lower screen edge, so dataYTop holds the smaller magnitude and is passed
                    // as the minimum Y.
                    double y0 = Math.Min(_start.Y, _end.Y);
                    double y1 = Math.Max(_start.Y, _end.Y);
                    double dataX0 = xAxis.InverseTransform(x0);
                    double dataX1 = xAxis.InverseTransform(x1);
                    double dataYTop = yAxis.InverseTransform(y1);
                    double dataYBottom = yAxis.InverseTransform(y0);
                    CollectSelectedPointsFromPlot(pv, dataX0, dataX1, dataYTop, dataYBottom);
                }
            }
            // Clear the rectangle (keep underlying plot scatter points visible under it)
            if (_selectionRects.TryGetValue(pv, out var rect)) rect.Visibility = Visibility.Collapsed;
            // Replace overlay points with selected set for this plot
            RenderSelectionOverlay(pv);
        }

        /// <summary>
        /// Runs once per plot view. The canvas ignores hit testing so mouse events still reach the
        /// plot beneath it. If the plot's parent is not a Panel, the canvas is stored but never
        /// attached, so no rectangle appears.
        /// </summary>
        private void EnsureCanvas(PlotView pv)
        {
            if (_selectionCanvases.ContainsKey(pv)) return;
            var canvas = new Canvas { IsHitTestVisible = false };
            var rect = new Rectangle
            {
                Stroke = System.Windows.Media.Brushes.Blue,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 0, 0, 255)),
                Visibility = Visibility.Collapsed
            };
            canvas.Children.Add(rect);
            _selectionCanvases[pv] = canvas;
            _selectionRects[pv] = rect;
            // Ensure parent panel for the plot can contain overlay
            if (pv.Parent is Grid grid)
            {
                grid.Children.Add(canvas);
            }
            else if (pv.Parent is Panel panel)
            {
                panel.Children.Add(canvas);
            }
        }

        private void UpdateSelectionOverlay(PlotView pv)
        {
            if (!_selectionCanvases.TryGetValue(pv, out var canvas)) return;
            if (!_selectionRects.TryGetValue(pv, out var rect)) return;
            // Taking the minimum corner and absolute extents lets a drag in any direction produce
            // a rectangle with non-negative size.
            var left = Math.Min(_start.X, _end.X);
            var top = Math.Min(_start.Y, _end.Y);
            var width = Math.Abs(_end.X - _start.X);
            var height = Math.Abs(_end.Y - _start.Y);
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            rect.Width = width;
            rect.Height = height;
            rect.Visibility = Visibility.Visible;
            // The canvas follows the plot's current size so the rectangle's coordinates match the
            // plot's screen space.
            canvas.Width = pv.ActualWidth;
            canvas.Height = pv.ActualHeight;
        }

        // Match selected points from this plot model using data coordinates
        private void CollectSelectedPointsFromPlot(PlotView pv, double minX, double maxX, double minY, double maxY)
        {
            if (pv.Model == null) return;
            // Each drag replaces the previous selection rather than adding to it.
            _selectedPoints.Clear();
            // Every scatter series is scanned, including disabled points. The bounds are
            // inclusive, and points without the raw-data tag are ignored.
            foreach (var ss in pv.Model.Series.OfType<ScatterSeries>())
            {
                foreach (var p in ss.Points)
                {
                    if (p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY)
                    {
                        if (p.Tag is NewDataPointProperties)
                        {
                            _selectedPoints.Add(p);
                        }
                    }
                }
            }
        }

        private void RenderSelectionOverlay(PlotView pv)
        {
            if (pv?.Model == null) return;
            // The plotting service draws the selected points onto the model, and
            // InvalidatePlot(true) makes the view pick up the changed series data.
            _plottingService.AddSelectedDataPointsSeries(pv.Model, _selectedPoints);
            pv.InvalidatePlot(true);
        }

        #endregion

        #region Selection and Flag Editing

        private void EnableBtn_Click(object sender, RoutedEventArgs e)
        {
            ApplyFlagChange(enable: true);
        }

        private void DisableBtn_Click(object sender, RoutedEventArgs e)
        {
            ApplyFlagChange(enable: false);
        }

        private void ApplyFlagChange(bool enable)
        {
            // Without a selection the hotkeys and buttons do nothing.
            if (_selectedPoints.Count == 0) return;
            // Build index lists: collect from selected points' Tag (ScatterPoint)
            var pointList = new List<NewDataPointProperties>();
            foreach (var dp in _selectedPoints)
            {
                if (dp.Tag is NewDataPointProperties t)
                {
                    // Fresh copies of the tags are handed to the plot service, not the tag objects
                    // held by the plotted points.
                    pointList.Add(new NewDataPointProperties
                    {
                        LineNumber = t.LineNumber,
                        StationDataIndex = t.StationDataIndex,
                        Channel = t.Channel,
                        GateIndex = t.GateIndex,
                        IsRawData = t.IsRawData,
                        RawDataIndex = t.RawDataIndex,
                        Timestamp = t.Timestamp
                    });
                }
            }
            if (enable)
            {
                _plots.EnableDataPointFlags(pointList);
            }
            else
            {
                _plots.DisableDataPointFlags(pointList);
            }

            // Identify channels (LM/HM) affected by this flag change
            List<string> affectedChannels;
            try
            {
                // The channels are uppercased and deduplicated so that only LM and/or HM are
                // recomputed. Any failure here leaves the list empty.
                affectedChannels = _selectedPoints
                    .Select(p => (p.Tag as NewDataPointProperties)?.Channel)
                    .Where(ch => !string.IsNullOrWhiteSpace(ch))
                    .Select(ch => ch!.ToUpperInvariant())
                    .Distinct()
                    .ToList();
            }
            catch { affectedChannels = new List<string>(); }

            // Clear overlay and refresh from updated project state
            _selectedPoints.Clear();
            _lastSelectionPlot = null;
            try
            {
                foreach (var kv in _selectionRects)
                {
                    if (kv.Value != null) kv.Value.Visibility = Visibility.Collapsed;
                }
            }
            catch { }

            // Update StationStackData.*_VoltageValues using current in-memory flags (single refresh path)
            try
            {
                // An empty channel list falls back to recomputing both LM and HM. Exceptions from
                // the recompute are swallowed, so the replot below still runs.
                if (affectedChannels.Count == 0) affectedChannels = new List<string> { "LM", "HM" };
                RecomputeStationAverageInMemory(_lineNumber, _stationId, affectedChannels);
            }
            catch { }

            // Redraw raw-only view
            PlotRawProfilesForStation();
        }

        /// <summary>
        /// An async void event handler. Failures are caught and reported in a message box, and the
        /// plots are redrawn only after a successful save.
        /// </summary>
        private async void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saved = await _project.SaveModifiedAsync();
                if (!saved)
                {
                    MessageBox.Show(this, "Saving modified data failed.", "Save", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                PlotRawProfilesForStation();
                MessageBox.Show(this, "Saved.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Save error: {ex.Message}", "Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Recomputes StationStackData station-average VoltageValues/STD for a single station using ONLY in-memory RawStackData.
        /// Preserves station count by updating the existing station row (no new station added).
        /// </summary>
        private void RecomputeStationAverageInMemory(int lineNumber, string stationId, IList<string> channels)
        {
            // Nothing changes when the project data is missing or no station matches this line and
            // id. Records come from ResolveRawRecordsForStation, so the average is built from the
            // same readings that are plotted.
            if (_project == null || _project.StationStackData == null) return;

            var targetStation = _project.StationStackData.FirstOrDefault(s => s.LineNumber == lineNumber &&
                                                                             string.Equals(s.StationId, stationId, StringComparison.OrdinalIgnoreCase));
            if (targetStation == null) return; // do not create a new station

            foreach (var chRaw in channels)
            {
                var channel = chRaw.ToUpperInvariant();
                var rawSet = ResolveRawRecordsForStation(lineNumber, stationId, channel);
                if (!rawSet.Any()) continue;

                // The gate count is the longest voltage array across the records. Shorter records
                // contribute only to their own gates.
                int gateCount = rawSet.Max(r => r.VoltageValues?.Length ?? 0);
                if (gateCount <= 0) continue;

                // Build per-gate lists of enabled scalar values using current RawStackData.Is_Gate_InUse
                var perGate = new List<double>[gateCount];
                // Only a starting capacity for each gate list, at least 4 or half the record
                // count.
                for (int g = 0; g < gateCount; g++) perGate[g] = new List<double>(Math.Max(4, rawSet.Count / 2));

                foreach (var r in rawSet)
                {
                    var v = r.VoltageValues ?? Array.Empty<double>();
                    var flags = r.InUseFlag ?? Array.Empty<int>();
                    int n = Math.Min(v.Length, gateCount);
                    for (int gi = 0; gi < n; gi++)
                    {
                        // Uses the same enabled rule and the same zero/non-finite skip as the
                        // plot. The values stay signed here, so the mean keeps its sign.
                        bool enabled = gi < flags.Length ? flags[gi] == 1 : true;
                        if (!enabled) continue;
                        double val = v[gi];
                        if (!double.IsFinite(val) || val == 0.0) continue;
                        perGate[gi].Add(val);
                    }
                }

                // Compute mean and relative standard error (with a 3% floor)
                var mean = new double[gateCount];
                for (int i = 0; i < gateCount; i++)
                {
                    // A gate with no enabled values gets a mean of 0.
                    mean[i] = perGate[i].Count > 0 ? perGate[i].Average() : 0.0;
                }

                var std = new double[gateCount];
                for (int i = 0; i < gateCount; i++)
                {
                    var list = perGate[i];
                    // With fewer than two values no spread can be measured, so the error is just
                    // the 0.03 floor.
                    if (list.Count == 0) { std[i] = 0.03; continue; }
                    if (list.Count == 1) { std[i] = 0.03; continue; }
                    double m = mean[i];
                    double ss = 0.0;
                    foreach (var v in list)
                    {
                        var d = v - m; ss += d * d;
                    }
                    // The population standard deviation divided by sqrt(n) gives the standard
                    // error. For values 1 and 3: m=2, ss=2, sd=1/√2≈0.707, rel≈0.354, and
                    // std≈sqrt(0.354²+0.03²)≈0.355.
                    var sd = Math.Sqrt(ss / list.Count) / Math.Sqrt(list.Count);
                    // Relative standard error combined in quadrature with a 3% floor.
                    var rel = Math.Abs(m) > 1e-20 ? sd / Math.Abs(m) : 0.03;
                    std[i] = Math.Sqrt(rel * rel + 0.03 * 0.03);
                }

                // Results for any channel other than LM or HM are computed but not stored.
                if (channel == "LM")
                {
                    targetStation.LM_VoltageValues = mean;
                    targetStation.LM_VoltageValues_STD = std;
                }
                else if (channel == "HM")
                {
                    targetStation.HM_VoltageValues = mean;
                    targetStation.HM_VoltageValues_STD = std;
                }
            }

            // Mark line modified so SaveModifiedAsync persists the child DB rows
            _project.MarkLineAsModified(lineNumber);
        }

        #endregion

        #region Navigation

        private void UpdateHeaders()
        {
            try
            {
                Title = $"Raw Profile — Line {_lineNumber} — Station {_stationId}";
                // StationLabel is looked up by name, so the header update still works if that
                // element is absent.
                if (FindName("StationLabel") is TextBlock tb)
                    tb.Text = $"Station: {_stationId}";
            }
            catch { }
        }

        private void PrevBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigateStation(-1);
        }

        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigateStation(1);
        }

        private void NavigateStation(int delta)
        {
            try
            {
                // Stations are ordered by profile distance only. The fallback in
                // ResolveRawRecordsForStation also breaks ties by id, so tied stations may be
                // ordered differently here.
                var ordered = _project.GetStationStackData(_lineNumber)
                                      .OrderBy(s => s.ProfileDistance)
                                      .Select(s => s.StationId)
                                      .ToList();
                if (ordered.Count == 0) return;
                var idx = ordered.FindIndex(id => string.Equals(id, _stationId, StringComparison.OrdinalIgnoreCase));
                // A current id that is not in the list is treated as the first station, so Next
                // goes to the second station and Prev does nothing.
                if (idx < 0) idx = 0;
                var next = Math.Clamp(idx + delta, 0, ordered.Count - 1);
                // At either end the clamp keeps the index unchanged. For example, with 5 stations,
                // idx 4 and delta +1 clamp to 4 and return without replotting.
                if (next == idx) return;
                _stationId = ordered[next];
                // Clear any existing selection state and reset last selection plot
                _selectedPoints.Clear();
                _lastSelectionPlot = null;
                PlotRawProfilesForStation();
                UpdateHeaders();
            }
            catch { }
        }

        #endregion
    }
}

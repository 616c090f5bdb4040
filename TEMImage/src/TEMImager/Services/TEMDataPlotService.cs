using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using TEMImage_Beta.Processing;
using TEMImager.Helper;
using LinearAxis = OxyPlot.Axes.LinearAxis;
using LogarithmicAxis = OxyPlot.Axes.LogarithmicAxis;

namespace TEMImager.Services
{
    public class TEMDataPlotService
    {
        private const bool DebugLogging = false;
        private const double AverageDataPointMarkerSize = 1.5;
        private const double RawDataPointMarkerSize = 1.5;
        private const double SoundingDataPointMarkerSize = 2.0;

        // If true, disables synchronization of MODEL plot X-axis with LM/HM X-axis
        public static bool ModelXAxisSyncDisabled { get; set; } = false;

        // Global storage for plot models to access them when data points are clicked
        private TEMProjectService? _temProjectService;
        private static PlotModel? _activeLMPlotModel;
        private static PlotModel? _activeHMPlotModel;
        private static PlotModel? _activeModelPlotModel; // MODEL plot (Rho_ax)
        private static int? _activeSyncLineNumber; // Currently active line number for synchronization

        // Line-keyed registry of all plot models currently displayed, so that
        // X-axis synchronization can reach every pane of the displayed line —
        // including secondary ("Compare") panes that were never clicked and are
        // therefore not the singular _activeX models.
        // Key = (LineNumber, Channel role): "LM-avg", "LM-raw", "HM-avg", "HM-raw", "MODEL", "AUX".
        private static readonly Dictionary<(int Line, string Role), PlotModel?> _activePlots = new();

        // CRITICAL: Line number tracking for plot models to ensure correct association
        private static int? _activeLMLineNumber;
        private static int? _activeHMLineNumber;
        private static int? _activeModelLineNumber;

        /// <summary>
        /// Registers a PlotModel for a given line and channel role so it participates
        /// in X-axis synchronization. Replaces any previously registered model for the
        /// same (line, role).
        /// </summary>
        private static void RegisterActivePlot(int lineNumber, string role, PlotModel? model)
        {
            // The indexer overwrites, so each (line, role) slot holds at most one model. Models
            // for other lines are never evicted, so the registry grows with the number of lines
            // shown.
            _activePlots[(lineNumber, role)] = model;
        }

        /// <summary>
        /// Returns every PlotModel currently registered for the given line, across
        /// LM/HM (avg+raw) and MODEL panes — so secondary (Compare) panes get synced too.
        /// </summary>
        private static IEnumerable<PlotModel> GetActivePlotsForLine(int lineNumber)
        {
            // Entries with a null model stay in the registry and are skipped here instead of being
            // removed.
            foreach (var kvp in _activePlots)
            {
                if (kvp.Key.Line == lineNumber && kvp.Value != null)
                {
                    // Skip MODEL plots when sync is disabled (for manual X-axis assignment)
                    if (kvp.Key.Role == "MODEL" && ModelXAxisSyncDisabled)
                        continue;
                    yield return kvp.Value;
                }
            }
        }

        public TEMDataPlotService(TEMProjectService temProjectService)
        {
            _temProjectService = temProjectService ?? throw new ArgumentNullException(nameof(temProjectService));
        }

        public bool ShowDisabledData { get; set; } = true;

        // Method to update the project service reference when a new project is created/loaded
        public void UpdateProjectService(TEMProjectService newProjectService)
        {
            _temProjectService = newProjectService ?? throw new ArgumentNullException(nameof(newProjectService));
            Console.WriteLine($"Updated TEMDataPlotService project service reference. New service has {newProjectService.RawStackData?.Count ?? 0} raw records, {newProjectService.StationStackData?.Count ?? 0} station records");
        }

        /// <summary>
        /// Creates a default TEMDataPlotService instance that can be used before project loading
        /// This resolves the "Value cannot be null" error by providing a valid instance
        /// </summary>
        public static TEMDataPlotService CreateDefault()
        {
            // A unique temp-file name per call keeps two default instances from sharing one
            // database file.
            var dbService = new TEMDataBaseService(Path.Combine(Path.GetTempPath(), $"TEMImager_default_{Guid.NewGuid()}.db"));
            // Ensure tables exist; synchronous wait keeps the method simple
            try { dbService.InitializeTemDatabaseAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.WriteLine($"[CreateDefault] DB init failed: {ex.Message}"); }
            var projectService = new TEMProjectService(dbService);
            return new TEMDataPlotService(projectService);
        }

        /// <summary>
        /// Set active plot models for data point enabling/disabling
        /// </summary>
        public static void SetActivePlotModels(PlotModel lmPlotModel, PlotModel hmPlotModel)
        {
            _activeLMPlotModel = lmPlotModel;
            _activeHMPlotModel = hmPlotModel;
        }

        public static void SetActiveModelPlotModel(PlotModel modelPlotModel)
        {
            // The MODEL slot is registered only when a line number was already known from an
            // earlier SetActiveModelPlot or PlotAuxForLine call.
            _activeModelPlotModel = modelPlotModel;

            // If we have both the plot model and line number, register it
            if (_activeModelPlotModel != null && _activeModelLineNumber.HasValue)
            {
                RegisterActivePlot(_activeModelLineNumber.Value, "MODEL", _activeModelPlotModel);
            }
        }

        public static void SetActiveSyncLine(int lineNumber)
        {
            _activeSyncLineNumber = lineNumber;
        }

        public static void SetActiveModelPlot(PlotModel modelPlotModel, int lineNumber)
        {
            _activeModelPlotModel = modelPlotModel;
            _activeModelLineNumber = lineNumber;
            // Setting the sync line here means that the next SyncAllPlotsXAxis targets this
            // model's line.
            _activeSyncLineNumber = lineNumber; // Set active line for sync operations

            // Register this plot so it participates in line-wide X-axis synchronization
            // (tab selection order vs. refresh order vs. creator internals can otherwise
            // leave the ModelPlot zoomed differently from the LM/HM plots).
            if (_activeModelPlotModel != null)
            {
                RegisterActivePlot(lineNumber, "MODEL", _activeModelPlotModel);
            }
        }

        /// <summary>
        /// Synchronize X-Axis of ALL plots on the ACTIVE (displayed) line only.
        /// Tab selection mode (DataLmPlotPane) shows one line at a time, so syncing
        /// every loaded line here would zoom back out to show every survey line at
        /// once. Targeted at _activeSyncLineNumber only.
        /// </summary>
        public static void SyncAllPlotsXAxis()
        {
            try
            {
                // With no active line nothing is synced. Syncing every loaded line would zoom out
                // to cover all lines at once.
                if (!_activeSyncLineNumber.HasValue)
                    return;
                // ToList copies the registry into a new list, so the Add calls below do not touch
                // _activePlots while it is being enumerated.
                var modelsForLine = GetActivePlotsForLine(_activeSyncLineNumber.Value).ToList();

                // CRITICAL: Also include ALL active plots that have the same line number
                // This handles cases where plots are displayed together but have different model types
                if (_activeLMPlotModel != null && _activeLMLineNumber == _activeSyncLineNumber)
                    modelsForLine.Add(_activeLMPlotModel);

                if (_activeHMPlotModel != null && _activeHMLineNumber == _activeSyncLineNumber)
                    modelsForLine.Add(_activeHMPlotModel);

                // The MODEL slot is left out when ModelXAxisSyncDisabled is set, matching the
                // filter in GetActivePlotsForLine.
                if (_activeModelPlotModel != null && !ModelXAxisSyncDisabled &&
                    _activeModelLineNumber == _activeSyncLineNumber)
                    modelsForLine.Add(_activeModelPlotModel);


                // Nothing is registered or active for this line, for example before any LM/HM pane
                // has been drawn.
                if (!modelsForLine.Any())
                    return;

                // Sync LM, HM, MODEL, and AUX plots — grouped by X-axis type
                // (LinearAxis vs DateTimeAxis) so zoom/pan cascades across aligned panes.
                var linearGroup  = new List<(Axis Axis, PlotModel Model)>();
                var dateTimeGroup = new List<(Axis Axis, PlotModel Model)>();

                // The same PlotModel can come from both the registry and the _activeX fields;
                // Distinct stops it being zoomed twice.
                foreach (var m in modelsForLine.Distinct())
                {
                    // Only the bottom axis is grouped; a model with no bottom axis, or one of
                    // another type such as the logarithmic time axis, is left out of syncing.
                    var axis = m.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                    if (axis is DateTimeAxis) dateTimeGroup.Add((axis, m));
                    else if (axis is LinearAxis) linearGroup.Add((axis, m));
                }

                // Linear and DateTime axes use different units (metres against OxyPlot's day-based
                // doubles), so each group is synced only within itself.
                SyncGroup(linearGroup,  isLinear: true);
                SyncGroup(dateTimeGroup, isLinear: false);
            }
            catch { /* Ignore sync errors */ }
        }
        
        /// <summary>
        /// Zooms every axis in the group to one shared X range. It prefers the extent of the
        /// plotted points and falls back to the axes' current ranges.
        /// </summary>
        private static void SyncGroup(List<(Axis, PlotModel)> group, bool isLinear)
        {
            if (group.Count == 0)
                return;

            // The starting values are the identity for min and max, so the first finite value
            // always replaces them.
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            bool sawSeries = false;

            foreach (var (_, model) in group)
            {
                if (TryGetModelXRange(model, out var mMin, out var mMax))
                {
                    if (mMin < min) min = mMin;
                    if (mMax > max) max = mMax;
                    sawSeries = true;
                }
            }

            // The data range from series points is unusable (no finite points, or every point at
            // one X), so fall back to the union of the axes' current actual ranges.
            if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
            {
                min = double.PositiveInfinity;
                max = double.NegativeInfinity;
                foreach (var (axis, _) in group)
                {
                    var aMin = axis.ActualMinimum;
                    var aMax = axis.ActualMaximum;
                    // An axis that has not been rendered yet, or that has collapsed, reports a
                    // non-finite or empty range; skip it so it cannot poison the union.
                    if (!double.IsFinite(aMin) || !double.IsFinite(aMax) || aMax <= aMin) continue;
                    if (aMin < min) min = aMin;
                    if (aMax > max) max = aMax;
                }
            }

            // Neither the series nor the axes gave a usable range; leave every axis as it is
            // rather than zooming to a bad range.
            if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
                return;

            // For linear axes, pad by 5m on each side before applying to all axes.
            // This both provides margin AND ensures all panes share the same X extent
            // so they aren't visually cropped against each other's bounds.
            if (isLinear && sawSeries)
            {
                min -= 5.0;
                max += 5.0;
            }

            // Sanity guard: if a linear min/max comes back in the tens of thousands,
            // zooming produces bizarre results. Fall back to a full reset in that case.
            bool looksLikeMetresLeak = isLinear && min > 10000 && max > 10000 && max < 200000;

            foreach (var (axis, pm) in group)
            {
                if (looksLikeMetresLeak && axis is LinearAxis)
                {
                    axis.Reset();
                }
                else
                {
                    // Zoom sets the same min and max on every axis in the group, so the panes line
                    // up pixel for pixel.
                    axis.Zoom(min, max);
                }
                // InvalidatePlot(false) redraws without refreshing series data, which keeps the
                // cost of a sync low.
                axis.PlotModel?.InvalidatePlot(false);
            }
        }



        // Extends the X range of a PlotModel by iterating the points of its
        // LineSeries and ScatterSeries.
        private static bool TryGetModelXRange(PlotModel model, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;
            bool any = false;

            foreach (var series in model.Series)
            {
                switch (series)
                {
                    case OxyPlot.Series.LineSeries line:
                        if (line.Points == null) continue;
                        foreach (var dp in line.Points)
                        {
                            // DataPoint.Undefined (NaN) is used as a line break in connecting
                            // lines and error bars; it must not enter the range.
                            if (!double.IsFinite(dp.X)) continue;
                            any = true;
                            if (dp.X < min) min = dp.X;
                            if (dp.X > max) max = dp.X;
                        }
                        break;
                    case OxyPlot.Series.ScatterSeries scatter:
                        if (scatter.Points == null) continue;
                        foreach (var pt in scatter.Points)
                        {
                            if (!double.IsFinite(pt.X)) continue;
                            any = true;
                            if (pt.X < min) min = pt.X;
                            if (pt.X > max) max = pt.X;
                        }
                        break;
                }
            }

            // A single X value, or a set where all X values are equal, returns false, because a
            // zero-width range cannot be zoomed to.
            return any && double.IsFinite(min) && double.IsFinite(max) && max > min;
        }

        public void PlotVoltageDataAsProfile(int lineNumber, PlotView lmPlotView, PlotView hmPlotView,
            int? gateIndex = null, bool? useStationData = null)
        {
            try
            {
                var settings = UserSettings.Instance;

                // Use provided useStationData parameter if specified, otherwise fall back to settings
                bool shouldUseStationData = useStationData ?? (settings.DataDisplayMode == DataDisplayMode.Averaged);

                Console.WriteLine(
                    $"PlotVoltageDataAsProfile: Line {lineNumber}, UseStationData: {shouldUseStationData}, DataDisplayMode: {settings.DataDisplayMode}");

                // IMPORTANT: Only log X-axis mode when we're actually using station data
                // For raw data, log the appropriate mode
                if (!shouldUseStationData)
                {
                    Console.WriteLine($"Raw data X-axis mode: {(settings.UseRawDataDateTimeXAxis ? "DateTime" : "Distance")}");
                }

                string channelLabel = shouldUseStationData ? "LM Average Data" : "LM Raw Data";
                string highMomentLabel = shouldUseStationData ? "HM Average Data" : "HM Raw Data";

                // Create LM (Low Moment) plot using OxyPlot with white background
                // LMPlot should show channel type, gate type, and station info
                lmPlotView.Model = new PlotModel
                {
                    Title = ShowDisabledData
                        ? $"{channelLabel} - Line {lineNumber} (Red = Positive, Blue = Negative, Gray = Disabled)"
                        : $"{channelLabel} - Line {lineNumber} (Red = Positive, Blue = Negative)",
                    TitleFontSize = 12,
                    TitlePadding = 2,
                    Background = OxyColors.White
                };
                PlottingService.ApplySharedLayout(lmPlotView.Model);

                // Create HM (High Moment) plot using OxyPlot with white background
                // HMPlot should show channel type, gate type, and station info
                hmPlotView.Model = new PlotModel
                {
                    Title = ShowDisabledData
                        ? $"{highMomentLabel} - Line {lineNumber} (Red = Positive, Blue = Negative, Gray = Disabled)"
                        : $"{highMomentLabel} - Line {lineNumber} (Red = Positive, Blue = Negative)",
                    TitleFontSize = 12,
                    TitlePadding = 2,
                    Background = OxyColors.White
                };
                PlottingService.ApplySharedLayout(hmPlotView.Model);

                // Get default gate index if not provided
                int lmGateIndex = gateIndex ?? GetDefaultGateIndex(lineNumber, "LM");
                int hmGateIndex = gateIndex ?? GetDefaultGateIndex(lineNumber, "HM");

                // Plot LM data
                PlotProfileData(lineNumber, "LM", lmGateIndex, lmPlotView.Model, shouldUseStationData);

                // Plot HM data
                PlotProfileData(lineNumber, "HM", hmGateIndex, hmPlotView.Model, shouldUseStationData);

                // CRITICAL: Force immediate refresh
                lmPlotView.InvalidatePlot(true);
                hmPlotView.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in PlotLineDataNew: {ex.Message}");
            }
        }

        /// <summary>
        /// Plot data from multiple selected data points as a single sounding decay plot
        /// </summary>
        /// <param name="lineNumber">Line number</param>
        /// <param name="selectedPoints">List of selected scatter points</param>
        /// <param name="dataPlotView">The plot view to update</param>
        /// <param name="showLM">Whether to show LM data</param>
        /// <param name="showHM">Whether to show HM data</param>
        /// <param name="showRhoa">Whether to show Apparent Resistivity instead of dB/dt</param>
        public void PlotSelectedPointsDataAsDecay(int lineNumber, List<ScatterPoint> selectedPoints,
            PlotView dataPlotView, bool showLM = true, bool showHM = true, bool showRhoa = false, bool? useStationData = null)
        {
            // Only exceptions thrown before the Task starts are caught here; faults in the
            // background build are reported inside ContinueWith.
            try
            {
                // Get UserSettings
                var settings = UserSettings.Instance;
                
                // Use provided useStationData parameter if specified, otherwise fall back to settings
                bool shouldUseStationData = useStationData ?? (settings.DataDisplayMode == DataDisplayMode.Averaged);

                // An empty selection leaves the current plot untouched instead of clearing it.
                if (!selectedPoints.Any()) return;

                // Run model building on thread pool and marshal back to UI
                Task.Run(() => BuildSelectedPointsPlotModel(lineNumber, selectedPoints, showLM, showHM, showRhoa, shouldUseStationData))
                .ContinueWith(t =>
                {
                    // On a fault the message is logged and the previous plot stays on screen.
                    if (t.IsFaulted)
                    {
                        Console.WriteLine($"Error building sounding plot model: {t.Exception?.GetBaseException().Message}");
                        return;
                    }

                    var model = t.Result;
                    // Without a WPF Application (for example under a test host) the view is set
                    // directly on the continuation thread.
                    if (System.Windows.Application.Current != null)
                    {
                        // Invoke is synchronous, so the continuation does not finish until the
                        // view holds the new model.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            dataPlotView.Model = model;
                            dataPlotView.InvalidatePlot(true);
                        });
                    }
                    else
                    {
                        dataPlotView.Model = model;
                        dataPlotView.InvalidatePlot(true);
                    }
                });
            }
            catch { /* Ignore plotting errors */ }
        }

        private PlotModel BuildSelectedPointsPlotModel(int lineNumber, List<ScatterPoint> selectedPoints,
            bool showLM, bool showHM, bool showRhoa, bool shouldUseStationData)
        {
            var soundingModel = new PlotModel
            {
                Background = OxyColors.White
            };

            // Sounding-specific axes: log-log, time vs voltage/Rhoa
            ConfigureLegacySoundingAxes(soundingModel, showRhoa);

            // When the active plot is in Station mode, dedup selection at the station level
            // and plot one curve per unique station.
            // When in Raw mode, run the LM→HM companion expansion and plot every selected
            // raw record according to its own channel.
            if (shouldUseStationData)
            {
                // A HashSet removes duplicates, so several gates clicked on one station draw a
                // single curve for that station.
                var processedStationIds = new HashSet<long>();
                foreach (var point in selectedPoints)
                {
                    // Raw-tagged points are ignored in station mode, and station-tagged points in
                    // raw mode; a mixed selection draws only the matching kind.
                    if (point.Tag is NewDataPointProperties dataProps && !dataProps.IsRawData)
                    {
                        processedStationIds.Add(dataProps.StationDataIndex);
                    }
                }

                foreach (var stationId in processedStationIds)
                {
                    PlotSoundingData(lineNumber, stationId, soundingModel,
                        useStationData: true, showRhoa: showRhoa);
                }
            }
            else
            {
                var selectedRawDataIds = new HashSet<long>();
                foreach (var point in selectedPoints)
                {
                    if (point.Tag is NewDataPointProperties dataProps && dataProps.IsRawData)
                    {
                        selectedRawDataIds.Add(dataProps.RawDataIndex);
                    }
                }

                {
                    // Selecting an LM raw record also pulls in its HM partner, and the reverse, so
                    // that one click shows both halves of the sounding.
                    var expandedIds = ExpandRawSelectionToBothChannels(lineNumber, selectedRawDataIds);
                    PlotSoundingFromMultipleRawDataIds(lineNumber, expandedIds, soundingModel,
                        showRhoa: showRhoa);
                }
            }

            // Filter visibility based on showLM / showHM
            if (!showLM)
            {
                // Filtering is done after building, by title substring. Any series whose title
                // contains "LM" or "HM" is removed, so the series titles must carry the channel
                // name.
                var toRemove = soundingModel.Series.Where(s => s.Title.Contains("LM")).ToList();
                foreach (var s in toRemove) soundingModel.Series.Remove(s);
            }
            if (!showHM)
            {
                var toRemove = soundingModel.Series.Where(s => s.Title.Contains("HM")).ToList();
                foreach (var s in toRemove) soundingModel.Series.Remove(s);
            }

            return soundingModel;
        }

        /// <summary>
        /// When the user selects raw data points, expand the selection to include records
        /// of the OPPOSITE channel whenever the opposite record was acquired at the same
        /// station moment (within a small time window). This makes raw-channel selection
        /// behave as if the whole station's soundings were selected — complementing the
        /// station-mode path that already uses station data as the canonical sounding.
        /// </summary>
        private HashSet<long> ExpandRawSelectionToBothChannels(int lineNumber, HashSet<long> selectedRawDataIds)
        {
            // The copy always holds the original selection, so any early return or failure gives
            // back at least what the user picked.
            var expanded = new HashSet<long>(selectedRawDataIds);
            try
            {
                if (_temProjectService == null || selectedRawDataIds.Count == 0) return expanded;

                var allLm = _temProjectService.GetRawStackData(lineNumber, "LM")
                                              .OrderBy(r => r.Timestamp).ToList();
                var allHm = _temProjectService.GetRawStackData(lineNumber, "HM")
                                              .OrderBy(r => r.Timestamp).ToList();

                // With either channel empty no partner can exist, so the selection is returned as
                // is.
                if (allLm.Count == 0 || allHm.Count == 0) return expanded;

                // These time arrays are index-aligned with the sorted lists, which lets a
                // BinarySearch index go straight into the list.
                var lmTimes = allLm.Select(r => r.Timestamp).ToArray();
                var hmTimes = allHm.Select(r => r.Timestamp).ToArray();

                // The time window is derived from the line's own LM/HM timing offset,
                // so clock drift between the channels doesn't silently drop pairs.
                var tolerance = ComputeDynamicLmHmTolerance(lmTimes, hmTimes);

                foreach (var id in selectedRawDataIds)
                {
                    // Each selected id is looked up on its own. Ids not found are skipped, and so
                    // are channels other than LM/HM.
                    var raw = _temProjectService.GetRawById(id);
                    if (raw == null) continue;

                    if (string.Equals(raw.Channel, "LM", StringComparison.OrdinalIgnoreCase))
                    {
                        var partnerId = FindNearestOppositeChannelId(allHm, hmTimes, raw.Timestamp, raw.StationId, tolerance);
                        if (partnerId.HasValue) expanded.Add(partnerId.Value);
                    }
                    else if (string.Equals(raw.Channel, "HM", StringComparison.OrdinalIgnoreCase))
                    {
                        var partnerId = FindNearestOppositeChannelId(allLm, lmTimes, raw.Timestamp, raw.StationId, tolerance);
                        if (partnerId.HasValue) expanded.Add(partnerId.Value);
                    }
                }
            }
            catch { /* on any failure, return the user's original selection unchanged */ }

            return expanded;
        }

        /// <summary>
        /// Finds the record in <paramref name="list"/> nearest to <paramref name="target"/>
        /// within <paramref name="tolerance"/>.
        ///
        /// Matching strategy:
        ///   1. Pick the record with the smallest absolute Δt that lies within the tolerance.
        ///   2. On ties, prefer the record whose <c>StationId</c> matches the target's.
        ///      Two nearby/duplicate stations at <c>Δt=0</c> (common around turns/loops)
        ///      could otherwise yield the wrong entry.
        /// </summary>
        private static long? FindNearestOppositeChannelId(List<RawStackData> list, DateTime[] times, DateTime target, string? stationId, TimeSpan tolerance)
        {
            // BinarySearch needs times sorted ascending and index-aligned with list; callers build
            // both from the same OrderBy(Timestamp).
            if (list.Count == 0) return null;

            // Binary-search to find the insertion point (nearest index).
            var idx = Array.BinarySearch(times, target);
            // A negative result is the bitwise complement of the insertion point. For example
            // ~(-3) is 2, so times[1] is less than target and times[2] is greater.
            if (idx < 0) idx = ~idx;

            double bestSeconds = double.PositiveInfinity;
            int bestIdx = -1;

            void ConsiderIndex(int i)
            {
                if (i < 0 || i >= times.Length) return;
                var dt = Math.Abs((times[i] - target).TotalSeconds);
                // Candidates farther than the tolerance are never accepted, so a record with no
                // partner in range gets no partner.
                if (dt > tolerance.TotalSeconds) return;
                bool stationMatches = string.Equals(list[i].StationId, stationId, StringComparison.OrdinalIgnoreCase);

                // Strictly better Δt wins, of course. On an exact tie (e.g. two readings flagged
                // to the same clock instant), prefer a record whose StationId matches the target.
                if (dt < bestSeconds - 1e-9 ||
                   (Math.Abs(dt - bestSeconds) < 1e-9 && stationMatches))
                {
                    bestSeconds = dt;
                    bestIdx = i;
                }
            }

            // The insertion point and its two neighbours bracket the target, so in sorted times
            // the nearest record is among them.
            ConsiderIndex(idx);
            ConsiderIndex(idx - 1);
            ConsiderIndex(idx + 1);

            // Defensive: widen by a couple more indices in case the list contains readings
            // whose exact-equal timestamp wasn't a neighbour in sorted order (rare but possible
            // if multiple stations share the same Timestamp and binary search landed elsewhere).
            if (bestIdx < 0)
            {
                ConsiderIndex(idx - 2);
                ConsiderIndex(idx + 2);
            }

            return bestIdx < 0 ? null : list[bestIdx].RawDataId;
        }

        /// <summary>
        /// Computes an adaptive Δt cap for both-channel matching, based on the line's
        /// actual LM/HM timing rather than a fixed constant. For up to 10 LM timestamps
        /// we binary-search the nearest HM timestamp (and symmetrically for HM if needed),
        /// then take the median distance — representative of the line's LM↔HM offset.
        /// </summary>
        /// <returns>Cap in seconds (1.25 × median), or 1.5 s when it cannot be determined.</returns>
        private static TimeSpan ComputeDynamicLmHmTolerance(DateTime[] lmTimes, DateTime[] hmTimes)
        {
            try
            {
                var distances = new List<double>(capacity: 10);

                // Empty input returns the fixed 1.5 s fallback without sampling.
                if (lmTimes.Length == 0 || hmTimes.Length == 0) return TimeSpan.FromSeconds(1.5);

                // Sample the first N LM timestamps (N=10 is plenty — the timing offset is stable).
                int sample = Math.Min(10, Math.Min(lmTimes.Length, hmTimes.Length));
                for (int i = 0; i < sample; i++)
                {
                    var t = lmTimes[i];
                    var idx = Array.BinarySearch(hmTimes, t);
                    if (idx < 0) idx = ~idx;
                    double best = double.PositiveInfinity;

                    void Consider(int j)
                    {
                        if (j < 0 || j >= hmTimes.Length) return;
                        var dt = Math.Abs((hmTimes[j] - t).TotalSeconds);
                        if (dt < best) best = dt;
                    }
                    Consider(idx); Consider(idx - 1); Consider(idx + 1);
                    // best stays infinite only when no neighbour index is in range, which the
                    // length check above already rules out; the finiteness test guards it anyway.
                    if (double.IsFinite(best)) distances.Add(best);
                }

                // And the same for HM→LM, in case one channel lags the other strongly.
                if (distances.Count < sample)
                {
                    int sample2 = Math.Min(10 - distances.Count, Math.Min(hmTimes.Length, lmTimes.Length));
                    for (int i = 0; i < sample2; i++)
                    {
                        var t = hmTimes[i];
                        var idx = Array.BinarySearch(lmTimes, t);
                        if (idx < 0) idx = ~idx;
                        double best = double.PositiveInfinity;

                        void Consider(int j)
                        {
                            if (j < 0 || j >= lmTimes.Length) return;
                            var dt = Math.Abs((lmTimes[j] - t).TotalSeconds);
                            if (dt < best) best = dt;
                        }
                        Consider(idx); Consider(idx - 1); Consider(idx + 1);
                        if (double.IsFinite(best)) distances.Add(best);
                    }
                }

                if (distances.Count == 0) return TimeSpan.FromSeconds(1.5);

                distances.Sort();
                // Median is robust against any single outlier distance.
                double medianDist = distances[distances.Count / 2];
                // Cap = 1.25 × median (covers drift without including foreign readings).
                double cap = medianDist * 1.25;
                // A zero median (LM and HM stamped at identical instants) gives cap 0, which would
                // match nothing but exact ties; the 1.5 s fallback is used instead.
                if (!double.IsFinite(cap) || cap <= 0) return TimeSpan.FromSeconds(1.5);
                return TimeSpan.FromSeconds(cap);
            }
            catch
            {
                return TimeSpan.FromSeconds(1.5);
            }
        }

        /// <summary>
        /// Returns the middle entry of the gate list, or 0 when no gate times can be found.
        /// </summary>
        private int GetDefaultGateIndex(int lineNumber, string channel)
        {
            var availableGates = GetAvailableGates(lineNumber, channel).ToList();
            if (!availableGates.Any())
                return 0;

            // Return the middle gate for better data visualization
            return availableGates[availableGates.Count / 2];
        }

        /// <summary>
        /// Clears and rebuilds the axes and series of the given model. Station data always uses a
        /// linear distance axis; raw data uses time or distance as the setting says.
        /// </summary>
        public void PlotProfileData(int lineNumber, string channel, int gateIndex, PlotModel plotModel, bool useStationData = true)
        {
            try
            {
                // Clear existing data
                plotModel.Series.Clear();
                plotModel.Axes.Clear();

                // Explicitly set the PlotModel to the correct plot model based on channel type
                if (channel.ToUpper() == "LM")
                {
                    _activeLMPlotModel = plotModel;
                }
                else if (channel.ToUpper() == "HM")
                {
                    _activeHMPlotModel = plotModel;
                }

                // OPTIMIZED: Single pass to calculate Y-axis limits for this channel
                var (minY, maxY) = CalculateYLimitsForChannel(lineNumber, channel, useStationData);

                // Determine whether RAW plots should use DateTime X axis
                var settings = UserSettings.Instance;
                bool useDateTimeAxis = !useStationData && settings.UseRawDataDateTimeXAxis;

                // Add X-Axis: DateTime (Time) or Linear (Distance)
                if (useDateTimeAxis)
                {
                    AddDateTimeAxes(plotModel, isLM: channel.ToUpper() == "LM", minY, maxY);
                }
                else
                {
                    AddStandardAxes(plotModel, isLM: channel.ToUpper() == "LM", minY, maxY);
                }

                // Plot data based on selection criteria
                if (useStationData)
                {
                    // Station profiles are always plotted against distance here, whatever the
                    // raw-axis setting says.
                    PlotProfileFromStationData(lineNumber, channel, gateIndex, plotModel, useDateTimeAxis: false);
                }
                else
                {
                    // Pass explicit DateTime axis decision so series use x=Timestamp (UTC DateTime) when the X axis is DateTime.
                    PlotProfileFromRawData(lineNumber, channel, gateIndex, plotModel, showErrorBar: false, useDateTimeAxisOverride: useDateTimeAxis);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error plotting profile data: {ex.Message}");
            }
        }

        /// <summary>
        /// Same as the overload above, but an explicit useDateTimeAxisOverride decides the X axis
        /// for both station and raw data, and the same value is passed on to the plotting routine
        /// so points and axis agree.
        /// </summary>
        public void PlotProfileData(int lineNumber, string channel, int gateIndex, PlotModel plotModel, bool useStationData, bool? useDateTimeAxisOverride)
        {
            try
            {
                // Clear existing data
                plotModel.Series.Clear();
                plotModel.Axes.Clear();

                if (channel.ToUpper() == "LM")
                {
                    _activeLMPlotModel = plotModel;
                }
                else if (channel.ToUpper() == "HM")
                {
                    _activeHMPlotModel = plotModel;
                }

                var (minY, maxY) = CalculateYLimitsForChannel(lineNumber, channel, useStationData);

                var settings = UserSettings.Instance;
                // A null override falls back to the raw-only rule, so station data stays on
                // distance unless asked otherwise.
                bool useDateTimeAxis = useDateTimeAxisOverride ?? (!useStationData && settings.UseRawDataDateTimeXAxis);

                if (useDateTimeAxis)
                    AddDateTimeAxes(plotModel, isLM: channel.ToUpper() == "LM", minY, maxY);
                else
                    AddStandardAxes(plotModel, isLM: channel.ToUpper() == "LM", minY, maxY);

                if (useStationData)
                    PlotProfileFromStationData(lineNumber, channel, gateIndex, plotModel, useDateTimeAxis);
                else
                    PlotProfileFromRawData(lineNumber, channel, gateIndex, plotModel, showErrorBar: false, useDateTimeAxisOverride: useDateTimeAxis);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error plotting profile data (override): {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one set of series per gate index. The gateIndex argument is not used here; every
        /// gate of every record is plotted.
        /// </summary>
        private void PlotProfileFromStationData(int lineNumber, string channel, int gateIndex, PlotModel plotModel, bool useDateTimeAxis)
        {
            var stationData = (_temProjectService?.GetStationStackData(lineNumber) ?? Enumerable.Empty<StationStackData>())
                                .Where(s => double.IsFinite(s.ProfileDistance))
                                .OrderBy(s => useDateTimeAxis ? ToUtcAxisValue(s.Timestamp) : s.ProfileDistance);

            // stationData is a deferred query; Count, Any and each foreach below run the filter
            // and sort again.
            Console.WriteLine($"Found {stationData.Count()} station records for line {lineNumber}");
                    
            if (!stationData.Any())
            {
                Console.WriteLine($"No station data found for line {lineNumber}");
                return;
            }
            
            // Pre-calculate max gates to avoid repeated array access
            int maxGates = 0;
            foreach (var record in stationData)
            {
                // Despite the name, gateTimes holds the voltages of the chosen channel.
                var gateTimes = channel.ToUpper() == "LM" ? record.LM_VoltageValues : record.HM_VoltageValues;
                if (gateTimes.Length > maxGates)
                    maxGates = gateTimes.Length;
            }
            
            Console.WriteLine($"Maximum gates found for {channel}: {maxGates}");
            
            // Per-gate series, separated by sign and validity
            var positiveSeriesByGate = new Dictionary<int, ScatterSeries>();
            var negativeSeriesByGate = new Dictionary<int, ScatterSeries>();
            // With disabled data hidden these dictionaries are null; every use below checks
            // ShowDisabledData first.
            var disabledSeriesByGate = ShowDisabledData ? new Dictionary<int, ScatterSeries>() : (Dictionary<int, ScatterSeries>?)null;
            
            // Line series for connecting points - ENHANCED with error bar support
            var connectingLinesByGate = new Dictionary<int, LineSeries>();
            var errorBarsByGateValid = new Dictionary<int, LineSeries>();  // For valid data
            var errorBarsByGateInvalid = ShowDisabledData ? new Dictionary<int, LineSeries>() : (Dictionary<int, LineSeries>?)null;  // For invalid data
            
            // Process data record by record
            foreach (var record in stationData)
            {
                var gateTimes = channel.ToUpper() == "LM" ? record.LM_VoltageValues : record.HM_VoltageValues;
                var inUseFlags = channel.ToUpper() == "LM" ? record.LM_InUseFlags : record.HM_InUseFlags;
                var voltageStds = channel.ToUpper() == "LM" ? record.LM_VoltageValues_STD : record.HM_VoltageValues_STD;
                
                for (int i = 0; i < gateTimes.Length; i++)
                {
                    // Initialize series for this gate if needed - optimized minimal series per gate
                    if (!positiveSeriesByGate.ContainsKey(i))
                    {
                        positiveSeriesByGate[i] = new ScatterSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} (Positive)",
                            MarkerType = MarkerType.Circle,
                            MarkerSize = 1.5,  // Smaller for performance
                            MarkerFill = OxyColors.Red,
                            MarkerStroke = OxyColors.Red
                        };
                        negativeSeriesByGate[i] = new ScatterSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} (Negative)",
                            MarkerType = MarkerType.Circle,
                            MarkerSize = 1.5,  // Smaller for performance
                            MarkerFill = OxyColors.Blue,
                            MarkerStroke = OxyColors.Blue
                        };
                        
                        // CONDITIONAL: Only create disabled series if ShowDisabledData is true
                        if (ShowDisabledData)
                        {
                            disabledSeriesByGate[i] = new ScatterSeries 
                            { 
                                Title = $"{channel} Gate {i + 1} (Disabled)",
                                MarkerType = MarkerType.Circle,
                                MarkerSize = 1.5,  // Smaller for performance
                                MarkerFill = OxyColors.Gray,
                                MarkerStroke = OxyColors.Gray
                            };
                        }
                            
                        connectingLinesByGate[i] = new LineSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} Line",
                            Color = OxyColors.LightGray,
                            LineStyle = LineStyle.Solid,
                            StrokeThickness = 1
                        };
                        errorBarsByGateValid[i] = new LineSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} Valid Error",
                            Color = OxyColors.DarkRed,
                            StrokeThickness = 1,
                            LineStyle = LineStyle.Solid
                        };
                        
                        // CONDITIONAL: Only create disabled error bar series if ShowDisabledData is true
                        if (ShowDisabledData)
                        {
                            errorBarsByGateInvalid[i] = new LineSeries 
                            { 
                                Title = $"{channel} Gate {i + 1} Invalid Error",
                                Color = OxyColors.Gray,
                                StrokeThickness = 1,
                                LineStyle = LineStyle.Solid
                            };
                        }
                    }
                    
                    // Add data point - optimized with early validation
                    var voltage = gateTimes[i];
                    // A gate with no flag entry counts as in use. Only an explicit 1 enables a
                    // gate, so any other value disables it.
                    var isInUse = i < inUseFlags.Length ? inUseFlags[i] == 1 : true;
                    
                    // Early filter for performance - skip invalid data immediately
                    if (!double.IsFinite(voltage) || voltage == 0) continue;
                    
                    var absVoltage = Math.Abs(voltage);
                    if (absVoltage <= 0 || !double.IsFinite(absVoltage)) continue;
                    
                    // Add connecting line point
                    var xValue = useDateTimeAxis ? ToUtcAxisValue(record.Timestamp) : record.ProfileDistance;
                    // The tag on each point lets click handlers map it back to its station record
                    // and gate for enable, disable and sign flip.
                    var dataPoint = new ScatterPoint(xValue, absVoltage, AverageDataPointMarkerSize, double.NaN, new NewDataPointProperties
                    {
                        LineNumber = lineNumber,
                        StationDataIndex = record.AveragedDataId,
                        Channel = channel,
                        GateIndex = i,
                        IsRawData = false,
                        RawDataIndex = 0 // Not used for station data
                    });
                    
                    // Always add to connecting line (for visual continuity regardless of valid/invalid)
                    if (!ShowDisabledData && !isInUse)
                    {
                        // Disabled data is hidden: break the connecting line here
                        connectingLinesByGate[i].Points.Add(DataPoint.Undefined);
                    }
                    else
                    {
                        var linePoint = new DataPoint(xValue, absVoltage);
                        connectingLinesByGate[i].Points.Add(linePoint);
                        
                        // Add error bar if STD data is available
                        if (voltageStds != null && i < voltageStds.Length)
                        {
                            var voltageStd = Math.Abs(voltageStds[i]);
                            // The STD is treated as relative. Example: V=1e-6 and STD 0.1 give
                            // 1.1e-6 and about 9.09e-7, which is symmetric on a log axis and
                            // always above zero.
                            var errorAmplitudeUp = absVoltage * (1 + voltageStd);
                            var errorAmplitudeDown = absVoltage / (1 + voltageStd);  // Division ensures < voltage
                            
                            // Always create error bars for both valid and invalid data when ShowDisabledData is true
                            if (isInUse)
                            {
                                errorBarsByGateValid[i].Points.Add(new DataPoint(xValue, errorAmplitudeDown));
                                errorBarsByGateValid[i].Points.Add(new DataPoint(xValue, errorAmplitudeUp));
                                // The Undefined point after each pair makes every error bar a
                                // separate vertical segment instead of one zigzag line.
                                errorBarsByGateValid[i].Points.Add(DataPoint.Undefined);
                            }
                            else
                            {
                                // Create error bar for disabled data when ShowDisabledData is true
                                if (ShowDisabledData && errorBarsByGateInvalid != null &&
                                    errorBarsByGateInvalid.TryGetValue(i, out var errorSeries))
                                {
                                    errorSeries.Points.Add(new DataPoint(xValue, errorAmplitudeDown));
                                    errorSeries.Points.Add(new DataPoint(xValue, errorAmplitudeUp));
                                    errorSeries.Points.Add(DataPoint.Undefined);
                                }
                            }
                        }
                    }
                    
                    // Separate into appropriate series
                    if (isInUse)
                    {
                        // Valid data goes into positive/negative series
                        if (voltage < 0)
                            negativeSeriesByGate[i].Points.Add(dataPoint);
                        else
                            positiveSeriesByGate[i].Points.Add(dataPoint);
                    }
                    else
                    {
                        // Disabled data goes into disabled series
                        if (ShowDisabledData && disabledSeriesByGate != null && disabledSeriesByGate.TryGetValue(i, out var disabledSeries))
                        {
                            disabledSeries.Points.Add(dataPoint);
                        }
                    }
                }
            }
            
            // Add all series to plot model in proper order: lines first, then error bars, then scatter points
            foreach (var lineSeries in connectingLinesByGate.Values)
                plotModel.Series.Add(lineSeries);
            
            foreach (var errorSeries in errorBarsByGateValid.Values)
                plotModel.Series.Add(errorSeries);
                
            // CONDITIONAL: Only add disabled error bar series if ShowDisabledData is true
            if (ShowDisabledData && errorBarsByGateInvalid != null)
            {
                foreach (var errorSeries in errorBarsByGateInvalid.Values)
                    plotModel.Series.Add(errorSeries);
            }
                
            foreach (var series in positiveSeriesByGate.Values)
                plotModel.Series.Add(series);
                
            foreach (var series in negativeSeriesByGate.Values)
                plotModel.Series.Add(series);
                
            // CONDITIONAL: Only add disabled points series if ShowDisabledData is true
            if (ShowDisabledData && disabledSeriesByGate != null)
            {
                foreach (var series in disabledSeriesByGate.Values)
                    plotModel.Series.Add(series);
            }
                    
            // Print series info for debugging
            var totalSeries = connectingLinesByGate.Count + errorBarsByGateValid.Count + positiveSeriesByGate.Count + negativeSeriesByGate.Count;
            if (ShowDisabledData)
            {
                totalSeries += (errorBarsByGateInvalid?.Count ?? 0) + (disabledSeriesByGate?.Count ?? 0);
            }
            Console.WriteLine($"Added {totalSeries} series to plot");
        }
        
        /// <summary>
        /// Y limits cover every gate of every record on the line, including disabled gates, so
        /// switching gates or toggling flags does not rescale the axis.
        /// </summary>
        private (double minY, double maxY) CalculateYLimitsForChannel(int lineNumber, string channel, bool useStationData)
        {
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            
            try
            {
                if (useStationData)
                {
                    var stationData = _temProjectService?.GetStationStackData(lineNumber);
                    foreach (var record in stationData ?? Enumerable.Empty<StationStackData>())
                    {
                        var gateData = channel.ToUpper() == "LM" ? record.LM_VoltageValues : record.HM_VoltageValues;
                        foreach (var value in gateData)
                        {
                            // Only include valid data points for Y-axis calculation (exclude zeros and invalid values)
                            if (double.IsFinite(value) && value != 0)
                            {
                                var absVal = Math.Abs(value);
                                if (absVal > 0 && double.IsFinite(absVal))
                                {
                                    minY = Math.Min(minY, absVal);
                                    maxY = Math.Max(maxY, absVal);
                                }
                            }
                        }
                    }
                }
                else
                {
                    var rawData = _temProjectService?.GetRawStackData(lineNumber, channel);
                    foreach (var record in rawData ?? Enumerable.Empty<RawStackData>())
                    {
                        foreach (var value in record.VoltageValues)
                        {
                            // Only include valid data points for Y-axis calculation (exclude zeros and invalid values)
                            if (double.IsFinite(value) && value != 0)
                            {
                                var absVal = Math.Abs(value);
                                if (absVal > 0 && double.IsFinite(absVal))
                                {
                                    minY = Math.Min(minY, absVal);
                                    maxY = Math.Max(maxY, absVal);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calculating Y limits: {ex.Message}");
            }
            
            // Set default values if no valid data found
            if (maxY == double.MinValue || minY == double.MaxValue)
            {
                if (channel.ToUpper() == "LM")
                {
                    minY = 1e-12;
                    maxY = 1e-3;
                }
                else
                {
                    minY = 1e-17;
                    maxY = 1e-5;
                }
            }
            else
            {
                // Round bounds to decades for nice axis display
                minY = Math.Pow(10, Math.Floor(Math.Log10(minY / 1.25)));
                maxY = Math.Pow(10, Math.Ceiling(Math.Log10(maxY * 1.25)));
            }
            
            return (minY, maxY);
        }
        
        private void AddStandardAxes(PlotModel plotModel, bool isLM, double minY, double maxY)
        {
            // X Axis
            var xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "x(m)",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.Dot,
                IsAxisVisible = true
            };
            
            if (isLM)
            {
                xAxis.Title = string.Empty;
                xAxis.LabelFormatter = _ => string.Empty;
                xAxis.AxisTitleDistance = 0; // no gap when title is hidden
            }

            plotModel.Axes.Add(xAxis);
            
            // Left Y-Axis (main)
            var leftYAxis = new CustomLogarithmicAxis(1)
            {
                Position = AxisPosition.Left,
                Title = "dB/dt (V/Am⁴)",
                Minimum = minY,
                Maximum = maxY,
                MajorGridlineStyle = LineStyle.Dot,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = "0.0E+00",
                LabelFormatter = (double value) => string.Format("{0,8:0.0E+00}", value),
                AxisTitleDistance = 10 // Increased for proper label positioning and alignment
            };
            
            plotModel.Axes.Add(leftYAxis);
            
            // Right Y-Axis (hidden) for DataFit alignment
            var rightYAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = "DataFit",
                Minimum = 0,
                Maximum = 4.0,
                TitleColor = OxyColors.Transparent,
                TextColor = OxyColors.Transparent,
                TicklineColor = OxyColors.Transparent,
                AxisTitleDistance = 10,
                MajorGridlineStyle = LineStyle.Dot,
                MinorGridlineStyle = LineStyle.Dot,
                Key = "DataFitAxis",
                LabelFormatter = (double value) => string.Format("{0,1:0}", value)
            };
            
            plotModel.Axes.Add(rightYAxis);
        }

        private void AddDateTimeAxes(PlotModel plotModel, bool isLM, double minY, double maxY)
        {
            var dtAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Time (hh:mm:ss)",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.Dot,
                IsAxisVisible = true,
                StringFormat = "HH:mm:ss" // Force time-only display (no date) for LM/HM panes
            };

            if (isLM)
            {
                dtAxis.Title = string.Empty;
                dtAxis.LabelFormatter = _ => string.Empty;
                dtAxis.AxisTitleDistance = 0;
            }

            // Bind TimeZone to UTC using reflection to avoid assuming the exact namespace/type
            try
            {
                var timeZoneProp = typeof(OxyPlot.Axes.DateTimeAxis).GetProperty("TimeZone");
                if (timeZoneProp != null && timeZoneProp.CanWrite)
                {
                    timeZoneProp.SetValue(dtAxis, TimeZoneInfo.Utc);
                }
            }
            catch
            {
                // If assignment fails, continue with default.
            }
            
            // Format labels as UTC time; keep DateTime.Kind = Utc.
            if (!isLM)
                dtAxis.LabelFormatter = v =>
                {
                    var dtUtc = dtAxis.ConvertToDateTime(v);
                    // ConvertToDateTime can return an Unspecified kind; the value is relabelled as
                    // UTC instead of converted, matching how ToUtcAxisValue stores it.
                    if (dtUtc.Kind != DateTimeKind.Utc) dtUtc = DateTime.SpecifyKind(dtUtc, DateTimeKind.Utc);
                    return dtUtc.ToString("HH:mm:ss");
                };

            plotModel.Axes.Add(dtAxis);     // 👈 先加 Time

            plotModel.Axes.Add(new CustomLogarithmicAxis(1)   // 👈 再加 dB/dt
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = "dB/dt (V/Am⁴)",
                Minimum = minY,
                Maximum = maxY,
                MajorGridlineStyle = LineStyle.Dot,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = "0.0E+00",
                LabelFormatter = (double value) => string.Format("{0,8:0.0E+00}", value),
                AxisTitleDistance = 10
            });

            var rightYAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = "DataFit",
                Minimum = 0,
                Maximum = 4.0,
                TitleColor = OxyColors.Transparent,
                TextColor = OxyColors.Transparent,
                TicklineColor = OxyColors.Transparent,
                AxisTitleDistance = 10,
                MajorGridlineStyle = LineStyle.Dot,
                MinorGridlineStyle = LineStyle.Dot
            };

            plotModel.Axes.Add(rightYAxis);
        }
        
        /// <summary>
        /// Plots every gate of the raw records on the line. The gateIndex argument is not used, and
        /// error bars appear only when showErrorBar is true.
        /// </summary>
        private void PlotProfileFromRawData(int lineNumber, string channel, int gateIndex, PlotModel plotModel, bool showErrorBar = false, bool? useDateTimeAxisOverride = null)
        {
            var rawData = _temProjectService?.GetRawStackData(lineNumber, channel);
                    
            if (rawData == null || !rawData.Any())
            {
                Console.WriteLine($"No raw data found for line {lineNumber}, channel {channel}");
                return;
            }
            
            // Pre-calculate max gates to avoid repeated array access
            int maxGates = 0;
            foreach (var record in rawData)
            {
                if (record.VoltageValues.Length > maxGates)
                    maxGates = record.VoltageValues.Length;
            }
            
            Console.WriteLine($"Maximum gates found for {channel} raw data: {maxGates}");
            
            // Per-gate series, separated by sign and validity
            var positiveSeriesByGate = new Dictionary<int, ScatterSeries>();
            var negativeSeriesByGate = new Dictionary<int, ScatterSeries>();
            var disabledSeriesByGate = ShowDisabledData ? new Dictionary<int, ScatterSeries>() : (Dictionary<int, ScatterSeries>?)null;
            
            // Line series for connecting points - ENHANCED with error bar support
            var connectingLinesByGate = new Dictionary<int, LineSeries>();
            var errorBarsByGateValid = new Dictionary<int, LineSeries>();  // For valid data
            var errorBarsByGateInvalid = ShowDisabledData ? new Dictionary<int, LineSeries>() : (Dictionary<int, LineSeries>?)null;  // For invalid data
            
            // Process data record by record
            foreach (var record in rawData)
            {
                for (int i = 0; i < record.VoltageValues.Length; i++)
                {
                    // Initialize series for this gate if needed
                    if (!positiveSeriesByGate.ContainsKey(i))
                    {   
                        positiveSeriesByGate[i] = new ScatterSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} (Positive)",
                            MarkerType = MarkerType.Circle,
                            MarkerSize = RawDataPointMarkerSize,
                            MarkerFill = OxyColors.Red,
                            MarkerStroke = OxyColors.Red
                        };
                        negativeSeriesByGate[i] = new ScatterSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} (Negative)",
                            MarkerType = MarkerType.Circle,
                            MarkerSize = RawDataPointMarkerSize,
                            MarkerFill = OxyColors.Blue,
                            MarkerStroke = OxyColors.Blue
                        };

                        // CONDITIONAL: Only create disabled series if ShowDisabledData is true
                        if (ShowDisabledData)
                        {
                            disabledSeriesByGate[i] = new ScatterSeries 
                            { 
                                Title = $"{channel} Gate {i + 1} (Disabled)",
                                MarkerType = MarkerType.Circle,
                                MarkerSize = RawDataPointMarkerSize,
                                MarkerFill = OxyColors.Gray,
                                MarkerStroke = OxyColors.Gray
                            };
                        }

                        connectingLinesByGate[i] = new LineSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} Line",
                            Color = OxyColors.LightGray,
                            LineStyle = LineStyle.Solid,
                            StrokeThickness = 1
                        };
                        errorBarsByGateValid[i] = new LineSeries 
                        { 
                            Title = $"{channel} Gate {i + 1} Valid Error",
                            Color = OxyColors.DarkRed,
                            StrokeThickness = 1,
                            LineStyle = LineStyle.Solid
                        };
                        
                        // CONDITIONAL: Only create disabled error bar series if ShowDisabledData is true
                        if (ShowDisabledData)
                        {
                            errorBarsByGateInvalid[i] = new LineSeries 
                            { 
                                Title = $"{channel} Gate {i + 1} Invalid Error",
                                Color = OxyColors.Gray,
                                StrokeThickness = 1,
                                LineStyle = LineStyle.Solid
                            };
                        }
                    }
                    
                    // Add data point - optimized with early validation
                    var voltage = record.VoltageValues[i];
                    var isInUse = i < record.InUseFlag.Length ? record.InUseFlag[i] == 1 : true;
                    
                    // Early filter for performance - skip invalid data immediately
                    if (!double.IsFinite(voltage) || voltage == 0) continue;
                    
                    var absVoltage = Math.Abs(voltage);
                    if (absVoltage <= 0 || !double.IsFinite(absVoltage)) continue;
                    
                    // Determine X coordinate: use UTC DateTime when using a DateTime axis, otherwise profile distance
                    var settings = UserSettings.Instance;
                    // The setting is read for each point; callers pass the override so all points
                    // agree with the axis already built.
                    var useDateTimeAxis = useDateTimeAxisOverride ?? settings.UseRawDataDateTimeXAxis;
                    var xValue = useDateTimeAxis ? ToUtcAxisValue(record.Timestamp) : record.ProfileDistance;

                    // Create scatter point with data properties
                    var dataPoint = new ScatterPoint(xValue, absVoltage, RawDataPointMarkerSize, double.NaN, new NewDataPointProperties
                    {
                        LineNumber = lineNumber,
                        StationDataIndex = 0, // Not applicable for raw data
                        Channel = channel,
                        GateIndex = i,
                        IsRawData = true,
                        RawDataIndex = record.RawDataId,
                        Timestamp = record.Timestamp
                    });
                    
                    // Always add to connecting line (for visual continuity regardless of valid/invalid)
                    if (!ShowDisabledData && !isInUse)
                    {
                        // Disabled data is hidden: break the connecting line here
                        connectingLinesByGate[i].Points.Add(DataPoint.Undefined);
                    }
                    else
                    {
                        // Consistent coordinate space for connecting line points
                        var linePoint = new DataPoint(xValue, absVoltage);
                        connectingLinesByGate[i].Points.Add(linePoint);
                        
                        // Add error bars if STD data is available and showErrorBar is true
                        if (showErrorBar && record.VoltageValuesSTD != null && i < record.VoltageValuesSTD.Length)
                        {
                            var voltageStd = Math.Abs(record.VoltageValuesSTD[i]);
                            var errorAmplitudeUp = absVoltage * (1 + voltageStd);
                            var errorAmplitudeDown = absVoltage / (1 + voltageStd);  // Division ensures < voltage
                            
                            // Always create error bars for both valid and invalid data when ShowDisabledData is true
                            if (isInUse)
                            {
                                errorBarsByGateValid[i].Points.Add(new DataPoint(xValue, errorAmplitudeDown));
                                errorBarsByGateValid[i].Points.Add(new DataPoint(xValue, errorAmplitudeUp));
                                errorBarsByGateValid[i].Points.Add(DataPoint.Undefined);
                            }
                            else
                            {
                                // Create error bar for disabled data when ShowDisabledData is true
                                if (ShowDisabledData && errorBarsByGateInvalid != null && 
                                    errorBarsByGateInvalid.TryGetValue(i, out var errorSeries))
                                {
                                    errorSeries.Points.Add(new DataPoint(xValue, errorAmplitudeDown));
                                    errorSeries.Points.Add(new DataPoint(xValue, errorAmplitudeUp));
                                    errorSeries.Points.Add(DataPoint.Undefined);
                                }
                            }
                        }
                    }
                    
                    // Separate into appropriate series based on validity and sign
                    if (isInUse)
                    {
                        // Valid data goes into positive/negative series
                        if (voltage < 0)
                            negativeSeriesByGate[i].Points.Add(dataPoint);
                        else
                            positiveSeriesByGate[i].Points.Add(dataPoint);
                    }
                    else
                    {
                        // Disabled data goes into disabled series
                        if (ShowDisabledData && disabledSeriesByGate != null)
                            disabledSeriesByGate[i].Points.Add(dataPoint);
                    }
                }
            }
            
            // Add all series to plot model in proper order: lines first, then error bars, then scatter points
            foreach (var lineSeries in connectingLinesByGate.Values)
                plotModel.Series.Add(lineSeries);
            
            // Add error bars only if showErrorBar is true
            if (showErrorBar)
            {
                foreach (var errorSeries in errorBarsByGateValid.Values)
                    plotModel.Series.Add(errorSeries);
                    
                // Add disabled error bar series if ShowDisabledData is true
                if (ShowDisabledData && errorBarsByGateInvalid != null)
                {
                    foreach (var errorSeries in errorBarsByGateInvalid.Values)
                        plotModel.Series.Add(errorSeries);
                }
            }
                
            foreach (var series in positiveSeriesByGate.Values)
                plotModel.Series.Add(series);
                
            foreach (var series in negativeSeriesByGate.Values)
                plotModel.Series.Add(series);
                
            // CONDITIONAL: Only add disabled points series if ShowDisabledData is true
            if (ShowDisabledData && disabledSeriesByGate != null)
            {
                foreach (var series in disabledSeriesByGate.Values)
                    plotModel.Series.Add(series);
            }
                    
            // Print series info for debugging - MATCH GENERATION LOGIC EXACTLY
            var totalSeries = connectingLinesByGate.Count;
            if (showErrorBar)
            {
                totalSeries += errorBarsByGateValid.Count;
            }
            totalSeries += positiveSeriesByGate.Count + negativeSeriesByGate.Count;
            if (showErrorBar && ShowDisabledData)
            {
                totalSeries += (errorBarsByGateInvalid?.Count ?? 0);
            }
            if (ShowDisabledData)
            {
                totalSeries += (disabledSeriesByGate?.Count ?? 0);
            }
            Console.WriteLine($"Added {totalSeries} raw data series to plot");
        }
        
        public void PlotSoundingData(int lineNumber, long DataRecordId, PlotModel plotModel, bool useStationData = true, bool showRhoa = false)
        {
            try
            {
                // DataRecordId means an AveragedDataId in station mode and a RawDataId in raw
                // mode.
                if (useStationData)
                {
                    PlotSoundingFromStationData(lineNumber, DataRecordId, plotModel, showRhoa);
                }
                else
                {
                    PlotSoundingFromRawData(lineNumber, DataRecordId, plotModel, showRhoa);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error plotting sounding data: {ex.Message}");
            }
        }
        
        private void PlotSoundingFromStationData(int lineNumber, long AveragedDataId, PlotModel plotModel, bool showRhoa = false)
        {
            var stationData = _temProjectService?.GetStationStackData(lineNumber)?
                .FirstOrDefault(s => s.AveragedDataId == AveragedDataId);
                    
            if (stationData == null)
            {
                Console.WriteLine($"No station data found for line {lineNumber}, station {AveragedDataId}");
                return;
            }
            
            // Plot LM data if available
            if (stationData.LM_VoltageValues?.Any() == true && stationData.LM_VoltageValues.Any(v => double.IsFinite(v) && v != 0))
            {
                // The gate centre times give the X values of the sounding. Without specs they come
                // back empty and CreateSoundingPlotSeries draws nothing.
                var lmGateTimes = GetGateCentreTimes("LM", stationData.RxTxSpecsId, lineNumber);
                var lmVoltageValues = stationData.LM_VoltageValues;
                bool plotLM = true;
                
                // Convert to Rhoa if requested
                if (showRhoa)
                {
                    // Zeros and non-finite values become NaN before the Rhoa conversion, so they
                    // are not converted as real readings; NaN results are dropped later by the
                    // finiteness check.
                    var absValues = stationData.LM_VoltageValues.Select(v => double.IsFinite(v) && v != 0 ? Math.Abs(v) : double.NaN).ToArray();
                    var gateTimes = lmGateTimes;
                    if (absValues.Any(v => double.IsFinite(v)))
                    {
                        lmVoltageValues = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absValues, gateTimes).Item1;
                    }
                    else
                    {
                        Console.WriteLine($"No valid LM data for Rhoa conversion - skipping LM plot");
                        plotLM = false; // Skip to HM plotting
                    }
                }
                
                if (plotLM)
                    CreateSoundingPlotSeries(plotModel, lmVoltageValues, stationData.LM_InUseFlags, 
                                            lmGateTimes, "LM", OxyColors.Red, lineNumber, stationData.AveragedDataId, "LM", false, markerSize: 2.0, voltageStdValues: stationData.LM_VoltageValues_STD);
            }
            
            // Plot HM data if available
            if (stationData.HM_VoltageValues?.Any() == true && stationData.HM_VoltageValues.Any(v => double.IsFinite(v) && v != 0))
            {
                var hmGateTimes = GetGateCentreTimes("HM", stationData.RxTxSpecsId, lineNumber);
                var hmVoltageValues = stationData.HM_VoltageValues;
                
                // Convert to Rhoa if requested
                if (showRhoa)
                {
                    var absValues = stationData.HM_VoltageValues.Select(v => double.IsFinite(v) && v != 0 ? Math.Abs(v) : double.NaN).ToArray();
                    var gateTimes = hmGateTimes;
                    if (absValues.Any(v => double.IsFinite(v)))
                    {
                        hmVoltageValues = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absValues, gateTimes).Item1;
                    }
                    else
                    {
                        Console.WriteLine($"No valid HM data for Rhoa conversion - skipping HM plot");
                        // This return ends the method before the axes are configured at the
                        // bottom; the axis call is skipped on this path.
                        return;
                    }
                }
                
                CreateSoundingPlotSeries(plotModel, hmVoltageValues, stationData.HM_InUseFlags, 
                                        hmGateTimes, "HM", OxyColors.Red, lineNumber, stationData.AveragedDataId, "HM", false, markerSize: 2.0, voltageStdValues: stationData.HM_VoltageValues_STD);
            }
            
            // Configure legacy sounding axes to match the modern version exactly
            ConfigureLegacySoundingAxes(plotModel, showRhoa);
        }
        
        private void PlotSoundingFromRawData(int lineNumber, long _rawdatid, PlotModel plotModel, bool showRhoa = false)
        {
            var rawDataLM = _temProjectService?.GetRawStackData(lineNumber, "LM")
                .Where(r => r.RawDataId == _rawdatid)?.ToList();
                
            var rawDataHM = _temProjectService?.GetRawStackData(lineNumber, "HM")
                .Where(r => r.RawDataId == _rawdatid)?.ToList();
                    
            if ((rawDataLM == null || !rawDataLM.Any()) && (rawDataHM == null || !rawDataHM.Any()))
            {
                Console.WriteLine($"No raw data found for line {lineNumber}, station {_rawdatid}");
                return;
            }
            
            // Plot LM raw data points
            foreach (var record in rawDataLM ?? Enumerable.Empty<RawStackData>())
            {
                if (!record.VoltageValues.Any(v => double.IsFinite(v) && v != 0))
                {
                    Console.WriteLine($"Skipping LM measurement {record.Timestamp:HHmm} - no valid voltage values");
                    continue;
                }
                    
                // Gate times come from the record's own specs id, then its line, then any specs,
                // in the order set by GetGateCentreTimes.
                var lmGateTimes = GetGateCentreTimes("LM", record.RxTxSpecsId, record.LineNumber);
                var lmVoltageValues = record.VoltageValues;
                
                // Convert to Rhoa if requested
                if (showRhoa)
                {
                    var absValues = record.VoltageValues.Select(v => double.IsFinite(v) && v != 0 ? Math.Abs(v) : double.NaN).ToArray();
                    var gateTimes = lmGateTimes;
                    if (absValues.Any(v => double.IsFinite(v)))
                    {
                        lmVoltageValues = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absValues, gateTimes).Item1;
                    }
                    else
                    {
                        Console.WriteLine($"No valid LM data for Rhoa conversion in measurement {record.Timestamp:HHmm} - skipping");
                        continue;
                    }
                }
                
                CreateSoundingPlotSeries(plotModel, lmVoltageValues, record.InUseFlag, 
                                        lmGateTimes, $"LM-{record.Timestamp:HHmm}", OxyColors.Red, lineNumber, record.RawDataId, "LM", true, timestamp: record.Timestamp, voltageStdValues: record.VoltageValuesSTD);
            }
            
            // Plot HM raw data points
            foreach (var record in rawDataHM ?? Enumerable.Empty<RawStackData>())
            {
                if (!record.VoltageValues.Any(v => double.IsFinite(v) && v != 0))
                {
                    Console.WriteLine($"Skipping HM measurement {record.Timestamp:HHmm} - no valid voltage values");
                    continue;
                }
                    
                var hmGateTimes = GetGateCentreTimes("HM", record.RxTxSpecsId, record.LineNumber);
                var hmVoltageValues = record.VoltageValues;
                
                // Convert to Rhoa if requested
                if (showRhoa)
                {
                    var absValues = record.VoltageValues.Select(v => double.IsFinite(v) && v != 0 ? Math.Abs(v) : double.NaN).ToArray();
                    var gateTimes = hmGateTimes;
                    if (absValues.Any(v => double.IsFinite(v)))
                    {
                        hmVoltageValues = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absValues, gateTimes).Item1;
                    }
                    else
                    {
                        Console.WriteLine($"No valid HM data for Rhoa conversion in measurement {record.Timestamp:HHmm} - skipping");
                        continue;
                    }
                }
                
                CreateSoundingPlotSeries(plotModel, hmVoltageValues, record.InUseFlag, 
                                        hmGateTimes, $"HM-{record.Timestamp:HHmm}", OxyColors.Red, lineNumber, record.RawDataId, "HM", true, timestamp: record.Timestamp, voltageStdValues: record.VoltageValuesSTD);
            }
            
            // Configure legacy sounding axes to match the modern version exactly
            ConfigureLegacySoundingAxes(plotModel, showRhoa);
        }
        
        private void PlotSoundingFromRawDataById(int lineNumber, long rawDataId, PlotModel plotModel, bool showRhoa = false)
        {
            // Get the specific raw data record by its ID
            var rawData = _temProjectService?.GetRawById(rawDataId);
                    
            if (rawData == null)
            {
                Console.WriteLine($"No raw data found for line {lineNumber}, raw data ID {rawDataId}");
                return;
            }
            
            var gateTimes = GetGateCentreTimes(rawData.Channel, rawData.RxTxSpecsId, rawData.LineNumber);
            var voltageValues = rawData.VoltageValues;
            
            // Convert to Rhoa if requested
            if (showRhoa)
            {
                // Unlike the other paths, zeros are not replaced with NaN before the Rhoa
                // conversion here.
                var absValues = rawData.VoltageValues.Select(v => Math.Abs(v)).ToArray();
                var gateTimes2 = gateTimes;
                voltageValues = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absValues, gateTimes2).Item1;
            }

            var seriesName = $"{rawData.Channel}-{rawData.StationId}-{rawData.Timestamp:HHmm}";
            // Both channels get the same colour, so LM and HM raw curves are told apart only by
            // their series titles.
            var seriesColor = rawData.Channel == "LM" ? OxyColors.OrangeRed : OxyColors.OrangeRed;
            
            CreateSoundingPlotSeries(plotModel, voltageValues, rawData.InUseFlag, 
                                    gateTimes, seriesName, seriesColor, lineNumber, rawData.RawDataId, rawData.Channel, true, timestamp: rawData.Timestamp, voltageStdValues: rawData.VoltageValuesSTD);
            
            // Configure legacy sounding axes to match the modern version exactly
            if (!plotModel.Axes.Any())
            {
                ConfigureLegacySoundingAxes(plotModel, showRhoa);
            }
        }
        
        private void PlotSoundingFromMultipleRawDataIds(int lineNumber, HashSet<long> rawDataIds, PlotModel plotModel, bool showRhoa = false)
        {
            if (!rawDataIds.Any()) return;
            
            // Get all raw data records from the selected data points
            var rawDataRecords = _temProjectService?.GetRawByIds(rawDataIds) ?? new List<RawStackData>();

            if (rawDataRecords.Count == 0)
            {
                Console.WriteLine($"No matching raw data found for selected IDs on line {lineNumber}");
                return;
            }

            Console.WriteLine($"Plotting {rawDataRecords.Count} raw data records from {rawDataIds.Count} selected IDs");
            
            // Configure legacy sounding axes to match the modern version exactly
            if (!plotModel.Axes.Any())
            {
                ConfigureLegacySoundingAxes(plotModel, showRhoa);
            }
            
            // Flatten all selected records - no grouping needed!
            foreach (var record in rawDataRecords)
            {
                var gateTimes = GetGateCentreTimes(record.Channel, record.RxTxSpecsId, record.LineNumber);
                var voltageValues = record.VoltageValues;
                
                // Convert to Rhoa if requested
                if (showRhoa)
                {
                    var absValues = record.VoltageValues.Select(v => Math.Abs(v)).ToArray();
                    var gateTimes2 = gateTimes;
                    voltageValues = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absValues, gateTimes2).Item1;
                }

                var seriesName = $"{record.Channel}-{record.StationId}-{record.Timestamp:HHmm}";
                var seriesColor = record.Channel == "LM" ? OxyColors.OrangeRed : OxyColors.OrangeRed;
                
                CreateSoundingPlotSeries(plotModel, voltageValues, record.InUseFlag, 
                                        gateTimes, seriesName, seriesColor, lineNumber, record.RawDataId, record.Channel, true, timestamp: record.Timestamp, voltageStdValues: record.VoltageValuesSTD);
            }
        }

        
        /// <summary>
        /// Splits one decay into positive, negative and disabled markers, plus connecting lines and
        /// error bars. Points beyond the shorter of the voltage and gate-time arrays are dropped.
        /// </summary>
        private void CreateSoundingPlotSeries(PlotModel plotModel, double[] voltageValues, int[] inUseFlags, 
            double[] gateTimes, string seriesName, OxyColor color, int lineNumber, long stationId, string channel, bool isRawData, double markerSize = SoundingDataPointMarkerSize, DateTime? timestamp = null, double[]? voltageStdValues = null)
        {
            if (gateTimes == null || gateTimes.Length == 0)
            {
                Console.WriteLine($"No gate times available for {seriesName}");
                return;
            }
            
            // Create series with standard markers but DISABLE tracker to avoid double tooltips
            // Let the mouse handler provide the only tooltip via nearest point detection
            var scatterSeries = new ScatterSeries
            {
                Title = $"{seriesName} Positive",
                MarkerType = MarkerType.Circle,
                MarkerSize = markerSize,  // Standard size for legacy sounding plots
                MarkerFill = OxyColors.Red,  // Positive polarity
                MarkerStroke = OxyColors.Red
                // No TrackerFormatString to avoid OxyPlot default tracker
            };
            
            var negativeScatterSeries = new ScatterSeries
            {
                Title = $"{seriesName} Negative",
                MarkerType = MarkerType.Circle,
                MarkerSize = markerSize,  // Standard size for legacy sounding plots
                MarkerFill = OxyColors.Blue,  // Negative polarity
                MarkerStroke = OxyColors.Blue
                // No TrackerFormatString to avoid OxyPlot default tracker
            };
            
            // CONDITIONAL: Only create disabled series if ShowDisabledData is true
            ScatterSeries? disabledScatterSeries = ShowDisabledData ? new ScatterSeries
            {
                Title = $"{seriesName} Disabled",
                MarkerType = MarkerType.Circle,
                MarkerSize = markerSize,  // Standard size for legacy sounding plots
                MarkerFill = OxyColors.Gray,  // Disabled data
                MarkerStroke = OxyColors.Gray
                // No TrackerFormatString to avoid OxyPlot default tracker
            } : null;
            
            // Create thin light-gray line connecting the sounding points
            var lineSeries = new LineSeries
            {
                Title = $"{seriesName} Line",
                Color = OxyColors.LightGray,
                LineStyle = LineStyle.Solid,
                StrokeThickness = 0.5 
            };

            // Create line series for valid voltage errors
            var errorBarsValid = new LineSeries
            {
                Title = $"{seriesName} Valid Error",
                Color = color,
                StrokeThickness = 1,        
                LineStyle = LineStyle.Solid
            };
            
            // Create disabled error bar series (CONDITIONAL)
            LineSeries? errorBarsDisabled = ShowDisabledData ? new LineSeries
            {
                Title = $"{seriesName} Invalid Error",
                Color = OxyColors.Gray,
                StrokeThickness = 1,        
                LineStyle = LineStyle.Solid
            } : null;
            
            // Plot sounding points for raw and station data
            var minCount = Math.Min(voltageValues.Length, gateTimes.Length);
            
            // Example: 30 voltages with 28 gate times plot gates 0 to 27; the last two voltages
            // have no time and are dropped.
            for (int i = 0; i < minCount; i++)
            {
                var voltage = voltageValues[i];
                var gateTime = gateTimes[i];
                var isInUse = i < inUseFlags.Length ? inUseFlags[i] == 1 : true;
                
                // A gate time at or below zero cannot sit on the log time axis, so that gate is
                // skipped.
                if (!double.IsFinite(voltage) || gateTime <= 0) continue;
                
                var absVoltage = Math.Abs(voltage);
                if (!double.IsFinite(absVoltage) || absVoltage <= 0) continue;
                
                // Create data point with metadata for tooltip system
                var dataPoint = new ScatterPoint(gateTime, absVoltage, double.NaN, double.NaN, new NewDataPointProperties 
                {
                    LineNumber = lineNumber,
                    StationDataIndex = GetStationDataIndexForSounding(lineNumber, stationId, isRawData),  // Convert RawDataId to StationDataIndex for sounding plots
                    Channel = channel,
                    GateIndex = i,
                    IsRawData = isRawData,
                    RawDataIndex = isRawData ? stationId : 0,
                    Timestamp = timestamp
                });
                

                if (!ShowDisabledData && !isInUse)
                {
                    // Disabled data is hidden: break the connecting line here
                    lineSeries.Points.Add(DataPoint.Undefined);
                    
                }
                else
                {
                    lineSeries.Points.Add(new DataPoint(gateTime, absVoltage));
                    
                    // Add error bars if STD data is available
                    if (voltageStdValues != null && i < voltageStdValues.Length)
                    {
                        var voltageStd = Math.Abs(voltageStdValues[i]);
                        var errorAmplitudeUp = absVoltage * (1 + voltageStd);
                        var errorAmplitudeDown = absVoltage / (1 + voltageStd);  // Division ensures < voltage
                        
                        if (isInUse)
                        {
                            // Valid data error bars
                            errorBarsValid.Points.Add(new DataPoint(gateTime, errorAmplitudeDown));
                            errorBarsValid.Points.Add(new DataPoint(gateTime, errorAmplitudeUp));
                            errorBarsValid.Points.Add(DataPoint.Undefined);
                        }
                        else
                        {
                            if (ShowDisabledData && errorBarsDisabled != null)
                            {
                                // Disabled data error bars
                                errorBarsDisabled.Points.Add(new DataPoint(gateTime, errorAmplitudeDown));
                                errorBarsDisabled.Points.Add(new DataPoint(gateTime, errorAmplitudeUp));
                                errorBarsDisabled.Points.Add(DataPoint.Undefined);
                            }
                        }
                    }
                }
                
                // Separate points based on InUseFlag and sign
                if (isInUse)
                {
                    // Valid data points - separate by positive/negative polarity
                    if (voltage < 0)
                    {
                        negativeScatterSeries.Points.Add(dataPoint);
                    }
                    else
                    {
                        scatterSeries.Points.Add(dataPoint);
                    }
                }
                else
                {
                    // Disabled data points (CONDITIONAL - no distinction between positive/negative)
                    if (ShowDisabledData && disabledScatterSeries != null)
                    {
                        disabledScatterSeries.Points.Add(dataPoint);
                    }
                }
            }
            
            // Add series to plot model with correct sequence:
            
            // 1. Line series first (bottom layer)
            if (lineSeries.Points.Any())
            {
                plotModel.Series.Add(lineSeries);
            }
            
            // 2. Error bars second (middle layer)
            if (errorBarsValid.Points.Any())
            {
                plotModel.Series.Add(errorBarsValid);
            }
            
            if (ShowDisabledData && errorBarsDisabled != null && errorBarsDisabled.Points.Any())
            {
                plotModel.Series.Add(errorBarsDisabled);
            }
            
            // 3. Scatter points last (top layer)
            if (scatterSeries.Points.Any())
            {
                plotModel.Series.Add(scatterSeries);
            }
            
            if (negativeScatterSeries.Points.Any())
            {
                plotModel.Series.Add(negativeScatterSeries);
            }

            if (ShowDisabledData && disabledScatterSeries != null && disabledScatterSeries.Points.Any())
            {
                plotModel.Series.Add(disabledScatterSeries);
            }
        }
        
        /// <summary>
        /// Convert a DateTime to an OxyPlot DateTimeAxis double.
        /// Ensures we never mis-treat Unspecified by forcing UTC kind first.
        /// </summary>
        private static double ToUtcAxisValue(DateTime dt)
        {
            if (dt.Kind != DateTimeKind.Utc)
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            // Values are converted with the UTC kind forced first, so an Unspecified or Local
            // timestamp is relabelled rather than shifted by the machine's offset. Every DateTime
            // X value (station, raw, aux) goes through here, so all panes share one time base.
            return OxyPlot.Axes.DateTimeAxis.ToDouble(dt);
        }

        /// <summary>
        /// The specs are chosen in this order: the override, then the record's RxTxSpecsId, then
        /// the line, then any specs in the database. With none found it returns an empty array.
        /// </summary>
        private double[] GetGateCentreTimes(string channel, long? rxTxSpecsId = null, int? lineNumber = null, RxTxSpecs? rxTxSpecsOverride = null)
        {
            RxTxSpecs? rxTxSpecs = rxTxSpecsOverride;

            // If no user-specified specs, try to get from database using proper priority hierarchy
            if (rxTxSpecs == null && rxTxSpecsId.HasValue && rxTxSpecsId.Value > 0)
            {
                // PRIORITY 1: Use RxTxSpecsId from RawData or StationStackData tables (most reliable)
                rxTxSpecs = _temProjectService?.GetRxTxSpecsById(rxTxSpecsId.Value)?.RxTxSpecs;
            }
            
            if (rxTxSpecs == null && lineNumber.HasValue)
            {
                // PRIORITY 2: Fallback to line-specific lookup
                // This is the secondary fallback if RxTxSpecsId lookup failed
                rxTxSpecs = _temProjectService?.GetRxTxSpecs(lineNumber)?.RxTxSpecs;
            }
            
            if (rxTxSpecs == null)
            {
                // PRIORITY 3: Final fallback to any available specs in the database
                // This is the last fallback if both above failed
                rxTxSpecs = _temProjectService?.GetRxTxSpecs(null)?.RxTxSpecs;
            }
            
            if (rxTxSpecs == null)
                return Array.Empty<double>();
                
            // The ToUpper match accepts any letter case. An unknown channel, or specs with no
            // times for the channel, gives an empty array.
            return channel.ToUpper() switch
            {
                "LM" => rxTxSpecs.LM_GateCentreTime ?? Array.Empty<double>(),
                "HM" => rxTxSpecs.HM_GateCentreTime ?? Array.Empty<double>(),
                _ => Array.Empty<double>()
            };
        }
        
        /// <summary>
        /// Returns the X extent with 5 units of padding. With no data it gives (-5, 105), and on an
        /// exception it gives (0, 100) with no padding.
        /// </summary>
        private (double minX, double maxX) CalculateXLimitsForLine(int lineNumber, bool useStationData)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            
            try
            {
                var settings = UserSettings.Instance;
                var useDateTimeAxis = !useStationData && settings.UseRawDataDateTimeXAxis;

                if (useStationData)
                {
                    var stationData = _temProjectService?.GetStationStackData(lineNumber);
                    if (stationData != null && stationData.Any())
                    {
                        foreach (var record in stationData ?? Enumerable.Empty<StationStackData>())
                        {
                            if (double.IsFinite(record.ProfileDistance))
                            {
                                minX = Math.Min(minX, record.ProfileDistance);
                                maxX = Math.Max(maxX, record.ProfileDistance);
                            }
                        }
                    }
                }
                else
                {
                    var rawData = _temProjectService?.GetRawStackData(lineNumber);
                    if (rawData != null && rawData.Any())
                    {
                        if (useDateTimeAxis)
                        {
                            foreach (var record in rawData ?? Enumerable.Empty<RawStackData>())
                            {
                                var t = ToUtcAxisValue(record.Timestamp);
                                minX = Math.Min(minX, t);
                                maxX = Math.Max(maxX, t);
                            }
                        }
                        else
                        {
                            foreach (var record in rawData ?? Enumerable.Empty<RawStackData>())
                            {
                                if (double.IsFinite(record.ProfileDistance))
                                {
                                    minX = Math.Min(minX, record.ProfileDistance);
                                    maxX = Math.Max(maxX, record.ProfileDistance);
                                }
                            }
                        }
                    }
                }
                
                // Set reasonable defaults if no data
                if (maxX == double.MinValue || minX == double.MaxValue)
                {
                    minX = 0;
                    maxX = 100;
                }
                
                // Add some padding
                minX -= 5;
                maxX += 5;
                
                return (minX, maxX);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calculating X limits: {ex.Message}");
                return (0, 100);
            }
        }
        
        private void ConfigureProfileAxes(PlotModel plotModel)
        {
            // Configure X-Axis
            var xAxis = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (xAxis == null)
            {
                xAxis = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = "Profile Distance (m)"
                };
                plotModel.Axes.Add(xAxis);
            }
            
            // Configure Y-Axis with logarithmic scaling
            var yAxis = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
            if (yAxis == null)
            {
                yAxis = new LogarithmicAxis
                {
                    Position = AxisPosition.Left,
                    Title = "Voltage (V)",
                    Base = 10
                };
                plotModel.Axes.Add(yAxis);
            }
        }
        
        /// <summary>
        /// Replaces every axis on the model with a log time axis and a log dB/dt or Rhoa axis, with
        /// limits taken from the user's settings.
        /// </summary>
        private void ConfigureLegacySoundingAxes(PlotModel plotModel, bool useRhoa)
        {
            // Get UserSettings instance for axis limits
            var settings = UserSettings.Instance;
            
            // Clear existing axes
            plotModel.Axes.Clear();
            
            // X-Axis: Always Time (logarithmic) for sounding plots - keep fixed
            plotModel.Axes.Add(new CustomLogarithmicAxis(1)
            {
                Position = AxisPosition.Bottom,
                Title = "Time (s)",
                Minimum = settings.Voltage_Plot_AxisSettings.XAxisMin, // Use preferred settings here
                Maximum = settings.Voltage_Plot_AxisSettings.XAxisMax, // Use preferred settings here
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = "0e00",
                MajorStep = 1,
                MinorStep = 0.1
            });
            
            // Y-Axis: Adaptive based on plot type (dB/dt or Rhoa)
            if (useRhoa)
            {
                plotModel.Axes.Add(new CustomLogarithmicAxis(1)
                {
                    Position = AxisPosition.Left,
                    Title = "ρₐ (Ω·m)",
                    Minimum = settings.Rhoa_Plot_AxisSettings.YAxisMin,  // Rhoa specific - Use preferred settings here
                    Maximum = settings.Rhoa_Plot_AxisSettings.YAxisMax,  // Rhoa specific - Use preferred settings here
                    MajorGridlineStyle = LineStyle.None,
                    MinorGridlineStyle = LineStyle.Dot,
                    UseSuperExponentialFormat = false
                });
            }
            else
            {
                plotModel.Axes.Add(new CustomLogarithmicAxis(1)
                {
                    Position = AxisPosition.Left,
                    Title = "dB/dt (V/Am⁴)",
                    Minimum = settings.Voltage_Plot_AxisSettings.YAxisMin,  // dB/dt specific - Use preferred settings here
                    Maximum = settings.Voltage_Plot_AxisSettings.YAxisMax,  // dB/dt specific - Use preferred settings here
                    MajorGridlineStyle = LineStyle.None,
                    MinorGridlineStyle = LineStyle.Dot,
                    UseSuperExponentialFormat = false,
                    StringFormat = "0e00"
                });
            }
        }

        // Helper methods to provide data to UI controls
        public IEnumerable<int> GetAvailableLines()
        {
            return _temProjectService?.SurveyLines?.Select(l => l.LineNumber).OrderBy(l => l) ?? Enumerable.Empty<int>();
        }
        
        public IEnumerable<string> GetAvailableStations(int lineNumber)
        {
            return _temProjectService?.GetStationStackData(lineNumber).Select(s => s.StationId).Distinct().OrderBy(s => s) ?? Enumerable.Empty<string>();
        }
        
        /// <summary>
        /// Gate indices come from the length of the gate-time array, so a line with data but no
        /// specs gets no gates, and the default gate falls to 0.
        /// </summary>
        public IEnumerable<int> GetAvailableGates(int lineNumber, string channel)
        {
            // Prefer the RxTxSpecsId stamped on actual data rows for this line
            // (station rows first, then raw rows).
            long? rxTxSpecsId = _temProjectService?.StationStackData?
                .FirstOrDefault(s => s.LineNumber == lineNumber && s.RxTxSpecsId.HasValue && s.RxTxSpecsId > 0)
                ?.RxTxSpecsId
                ?? _temProjectService?.RawStackData?
                .FirstOrDefault(r => r.LineNumber == lineNumber && r.RxTxSpecsId.HasValue && r.RxTxSpecsId > 0)
                ?.RxTxSpecsId;
            
            // PRIORITY 1: Use RxTxSpecsId from data row — most reliable
            // PRIORITY 2: Fallback to line-specific lookup
            // PRIORITY 3: Final fallback to any available specs
            var gateTimes = GetGateCentreTimes(channel, rxTxSpecsId, lineNumber);
            
            return gateTimes?.Select((_, index) => index) ?? Enumerable.Empty<int>();
        }

        // Enhanced Decay Plot Methods - For individual data point/station clicking

        // Plotting methods for the new enhanced decay plot system
        public void PlotVoltageDataForPane(int lineNumber, string channel, PlotView plotView, 
            bool useStationData, bool useDateTimeAxisForRaw)
        {
            var title = useStationData ? $"{channel.ToUpper()} Average Data" : $"{channel.ToUpper()} Raw Data";
            var plotModel = new PlotModel
            {
                Title = ShowDisabledData 
                    ? $"{title} - Line {lineNumber} (Red = Positive, Blue = Negative, Gray = Disabled)"
                    : $"{title} - Line {lineNumber} (Red = Positive, Blue = Negative)",
                TitleFontSize = 12,
                TitlePadding = 2,
                Background = OxyColors.White
            };
            PlottingService.ApplySharedLayout(plotModel);

            var gateIndex = GetDefaultGateIndex(lineNumber, channel);
            
            if (useStationData)
            {
                PlotProfileData(lineNumber, channel, gateIndex, plotModel, true, useDateTimeAxisForRaw);
            }
            else
            {
                PlotProfileData(lineNumber, channel, gateIndex, plotModel, false, useDateTimeAxisForRaw);
            }

            plotView.Model = plotModel;
            plotView.InvalidatePlot(true);
            
            // Store plot model and line number for synchronization
            if (channel.Equals("LM", StringComparison.OrdinalIgnoreCase))
            {
                _activeLMPlotModel = plotModel;
                _activeLMLineNumber = lineNumber;
                RegisterActivePlot(lineNumber, "LM-" + (useStationData ? "avg" : "raw"), plotModel);
            }
            else if (channel.Equals("HM", StringComparison.OrdinalIgnoreCase))
            {
                _activeHMPlotModel = plotModel;
                _activeHMLineNumber = lineNumber;
                RegisterActivePlot(lineNumber, "HM-" + (useStationData ? "avg" : "raw"), plotModel);
            }
            
            // Ensure active line number is set for proper synchronization
            _activeSyncLineNumber = lineNumber;
            SyncAllPlotsXAxis();
        }

        public void PlotAuxForLine(int lineNumber, PlotView modelPlotView,
            bool showLMCurrent, bool showHMCurrent, bool showVoltageIn, bool showVoltageOut,
            bool showGpsSpeed, bool showTxRxDistance, bool showGpsElevation, AuxSeriesColors? colors = null)
        {
            // GPS elevation: prefer localized UTM Z. Fall back to raw GPS only when UTM Z is missing.
            double? SelectElevation(RawStackData r) =>
                double.IsFinite(r.UtmZ) ? r.UtmZ :
                (r.Elevation is double e1 && double.IsFinite(e1)) ? e1 :
                (r.AuxGpsElevation is double e2 && double.IsFinite(e2)) ? e2 :
                null;

            // Use a DateTime X-axis when an LM/HM pane of this line uses one
            bool LmHmUseDateTimeAxis()
            {
                foreach (var kvp in _activePlots)
                {
                    if (kvp.Key.Line != lineNumber || kvp.Value == null)
                        continue;

                    var role = kvp.Key.Role;
                    // Substring matching covers both the avg and raw roles of each channel.
                    if (role.Contains("LM") || role.Contains("HM"))
                    {
                        var bottomAxis = kvp.Value.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                        if (bottomAxis is DateTimeAxis)
                            return true;
                    }
                }

                bool lmUsesDateTime = _activeLMLineNumber == lineNumber &&
                    _activeLMPlotModel?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom) is DateTimeAxis;
                bool hmUsesDateTime = _activeHMLineNumber == lineNumber &&
                    _activeHMPlotModel?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom) is DateTimeAxis;
                return lmUsesDateTime || hmUsesDateTime;
            }

            bool useDateTimeX = LmHmUseDateTimeAxis();

            // Create model for the aux channels
            var modelView = new PlotModel
            {
                Title = $"Aux Data - Line {lineNumber}",
                TitleFontSize = 10,
                TitlePadding = 2,
                Background = OxyColors.White,
                IsLegendVisible = true
            };
            PlottingService.ApplySharedLayout(modelView);

            // ====X-axis Setting=====
            if (useDateTimeX)
            {
                // DateTime axis with HH:mm:ss time-only display
                var dtAxis = new DateTimeAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = "Time (hh:mm:ss)",
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot,
                    StringFormat = "HH:mm:ss"
                };

                // Force UTC timezone (DateTimeAxis defaults to local display; UTC must not be mixed)
                try
                {
                    var timeZoneProp = typeof(DateTimeAxis).GetProperty("TimeZone");
                    if (timeZoneProp != null && timeZoneProp.CanWrite)
                    {
                        timeZoneProp.SetValue(dtAxis, TimeZoneInfo.Utc);
                    }
                }
                catch { /* fall back silently */ }

                // No date prefix — just hours:minutes:seconds
                dtAxis.LabelFormatter = v =>
                {
                    var dtUtc = dtAxis.ConvertToDateTime(v);
                    if (dtUtc.Kind != DateTimeKind.Utc) dtUtc = DateTime.SpecifyKind(dtUtc, DateTimeKind.Utc);
                    return dtUtc.ToString("HH:mm:ss");
                };

                modelView.Axes.Add(dtAxis);
            }
            else
            {
                // Linear profile-distance axis
                var linearAxis = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = "X (m)",
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot
                };
                modelView.Axes.Add(linearAxis);
            }

            modelView.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Value (-)",
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                IntervalLength = 20,
                LabelFormatter = (double value) => string.Format("{0,10:0.00}", value),
                AxisTitleDistance = 10
            });

            modelView.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = "DataFit",
                Minimum = 0,
                Maximum = 4.0,
                TitleColor = OxyColors.Transparent,
                TextColor = OxyColors.Transparent,
                TicklineColor = OxyColors.Transparent,
                AxisTitleDistance = 10,
                MajorGridlineStyle = LineStyle.Dot,
                MinorGridlineStyle = LineStyle.Dot,
                Key = "DataFitAxis",
                LabelFormatter = (double value) => string.Format("{0,1:0}", value)
            });

            // IMPORTANT: Use raw data with profile distance only (no station averaged), and all channels
            var rawAll = _temProjectService?.GetRawStackData(lineNumber)?.ToList() ?? new System.Collections.Generic.List<RawStackData>();
            if (colors == null)
            {
                colors = new AuxSeriesColors();
            }

            void AddSeries(string title, OxyColor color, Func<RawStackData, double?> selector)
            {
                var lineSeries = new LineSeries
                {
                    Title = title,
                    Color = color,
                    StrokeThickness = 1.2,
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 1.5,
                    MarkerFill = color,
                    MarkerStroke = color,
                    MarkerStrokeThickness = 0.8
                };

                foreach (var r in rawAll)
                {
                    double? value = selector(r);
                    // Null or non-finite values are skipped without breaking the line, so gaps are
                    // bridged.
                    if (!value.HasValue || !double.IsFinite(value.Value)) continue;
                    var x = useDateTimeX ? ToUtcAxisValue(r.Timestamp) : r.ProfileDistance;
                    if (!double.IsFinite(x)) continue;

                    lineSeries.Points.Add(new DataPoint(x, value.Value));
                }

                // Series with no points are left out, so channels that are switched on but have no
                // data do not appear in the legend.
                if (lineSeries.Points.Count > 0)
                    modelView.Series.Add(lineSeries);
            }

            if (showLMCurrent)
                AddSeries("LM current", colors.LMCurrentColor, r => r.Channel == "LM" ? r.Current : (double?)null);
            if (showHMCurrent)
                AddSeries("HM current", colors.HMCurrentColor, r => r.Channel == "HM" ? r.Current : (double?)null);
            if (showVoltageIn)
            {
                AddSeries("Voltage_In LM", colors.VoltageInColor, r => r.Channel == "LM" ? r.Voltage_in : (double?)null);
                AddSeries("Voltage_In HM", colors.VoltageInColor, r => r.Channel == "HM" ? r.Voltage_in : (double?)null);
            }
            if (showVoltageOut)
            {
                AddSeries("Voltage_Out LM", colors.VoltageOutColor, r => r.Channel == "LM" ? r.Voltage_out : (double?)null);
                AddSeries("Voltage_Out HM", colors.VoltageOutColor, r => r.Channel == "HM" ? r.Voltage_out : (double?)null);
            }
            if (showGpsSpeed)
                AddSeries("GPS speed", colors.GPSSpeedColor, r => (double?)r.speed);
            if (showTxRxDistance)
                AddSeries("TxRx Distance", colors.TxRxDistanceColor, r => (double?)r.RxTxDistance);
            if (showGpsElevation)
                AddSeries("GPS elevation (m)", colors.GPSElevationColor, SelectElevation);

            modelPlotView.Model = modelView;
            modelPlotView.InvalidatePlot(true);
            
            // Existing plot model and lineNumber store
            _activeModelPlotModel = modelView;
            _activeModelLineNumber = lineNumber;
            _activeSyncLineNumber = lineNumber;
            RegisterActivePlot(lineNumber, "AUX", modelView);

            SyncAllPlotsXAxis();
        }

        // Aux series color configuration
        public class AuxSeriesColors
        {
            public OxyColor LMCurrentColor { get; set; } = OxyColors.DarkGreen;
            public OxyColor HMCurrentColor { get; set; } = OxyColors.OrangeRed;
            public OxyColor VoltageInColor { get; set; } = OxyColors.SteelBlue;
            public OxyColor VoltageOutColor { get; set; } = OxyColors.MediumPurple;
            public OxyColor GPSSpeedColor { get; set; } = OxyColors.DarkGoldenrod;
            public OxyColor TxRxDistanceColor { get; set; } = OxyColors.Black;
            public OxyColor GPSElevationColor { get; set; } = OxyColors.DarkSlateBlue;
        }

        public void EnableDataPointFlag(NewDataPointProperties dataPoint)
        {
            try
            {
                if (dataPoint.IsRawData)
                {
                    var rawData = _temProjectService?.GetRawById(dataPoint.RawDataIndex);
                    // Only a gate index within the flag array is written; an out-of-range index
                    // changes nothing and is not marked as modified.
                    if (rawData != null && dataPoint.GateIndex < rawData.InUseFlag.Length)
                    {
                        rawData.InUseFlag[dataPoint.GateIndex] = 1;
                        
                        // Mark data as modified for auto-save tracking
                        _temProjectService?.MarkRawAsModified(rawData.RawDataId);
                        _temProjectService?.MarkLineAsModified(rawData.LineNumber);
                    }
                }
                else
                {
                    // The station is found by AveragedDataId within the clicked line. A missing
                    // station is ignored without a message.
                    var stationData = _temProjectService?.GetStationStackData(dataPoint.LineNumber)?
                        .FirstOrDefault(s => s.AveragedDataId == dataPoint.StationDataIndex);
                    if (stationData != null)
                    {
                        var flags = dataPoint.Channel.ToUpper() == "LM" ? stationData.LM_InUseFlags : stationData.HM_InUseFlags;
                        if (dataPoint.GateIndex < flags.Length)
                        {
                            flags[dataPoint.GateIndex] = 1;
                            
                            // Mark data as modified for auto-save tracking
                            _temProjectService?.MarkLineAsModified(stationData.LineNumber);
                        }
                    }
                }
            }
            catch { /* Ignore enabling errors */ }
        }

        public void DisableDataPointFlag(NewDataPointProperties dataPoint)
        {
            try
            {
                if (dataPoint.IsRawData)
                {
                    var rawData = _temProjectService?.GetRawById(dataPoint.RawDataIndex);
                    if (rawData != null && dataPoint.GateIndex < rawData.InUseFlag.Length)
                    {
                        rawData.InUseFlag[dataPoint.GateIndex] = 0;

                        // Mark data as modified for auto-save tracking
                        _temProjectService?.MarkRawAsModified(rawData.RawDataId);
                        _temProjectService?.MarkLineAsModified(rawData.LineNumber);
                    }
                }
                else
                {
                    var stationData = _temProjectService?.GetStationStackData(dataPoint.LineNumber)?
                        .FirstOrDefault(s => s.AveragedDataId == dataPoint.StationDataIndex);
                    if (stationData != null)
                    {
                        var flags = dataPoint.Channel.ToUpper() == "LM" ? stationData.LM_InUseFlags : stationData.HM_InUseFlags;
                        if (dataPoint.GateIndex < flags.Length)
                        {
                            flags[dataPoint.GateIndex] = 0;

                            // Mark data as modified for auto-save tracking
                            _temProjectService?.MarkLineAsModified(stationData.LineNumber);
                        }
                    }
                }
            }
            catch { /* Ignore disabling errors */ }
        }

        /// <summary>
        /// Deliberately empty; callers may still call it.
        /// </summary>
        public void RefreshPlots()
        {
            // Data change handling is now done through HandleDataPointChanged events
            // This method is kept for compatibility but no longer triggers automatic refresh
            // to prevent disrupting marker positions during data point clicks
        }
        
        public void EnableDataPointFlags(List<NewDataPointProperties> dataPoints)
        {
            // Batch enable data points
            foreach (var dataPoint in dataPoints)
            {
                EnableDataPointFlag(dataPoint);
            }
        }
        
        public void DisableDataPointFlags(List<NewDataPointProperties> dataPoints)
        {
            // Batch disable data points
            foreach (var dataPoint in dataPoints)
            {
                DisableDataPointFlag(dataPoint);
            }
        }
        
        /// <summary>
        /// Plot inversion data showing input data, forward response, and misfit on a width/height sounding plot
        /// </summary>
        public void PlotInversionData(PlotView dataPlot, InversionModel inversionModel, bool useRhoa = false)
        {
            PlotInversionData(dataPlot, inversionModel, useRhoa, true, true);
        }

        public void PlotInversionData(PlotView dataPlot, InversionModel inversionModel, bool useRhoa, bool showLM, bool showHM)
        {
            // A null model leaves the current plot on screen.
            if (inversionModel == null)
                return;
            
            // Clear existing data
            dataPlot.Model = null;

            // Get UserSettings instance for axis limits
            var settings = UserSettings.Instance;
            
            var plotModel = new PlotModel { Background = OxyColors.White };
            
            // Configure X-axis (Time in seconds)
            plotModel.Axes.Add(new CustomLogarithmicAxis(1)
            {
                Position = AxisPosition.Bottom,
                Title = "Time (s)",
                Minimum = settings.Voltage_Plot_AxisSettings.XAxisMin,
                Maximum = settings.Voltage_Plot_AxisSettings.XAxisMax,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = "0e00"
            });
            
            // Configure Y-axis (dB/dt or Rhoa)
            plotModel.Axes.Add(new CustomLogarithmicAxis(1)
            {
                Position = AxisPosition.Left,
                Title = useRhoa ? "ρₐ (Ω·m)" : "dB/dt (V/Am⁴)",
                Minimum = useRhoa ? settings.Rhoa_Plot_AxisSettings.YAxisMin : settings.Voltage_Plot_AxisSettings.YAxisMin,  // Rhoa and dB/dt have different settings
                Maximum = useRhoa ? settings.Rhoa_Plot_AxisSettings.YAxisMax : settings.Voltage_Plot_AxisSettings.YAxisMax,  // Rhoa and dB/dt have different settings
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = useRhoa ? null : "0e00"
            });
            
            // Add inversion data from all datasets
            var colors = new[] { OxyColors.Black, OxyColors.DarkGreen, OxyColors.DarkOrange, OxyColors.Purple, OxyColors.Brown };
            int datasetIndex = 0;
            
            foreach (var dataset in inversionModel.Datasets ?? new List<InvertedDataset>())
            {
                // Semantic channel marking first (stable visual identity),
                // with array-order fallback only when MomentType is unavailable.
                string datasetChannel;
                var marking = dataset.MomentType?.Trim();
                if (!string.IsNullOrWhiteSpace(marking))
                {
                    datasetChannel = marking.ToUpperInvariant();
                    // A MomentType that is not LM or HM is treated as missing, and the array
                    // position is used instead: the first dataset is LM and every later one is HM.
                    if (datasetChannel != "LM" && datasetChannel != "HM")
                        datasetChannel = datasetIndex == 0 ? "LM" : "HM";
                }
                else
                {
                    datasetChannel = datasetIndex == 0 ? "LM" : "HM"; // legacy fallback
                }

                // Apply pane switch filter
                if (!((datasetChannel == "LM" && showLM) || (datasetChannel == "HM" && showHM)))
                {
                    datasetIndex++;
                    continue;
                }

                // Prefer time centres (mid-gate time, sqrt(open*close)) if parser provided them.
                // Without this, the x axis would use the gate-close time as the sample time, which
                // shifts every point right by ~half a gate length and distorts late-time fall-off.
                double[] timeValues;
                // Centre times are used only when there is exactly one per input value; otherwise
                // the geometric mean of open and close is used. Example: open 1e-5 and close 4e-5
                // give a centre of 2e-5.
                if (dataset.Time_Centre != null && dataset.Time_Centre.Length == (dataset.InputData?.Length ?? 0))
                {
                    timeValues = dataset.Time_Centre;
                }
                else if (dataset.Time_Open != null && dataset.Time_Close != null &&
                         dataset.Time_Open.Length == dataset.Time_Close.Length && dataset.Time_Open.Length > 0)
                {
                    // Geometric mean fallback
                    timeValues = new double[dataset.Time_Open.Length];
                    for (int i = 0; i < dataset.Time_Open.Length; i++)
                        timeValues[i] = Math.Sqrt(dataset.Time_Open[i] * dataset.Time_Close[i]);
                }
                else
                {
                    // Last-resort fallback for datasets built without time semantics (synthetic / tests).
                    var count = Math.Min(dataset.InputData?.Length ?? 0, dataset.ForwardData?.Length ?? 0);
                    // Gate numbers 1, 2, 3 and so on stand in for times, which keeps them positive
                    // for the log axis.
                    timeValues = Enumerable.Range(0, count).Select(i => (double)(i + 1)).ToArray();
                }
                
                // Plot this dataset
                PlotInversionDataset(plotModel, dataset.InputData ?? System.Array.Empty<double>(), dataset.ForwardData ?? System.Array.Empty<double>(), dataset.InputSTD ?? System.Array.Empty<double>(), timeValues, datasetChannel, colors[datasetIndex % colors.Length], useRhoa);
                datasetIndex++;
            }
            
            dataPlot.Model = plotModel;
            dataPlot.InvalidatePlot(true);
        }
        
        /// <summary>
        /// Plot a single inversion dataset (input, forward response, and misfit)
        /// </summary>
        private void PlotInversionDataset(PlotModel plotModel, double[] inputData, double[] forwardData, double[] inputStd, double[] gateTimes, string channelName, OxyColor color, bool useRhoa)
        {
            // Use the smallest array size to ensure all series have the same number of data points
            var dataSize = Math.Min(Math.Min(inputData?.Length ?? 0, forwardData?.Length ?? 0), gateTimes?.Length ?? 0);
            if (dataSize <= 0)
                return;
            
            var validGateTimes = (gateTimes ?? Array.Empty<double>()).Take(dataSize).ToList();
            var validForwardData = (forwardData ?? Array.Empty<double>()).Take(dataSize).ToList();
            var validInputData = (inputData ?? Array.Empty<double>()).Take(dataSize).ToList();
            
            // Apply Rhoa conversion if requested
            if (useRhoa)
            {
                // Convert dB/dt to Rhoa for plotting
                var absForwardData = validForwardData.Select(Math.Abs).ToArray();
                var absInputData = validInputData.Select(Math.Abs).ToArray();
                var gateTimesArray = validGateTimes.ToArray();
                
                // Both forward and input values are converted with the same gate times, so they
                // stay comparable in Rhoa mode.
                validForwardData = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absForwardData, gateTimesArray).Item1.ToList();
                validInputData = TEMImage_Beta.Processing.Processing.dBdt2Rhoa(absInputData, gateTimesArray).Item1.ToList();
            }
            
            // Create forward data line plot
            var forwardLineSeries = new LineSeries
            {
                Title = $"{channelName}_FWR",
                Color = color,
                StrokeThickness = 1,
                MarkerType = MarkerType.None
            };
            
            for (int i = 0; i < dataSize; i++)
            {
                forwardLineSeries.Points.Add(new DataPoint(validGateTimes[i], Math.Abs(validForwardData[i])));
            }
            
            plotModel.Series.Add(forwardLineSeries);
            
            // Create input data scatter plot
            var inputScatterSeries = new ScatterSeries
            {
                Title = $"{channelName}_DATA",
                MarkerType = MarkerType.Circle,
                MarkerSize = 3,
                MarkerFill = color,
                MarkerStroke = color,
                MarkerStrokeThickness = 0.5
            };

            var negativeScatterSeries = new ScatterSeries
            {
                Title = $"{channelName}_NEG",
                MarkerType = MarkerType.Circle,
                MarkerSize = 5, // Larger marker to draw a "ring" around it
                MarkerFill = OxyColors.Transparent, // Transparent inside
                MarkerStroke = color, // Outline with the channel color
                MarkerStrokeThickness = 1.2
            };
            
            // Add data points
            for (int i = 0; i < dataSize; i++)
            {
                var absDataValue = Math.Abs(validInputData[i]);
                var dp = new ScatterPoint(validGateTimes[i], absDataValue, double.NaN, double.NaN, null);
                inputScatterSeries.Points.Add(dp);

                // The sign test uses the original dB/dt input rather than the converted value, so
                // negative readings still get a ring in Rhoa mode.
                if ((inputData ?? Array.Empty<double>())[i] < 0)
                {
                    // The ring series holds the same points as the data series, drawn larger and
                    // hollow over the filled marker.
                    negativeScatterSeries.Points.Add(dp);
                }
            }
            
            plotModel.Series.Add(inputScatterSeries);
            plotModel.Series.Add(negativeScatterSeries);
            
            // Add error bars if standard deviation data is available
            if (inputStd != null && inputStd.Length >= dataSize)
            {
                var errorBarSeries = new LineSeries
                {
                    Title = $"{channelName}_ERR",
                    Color = color,
                    StrokeThickness = 2,
                    LineStyle = LineStyle.Solid
                };
                
                for (int i = 0; i < dataSize; i++)
                {
                    var gateTime = validGateTimes[i];
                    var inputValue = Math.Abs(validInputData[i]);
                    var stdValue = Math.Abs(inputStd[i]);
                    
                    // Calculate error bar endpoints (1-sigma)
                    var errorAmplitudeUp = inputValue * (1 + stdValue);
                    var errorAmplitudeDown = inputValue / (1 + stdValue);

                    
                    // Add error bar line with undefined separator
                    errorBarSeries.Points.Add(new DataPoint(gateTime, errorAmplitudeDown));
                    errorBarSeries.Points.Add(new DataPoint(gateTime, errorAmplitudeUp));
                    errorBarSeries.Points.Add(DataPoint.Undefined); // Creates separate error bars
                }
                
                plotModel.Series.Add(errorBarSeries);
            }
        }

        /// <summary>
        /// Finds the corresponding StationDataIndex for sounding plots.
        /// For raw data, finds the linked StationDataIndex or the first station for that line.
        /// For station data, returns the stationId as-is.
        /// </summary>
        private long GetStationDataIndexForSounding(int lineNumber, long stationId, bool isRawData)
        {
            try
            {
                if (isRawData)
                {
                    // For raw data, try to find a corresponding station data record
                    // First, check if we have a direct link in StationStackData
                    var rawData = _temProjectService?.GetRawById(stationId);
                    if (rawData != null)
                    {
                        // Look for a station that might be linked to this raw data
                        var corresponding = _temProjectService?.StationStackData?.FirstOrDefault(s => 
                            s.LineNumber == lineNumber && 
                            s.StationId == rawData.StationId);
                        
                        if (corresponding != null)
                        {
                            return corresponding.AveragedDataId;
                        }
                    }
                    
                    // If no direct link found, use the first station data for this line as fallback
                    var firstStation = _temProjectService?.StationStackData?.FirstOrDefault(s => s.LineNumber == lineNumber);
                    return firstStation?.AveragedDataId ?? 0;
                }
                else
                {
                    // For station data, we need to find the actual AveragedDataId from StationStackData table
                    // The stationId parameter is actually the AveragedDataId from StationStackData table
                    var stationRecord = _temProjectService?.StationStackData?.FirstOrDefault(s => 
                        s.LineNumber == lineNumber && 
                        s.AveragedDataId == stationId);
                    
                    return stationRecord?.AveragedDataId ?? stationId;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error finding StationDataIndex for line {lineNumber}, stationId {stationId}, isRawData {isRawData}: {ex.Message}");
                return 0; // Return 0 on error to avoid filtering issues
            }
        }
        
        /// <summary>
        /// Flip the sign of selected data points (±1 multiplication)
        /// </summary>
        /// <param name="dataPoints">Selected data points to flip</param>
        /// <param name="propagateStationToRaw">If true, flipping a station also flips the LM/HM raw rows at the same station</param>
        /// <returns>Count of flipped gates and list of affected lines</returns>
        public FlipSignResult FlipSignForDataPoints(IEnumerable<NewDataPointProperties> dataPoints, bool propagateStationToRaw = true)
        {
            if (_temProjectService == null)
                return new FlipSignResult(0, 0, new HashSet<int>());
            
            int rawValuesFlipped = 0;
            int stationValuesFlipped = 0;
            var affectedLines = new HashSet<int>();
            var flippedRawDataIds = new HashSet<long>();
            var flippedStationIds = new HashSet<long>();
            
            foreach (var dp in dataPoints)
            {
                if (dp.IsRawData)
                {
                    // --- Single raw row flip
                    var rawData = _temProjectService?.GetRawById(dp.RawDataIndex);
                    // Several selected gates of one raw row flip the whole row once, not once per
                    // gate.
                    if (rawData != null && !flippedRawDataIds.Contains(rawData.RawDataId))
                    {
                        for (int i = 0; i < rawData.VoltageValues.Length; i++)
                        {
                            rawData.VoltageValues[i] = -rawData.VoltageValues[i];
                        }
                        rawValuesFlipped += rawData.VoltageValues.Length;
                        flippedRawDataIds.Add(rawData.RawDataId);
                        _temProjectService?.MarkRawAsModified(rawData.RawDataId);
                        affectedLines.Add(rawData.LineNumber);
                    }
                }
                else
                {
                    // --- Station-mode click: this IS the station. Flip LM + HM + cascade to raw partners.
                    var station = _temProjectService?.StationStackData?
                        .FirstOrDefault(s => s.AveragedDataId == dp.StationDataIndex);
                    // HashSet.Add returns false for an id already seen, so a station is flipped
                    // once even when several of its gates are selected.
                    if (station != null && flippedStationIds.Add(station.AveragedDataId))
                    {
                        bool didFlip = false;
                        if (station.LM_VoltageValues != null)
                        {
                            for (int i = 0; i < station.LM_VoltageValues.Length; i++)
                                station.LM_VoltageValues[i] = -station.LM_VoltageValues[i];
                            stationValuesFlipped += station.LM_VoltageValues.Length;
                            didFlip = true;
                        }
                        if (station.HM_VoltageValues != null)
                        {
                            for (int i = 0; i < station.HM_VoltageValues.Length; i++)
                                station.HM_VoltageValues[i] = -station.HM_VoltageValues[i];
                            stationValuesFlipped += station.HM_VoltageValues.Length;
                            didFlip = true;
                        }

                        if (didFlip)
                        {
                            affectedLines.Add(station.LineNumber);
                            _temProjectService?.MarkLineAsModified(station.LineNumber);

                            // --- Propagate station flip to raw partners
                            if (propagateStationToRaw)
                            {
                                // Raw partners are matched by line and station name, so every
                                // LM/HM raw row of that station is flipped. Rows already flipped
                                // directly earlier in this call are skipped so they are not
                                // flipped back.
                                var rawPartners = _temProjectService?.RawStackData?
                                    .Where(r => r.LineNumber == station.LineNumber
                                             && r.StationId == station.StationId
                                             && (r.Channel.Equals("LM", StringComparison.OrdinalIgnoreCase)
                                              || r.Channel.Equals("HM", StringComparison.OrdinalIgnoreCase)))
                                    ?? Enumerable.Empty<RawStackData>();
                                foreach (var rp in rawPartners)
                                {
                                    if (!flippedRawDataIds.Contains(rp.RawDataId))
                                    {
                                        for (int i = 0; i < rp.VoltageValues.Length; i++)
                                            rp.VoltageValues[i] = -rp.VoltageValues[i];
                                        rawValuesFlipped += rp.VoltageValues.Length;
                                        flippedRawDataIds.Add(rp.RawDataId);
                                        _temProjectService?.MarkRawAsModified(rp.RawDataId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Mark affected lines as modified for auto-save tracking
            foreach (var lineNumber in affectedLines)
            {
                _temProjectService?.MarkLineAsModified(lineNumber);
            }
            
            return new FlipSignResult(rawValuesFlipped, stationValuesFlipped, affectedLines);
        }
        
        /// <summary>
        /// Result of flip sign operation
        /// </summary>
        public record FlipSignResult(int RawValuesFlipped, int StationValuesFlipped, HashSet<int> LinesAffected);
    }
}

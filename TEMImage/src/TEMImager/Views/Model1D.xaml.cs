/*
 * Shows one survey line's TEM soundings in a WPF window. Choosing a line fills a sounding list and
 * an inversion-name list. Selecting soundings draws their LM/HM gate data, as dB/dt or apparent
 * resistivity, in DataPlotView, and draws the matching 1D inversion models in ModelPlotView. A
 * left-button drag on DataPlotView draws a canvas rectangle and collects the scatter points inside
 * it; Enable/Disable, from the buttons or Ctrl+E/Ctrl+D, pass those points' tags to
 * TEMDataPlotService and then replot. Edited GPS values are converted to UTM and saved through
 * TEMProjectService, and after each save the main window's plots are redrawn through reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using TEMImager.Services;
using TEMImage_Beta.Processing;

namespace TEMImager.Views
{
    /// <summary>
    /// Model1D.xaml の相互作用ロジック
    /// </summary>
    public partial class Model1D : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after each sounding-list change that finds a selected item, with the resolved
        /// stations, or with an empty sequence when none of the selected items match a station on
        /// the line.
        /// </summary>
        public event Action<IEnumerable<StationStackData>>? SelectedSoundingsChanged;
        private TEMProjectService _temProjectService;
        private TEMDataPlotService _temDataPlotService; // インスタンスへの参照を保持
        /// <summary>
        /// Line chosen in ProjectLineDropDown; most handlers that resolve stations skip their work
        /// while it is null, and ShowRawData_Click first tries to recover it from the dropdown.
        /// </summary>
        private SurveyLine? _selectedLine;
        /// <summary>
        /// Points caught by the last completed drag on DataPlotView; these are the ScatterPoint
        /// objects from the plot series themselves, so their Tag still holds the
        /// NewDataPointProperties that EnableData and DisableData forward to the service.
        /// </summary>
        private List<ScatterPoint> _selectedDataPoints = new List<ScatterPoint>();

        // Selection tracking like MainWindow
        private bool _isSelecting = false;
        /// <summary>
        /// Drag start and current end in pixels relative to DataPlotView, the same space the axes'
        /// InverseTransform reads when the drag ends.
        /// </summary>
        private ScreenPoint _selectionStart;
        private ScreenPoint _selectionEnd;
        /// <summary>
        /// Plot that owns the active drag; PlotView_MouseMove only updates the rectangle when the
        /// event comes from this view.
        /// </summary>
        private PlotView? _currentSelectionPlot = null;

        /// <summary>
        /// Overlay rectangle per plot view, created on the first drag and reused afterwards by
        /// resizing it and toggling its visibility.
        /// </summary>
        private readonly Dictionary<PlotView, Rectangle> _selectionCanvasRectangles = new Dictionary<PlotView, Rectangle>();
        /// <summary>
        /// Transparent canvas hosting each plot's rectangle, placed over the plot in the parent
        /// panel so the rectangle is drawn without touching the OxyPlot model.
        /// </summary>
        private readonly Dictionary<PlotView, Canvas> _selectionCanvases = new Dictionary<PlotView, Canvas>();
        /// <summary>
        /// Latest selection bounds per plot in data coordinates as (minX, maxX, minY, maxY),
        /// written while dragging and again when the drag ends.
        /// </summary>
        private readonly Dictionary<PlotView, (double minX, double maxX, double minY, double maxY)> _selectionCoordinates = new Dictionary<PlotView, (double, double, double, double)>();
        private readonly Dictionary<PlotModel, RectangleAnnotation> _lastSelectionRectangles = new Dictionary<PlotModel, RectangleAnnotation>();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Both services are stored before PopulateSurveyLines because setting SelectedIndex to 0
        /// raises ProjectLineDropDown_SelectionChanged synchronously, and that chain fills the
        /// lists, selects the first sounding and plots it through the services.
        /// </summary>
        public Model1D(TEMProjectService temProjectService, TEMDataPlotService temDataPlotService)
        {
            InitializeComponent();
            _temProjectService = temProjectService;
            _temDataPlotService = temDataPlotService;

            // Initialize plot event handlers for data selection
            InitializePlotEventHandlers();

            // Create a custom controller for DataPlotView that ignores standard left-button zoom,
            // while leaving ModelPlotView default behavior unchanged.
            var plotController = new PlotController();
            // Unbind ToggleZoom (left drag with no modifiers)
            plotController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None);
            // Unbind Shift+left drag, Alt+left drag and right-button zoom
            plotController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift);
            plotController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Alt);
            // Bindings not removed here keep the PlotController defaults; the left button is left
            // free for the rectangle selection in PlotView_MouseDown.
            plotController.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None);

            // Unbind Shift+key shortcuts
            try
            {
                // Each key is unbound in turn; an exception from any unbind ends the loop early,
                // but the empty catch lets construction continue.
                var zoomKeys = new[] { OxyKey.A, OxyKey.C, OxyKey.R, OxyKey.S, OxyKey.Z, OxyKey.Y };
                foreach (var k in zoomKeys)
                {
                    plotController.UnbindKeyDown(k, OxyModifierKeys.Shift);
                }
            }
            catch { }

            // Use our assigned controller (which will also have our mouse handlers registered)
            DataPlotView.Controller = plotController;
            // No chart context menu (use ListView context menu instead)

            PopulateSurveyLines();
            // Select first line if available
            if (ProjectLineDropDown.Items.Count > 0)
            {
                // Raises ProjectLineDropDown_SelectionChanged, which in turn selects the first
                // sounding and draws both plots.
                ProjectLineDropDown.SelectedIndex = 0;
            }

            // keyboard shortcuts for enable/disable
            this.PreviewKeyDown += Model1D_PreviewKeyDown;
        }

        /// <summary>
        /// Persists whatever the project service holds as modified; main-window plots are redrawn
        /// only after the save reports success. The catch keeps exceptions from escaping this async
        /// void handler and shows them in a message box instead.
        /// </summary>
        private async void SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ok = await _temProjectService.SaveModifiedAsync();
                if (!ok) { System.Windows.MessageBox.Show("Save failed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                TryRefreshMainWindowPlots();
                System.Windows.MessageBox.Show("Saved.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Save error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Redraws the open MainWindow by reading its private selectedLine field and invoking its
        /// private RefreshPane, plotline_data and plotline_model methods through reflection. Each
        /// step is skipped when its member or control is not found, and the closing catch swallows
        /// every exception, so a failed refresh does not disturb the caller's confirmation message.
        /// </summary>
        private void TryRefreshMainWindowPlots()
        {
            try
            {
                var w = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                // Nothing to refresh when no MainWindow is open; if several are open, the first
                // one found is used.
                if (w == null) return;
                // use reflection to access the selected line and refresh panes
                var lineField = typeof(MainWindow).GetField("selectedLine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Reading a private field by reflection gives null when the field is missing,
                // holds another type or holds null, and each of these ends the refresh here.
                var selLine = lineField?.GetValue(w) as SurveyLine;
                if (selLine == null) return;
                var refreshMethod = typeof(MainWindow).GetMethod("RefreshPane", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var lmPlot = (w.FindName("LM_Plotview") as PlotView);
                var hmPlot = (w.FindName("HM_Plotview") as PlotView);
                if (refreshMethod != null)
                {
                    // RefreshPane is invoked once for each pane control that exists, with that
                    // PlotView as its single argument.
                    if (lmPlot != null) refreshMethod.Invoke(w, new object[] { lmPlot });
                    if (hmPlot != null) refreshMethod.Invoke(w, new object[] { hmPlot });
                }
                // Also refresh data and model panes so newly saved inversion results appear
                var plotDataMethod = typeof(MainWindow).GetMethod("plotline_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var plotModelMethod = typeof(MainWindow).GetMethod("plotline_model", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (plotDataMethod != null) plotDataMethod.Invoke(w, new object[] { selLine });
                if (plotModelMethod != null)
                {
                    // pass isautoModelYaxis flag if available
                    var fieldAuto = typeof(MainWindow).GetField("isautoModelYaxis", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // Defaults to true when the field is missing or does not hold a bool, so
                    // plotline_model still receives a value for its second parameter.
                    bool auto = true;
                    if (fieldAuto != null)
                    {
                        var val = fieldAuto.GetValue(w);
                        if (val is bool b) auto = b;
                    }
                    plotModelMethod.Invoke(w, new object[] { selLine, auto });
                }
            }
            catch { }
        }

        /// <summary>
        /// Handled in the window's tunneling stage, so Ctrl+E and Ctrl+D reach this handler before
        /// the focused control; marking them handled stops the control from also acting on them.
        /// </summary>
        private void Model1D_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.E) { EnableData(); e.Handled = true; }
                else if (e.Key == Key.D) { DisableData(); e.Handled = true; }
            }
        }

        /// <summary>
        /// Initialize plot view event handlers for data point selection
        /// </summary>
        private void InitializePlotEventHandlers()
        {
            // Wire DataPlotView handlers; DataPlotView controller has been disabled so
            // these handlers fully control selection behavior for DataPlotView.
            DataPlotView.MouseDown += PlotView_MouseDown;
            DataPlotView.MouseMove += PlotView_MouseMove;
            DataPlotView.MouseUp += PlotView_MouseUp;
        }

        /// <summary>
        /// Fills the line dropdown with line numbers only, as ints in ascending order;
        /// ProjectLineDropDown_SelectionChanged relies on this by casting SelectedItem back to int.
        /// Leaves the dropdown untouched when the service or its SurveyLines is null.
        /// </summary>
        private void PopulateSurveyLines()
        {
            if (_temProjectService?.SurveyLines != null)
            {
                ProjectLineDropDown.ItemsSource = _temProjectService.SurveyLines
                    .OrderBy(line => line.LineNumber)
                    .Select(line => line.LineNumber)
                    .ToList();
            }
        }

        /// <summary>
        /// Switching lines rebuilds both lists in a fixed order: soundings sorted by
        /// ProfileDistance first, then inversion names, then the first sounding is selected.
        /// Setting the inversion index raises SelectInversionDropDown_SelectionChanged before that
        /// last step; the final sounding selection redraws the data and model plots for the new
        /// line.
        /// </summary>
        private void ProjectLineDropDown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProjectLineDropDown.SelectedItem != null && _temProjectService != null)
            {
                int selectedLineNumber = (int)ProjectLineDropDown.SelectedItem;
                _selectedLine = _temProjectService.SurveyLines.FirstOrDefault(line => line.LineNumber == selectedLineNumber);

                if (_selectedLine != null)
                {
                    // Get stations for selected line sorted by ProfileDistance
                    var stationData = _temProjectService.GetStationStackData(_selectedLine.LineNumber)
                        .OrderBy(s => s.ProfileDistance)
                        .ToList();

                    // Populate ListView with station IDs instead of checkbox ListBox
                    SoundingListView.ItemsSource = stationData.Select(station => new { StationID = station.StationId }).ToList();

                    // Populate SelectInversionDropDown with distinct InversionName from InversionModels
                    var invNames = _temProjectService.InversionModels
                        .Where(m => m.LineNumber == _selectedLine.LineNumber)
                        .Select(m => m.InversionName)
                        .Distinct()
                        .OrderBy(n => n)
                        .ToList();
                    // Names are distinct and sorted, so index 0 is the first of this line's
                    // inversions in sort order; -1 leaves nothing selected when the line has no
                    // models, and TryPlotSelectedInversionModels then clears the model plot.
                    SelectInversionDropDown.ItemsSource = invNames;
                    SelectInversionDropDown.SelectedIndex = invNames.Any() ? 0 : -1;

                    // Auto-select first sounding (updates textboxes and plots)
                    if (SoundingListView.Items.Count > 0)
                    {
                        // Skipped when the new line has no soundings; with nothing selected,
                        // SoundingListView_SelectionChanged's guard prevents any redraw.
                        SoundingListView.SelectedIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// When inversion selection changes, redraw selected soundings plus overlay selected inversion (if sounding selected)
        /// </summary>
        private void SelectInversionDropDown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Called without stations, so the current SoundingListView selection is resolved again
            // against the selected line.
            TryPlotSelectedInversionModels();
        }

        /// <summary>
        /// List items are anonymous objects with a single StationID property, so each is read by
        /// reflection and matched to the line's StationStackData; items with no matching station
        /// drop out through OfType. The data plot, model overlay, GPS textboxes and
        /// SelectedSoundingsChanged all follow from that resolved list.
        /// </summary>
        private void SoundingListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItems = SoundingListView.SelectedItems.Cast<object>().ToList();
            if (selectedItems.Any() && _temProjectService != null && _selectedLine != null)
            {
                var allStationData = _temProjectService.GetStationStackData(_selectedLine.LineNumber).ToList();

                // Extract StationID from anonymous objects and lookup the actual StationStackData
                var selectedStations = selectedItems
                    .Select(item => allStationData.FirstOrDefault(s => s.StationId == (string)item.GetType().GetProperty("StationID")?.GetValue(item)))
                    .OfType<StationStackData>()
                    .ToList();

                if (selectedStations.Any())
                {
                    // Always Use rhoa if checkbox is checked, otherwise use voltage (current plus)
                    bool useRhoa = Rhoa_CheckBox.IsChecked ?? false;
                    // The checkbox controls are passed in so PlotSelectedSoundings reads LM and HM
                    // visibility when it builds the series.
                    PlotSelectedSoundings(selectedStations, useRhoa, LM_CheckBox, HM_CheckBox);
                    // Refresh model panel for inversion overlay
                    TryPlotSelectedInversionModels(selectedStations);

                    // Display GPS for first selected sounding (textboxes)
                    var firstStation = selectedStations.FirstOrDefault();
                    if (firstStation != null)
                    {
                        // Only the first selected station feeds the textboxes; missing coordinates
                        // show as zeros with the same number of decimals, and
                        // ApplyGpsPosition_Click later parses these strings back.
                        LatitudeTextBox.Text = firstStation.Latitude?.ToString("F6") ?? "0.000000";
                        LongitudeTextBox.Text = firstStation.Longitude?.ToString("F6") ?? "0.000000";
                        ElevationTextBox.Text = firstStation.Elevation?.ToString("F2") ?? "0.00";
                    }
                    SelectedSoundingsChanged?.Invoke(selectedStations);
                }
                else
                {
                    // clear GPS textboxes if nothing
                    LatitudeTextBox.Text = "0.000000";
                    LongitudeTextBox.Text = "0.000000";
                    ElevationTextBox.Text = "0.00";
                    // clear model plot
                    ClearModelPlot();
                    // Listeners are told about an empty selection when none of the selected items
                    // resolve to a station on the line.
                    SelectedSoundingsChanged?.Invoke(Enumerable.Empty<StationStackData>());
                }
            }
        }

        /// <summary>
        /// Plot options changed (LM/HM/Rhoa) -> re-plot selected soundings
        /// </summary>
        private void PlotOptionsChanged(object sender, RoutedEventArgs e)
        {
            // Trigger re-plot of currently selected soundings with updated options
            var selectedItems = SoundingListView.SelectedItems.Cast<object>().ToList();
            // Same resolution as SoundingListView_SelectionChanged, but only the data plot is
            // rebuilt, because the model plot and the textboxes do not depend on the LM, HM or
            // Rhoa options.
            if (selectedItems.Any() && _temProjectService != null && _selectedLine != null)
            {
                var allStationData = _temProjectService.GetStationStackData(_selectedLine.LineNumber).ToList();
                var selectedStations = selectedItems
                    .Select(item => allStationData.FirstOrDefault(s => s.StationId == (string)item.GetType().GetProperty("StationID")?.GetValue(item)))
                    .OfType<StationStackData>()
                    .ToList();

                if (selectedStations.Any())
                {
                    bool useRhoa = Rhoa_CheckBox.IsChecked ?? false;
                    PlotSelectedSoundings(selectedStations, useRhoa, LM_CheckBox, HM_CheckBox);
                }
            }
        }

        /// <summary>
        /// The station ID is looked up in three places in turn: the MenuItem's own DataContext, the
        /// DataContext of the element the ContextMenu was opened on, and finally the ListView's
        /// selected item. Each source is read through a StationID property by reflection, so any
        /// object exposing that property works. A raw-data window opens only when a line and a
        /// non-blank ID are found.
        /// </summary>
        private void ShowRawData_Click(object sender, RoutedEventArgs e)
        {
            // Determine station ID from the context menu DataContext
            if (_temProjectService == null) return;
            // _selectedLine is still null if no line change has resolved one; the dropdown's int
            // item is then used to look the line up.
            if (_selectedLine == null)
            {
                // fallback: choose line from dropdown
                if (ProjectLineDropDown.SelectedItem is int ln)
                    _selectedLine = _temProjectService.SurveyLines.FirstOrDefault(ll => ll.LineNumber == ln);
            }
            if (_selectedLine == null) return;

            string stationId = null;
            if (sender is MenuItem mi)
            {
                // Try MenuItem DataContext
                if (mi.DataContext != null)
                {
                    var t = mi.DataContext.GetType();
                    var p = t.GetProperty("StationID");
                    if (p != null) stationId = p.GetValue(mi.DataContext) as string;
                }

                // Fallback: try PlacementTarget DataContext via Parent
                if (stationId == null)
                {
                    if (mi.Parent is ContextMenu cm)
                    {
                        if (cm.PlacementTarget is FrameworkElement ph && ph.DataContext != null)
                        {
                            var t2 = ph.DataContext.GetType();
                            var p2 = t2.GetProperty("StationID");
                            if (p2 != null) stationId = p2.GetValue(ph.DataContext) as string;
                        }
                    }
                }
            }

            // If still not found, try to get selected item from Sounding ListView as a last resort
            if (string.IsNullOrWhiteSpace(stationId))
            {
                try
                {
                    var lv = this.FindName("SoundingListView") as System.Windows.Controls.ListView;
                    var sel = lv?.SelectedItem;
                    if (sel != null)
                    {
                        var p3 = sel.GetType().GetProperty("StationID");
                        if (p3 != null) stationId = p3.GetValue(sel) as string;
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(stationId)) return;

            // Non-modal window; setting Owner keeps it above this window and closes it when this
            // window closes.
            var win = new RawProfileWindow(_temProjectService, _temDataPlotService, _selectedLine.LineNumber, stationId)
            {
                Owner = this
            };
            win.Show();
        }

        /// <summary>
        /// Builds a fresh PlotModel for DataPlotView from the selected stations, with log time on X
        /// and either dB/dt or apparent resistivity on a log Y. Each channel gets per-station gray
        /// lines, red/gray error bars, and scatter points sorted into positive, negative and
        /// disabled series. Each ScatterPoint carries NewDataPointProperties in its Tag (line,
        /// AveragedDataId, channel, gate index), and a later rectangle selection is mapped back to
        /// stored flags through that tag. A channel's series are added only when its checkbox is
        /// ticked.
        /// </summary>
        private void PlotSelectedSoundings(IEnumerable<StationStackData> selectedStations, bool useRhoa, System.Windows.Controls.CheckBox lmCheckBox, System.Windows.Controls.CheckBox hmCheckBox)
        {
            // Clear existing plot
            DataPlotView.Model = null;

            // Create new plot model
            var plotModel = new PlotModel
            {
                Background = OxyColors.White
            };

            // Axis limits come from the user settings, so points outside them fall off-scale; the
            // X range uses the voltage settings in both modes.
            var settings = UserSettings.Instance;

            // Retrieve gate center times for LM and HM channels (needed for Rhoa conversion)
            var rxtxInfo = _temProjectService.GetRxTxSpecs(_selectedLine?.LineNumber) ?? _temProjectService.GetRxTxSpecs(null);
            var lmTimes = rxtxInfo?.RxTxSpecs?.LM_GateCentreTime ?? Array.Empty<double>();
            var hmTimes = rxtxInfo?.RxTxSpecs?.HM_GateCentreTime ?? Array.Empty<double>();

            // Setup axes (logarithmic for both voltage and rhoa)
            plotModel.Axes.Add(new LogarithmicAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Time (s)",
                Minimum = settings.Voltage_Plot_AxisSettings.XAxisMin,
                Maximum = settings.Voltage_Plot_AxisSettings.XAxisMax,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                UseSuperExponentialFormat = false,
                StringFormat = "0e00"
            });

            if (useRhoa)
            {
                // Use Rhoa axis settings
                plotModel.Axes.Add(new LogarithmicAxis
                {
                    Position = AxisPosition.Left,
                    Title = "(Ohm-m)",
                    Minimum = settings.Rhoa_Plot_AxisSettings.YAxisMin,
                    Maximum = settings.Rhoa_Plot_AxisSettings.YAxisMax,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot,
                    UseSuperExponentialFormat = false
                });
            }
            else
            {
                plotModel.Axes.Add(new LogarithmicAxis
                {
                    Position = AxisPosition.Left,
                    Title = "dB/dt (V/m4)",
                    Minimum = settings.Voltage_Plot_AxisSettings.YAxisMin,
                    Maximum = settings.Voltage_Plot_AxisSettings.YAxisMax,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot,
                    UseSuperExponentialFormat = false,
                    StringFormat = "0e00"
                });
            }

            // Separate LM/HM and positive/negative for ScatterSeries
            var lmPositiveSeries = new ScatterSeries { Title = "LM Positive", MarkerType = MarkerType.Circle, MarkerSize = 3, MarkerFill = OxyColors.Red };
            var lmNegativeSeries = new ScatterSeries { Title = "LM Negative", MarkerType = MarkerType.Circle, MarkerSize = 3, MarkerFill = OxyColors.Blue };
            // Disabled gates share one gray series per channel whatever their sign.
            var lmDisabledSeries = new ScatterSeries { Title = "LM Disabled", MarkerType = MarkerType.Circle, MarkerSize = 3, MarkerFill = OxyColors.Gray };
            var hmPositiveSeries = new ScatterSeries { Title = "HM Positive", MarkerType = MarkerType.Circle, MarkerSize = 3, MarkerFill = OxyColors.Red };
            var hmNegativeSeries = new ScatterSeries { Title = "HM Negative", MarkerType = MarkerType.Circle, MarkerSize = 3, MarkerFill = OxyColors.Blue };
            var hmDisabledSeries = new ScatterSeries { Title = "HM Disabled", MarkerType = MarkerType.Circle, MarkerSize = 3, MarkerFill = OxyColors.Gray };

            // Collect per-sounding line series for LM and HM
            var lmLineSeriesList = new System.Collections.Generic.List<OxyPlot.Series.LineSeries>();
            var hmLineSeriesList = new System.Collections.Generic.List<OxyPlot.Series.LineSeries>();

            // Error-bar line series for LM and HM (red = valid, gray = invalid)
            var lmErrorLineSeries_Valid = new OxyPlot.Series.LineSeries { Title = "LM Valid Error", Color = OxyColors.Red, StrokeThickness = 1, LineStyle = LineStyle.Solid };
            var lmErrorLineSeries_Invalid = new OxyPlot.Series.LineSeries { Title = "LM Invalid Error", Color = OxyColors.Gray, StrokeThickness = 1, LineStyle = LineStyle.Solid };
            var hmErrorLineSeries_Valid = new OxyPlot.Series.LineSeries { Title = "HM Valid Error", Color = OxyColors.Red, StrokeThickness = 1, LineStyle = LineStyle.Solid };
            var hmErrorLineSeries_Invalid = new OxyPlot.Series.LineSeries { Title = "HM Invalid Error", Color = OxyColors.Gray, StrokeThickness = 1, LineStyle = LineStyle.Solid };

            // Points from all selected stations land in the same six scatter series, while each
            // station gets its own line series so the gray lines do not join across stations.
            foreach (var station in selectedStations)
            {
                // LM Data
                if (station.LM_VoltageValues != null && station.LM_VoltageValues.Length > 0)
                {
                    var lmValues = station.LM_VoltageValues;
                    if (useRhoa)
                    {
                        // Matches MainWindow.plotline_data(): convert dB/dt to Rhoa
                        var dBdt2Plot = lmValues.Select(v => (double.IsFinite(v) ? (v != 0 ? Math.Abs(v) : double.NaN) : double.NaN)).ToArray();
                        // Conversion runs only when at least one value is finite and gate times
                        // exist; otherwise lmValues keeps the stored voltages.
                        if (dBdt2Plot.Any(v => double.IsFinite(v)) && lmTimes.Length > 0)
                        {
                            (lmValues, _) = Processing.dBdt2Rhoa(dBdt2Plot, lmTimes, StackPolarity: 1, TxA: 1);
                        }
                    }
                    // Line
                    var lmLineSeries = new OxyPlot.Series.LineSeries { Title = "LM Data", Color = OxyColors.LightGray, StrokeThickness = 1, MarkerType = MarkerType.None };
                    // Plotting stops at the shorter of values and gate times, so values without a
                    // time, or times without a value, are dropped.
                    for (int i = 0; i < Math.Min(lmValues.Length, lmTimes.Length); i++)
                        lmLineSeries.Points.Add(new DataPoint(lmTimes[i], Math.Abs(lmValues[i])));
                    lmLineSeriesList.Add(lmLineSeries);

                    // Points and error bars
                    for (int i = 0; i < Math.Min(lmValues.Length, lmTimes.Length); i++)
                    {
                        // Y is stored as a magnitude so negative voltages can sit on the log axis;
                        // the tag records gate index i and the station's AveragedDataId so
                        // EnableData and DisableData can address the stored flag.
                        var sp = new ScatterPoint(lmTimes[i], Math.Abs(lmValues[i]), double.NaN, double.NaN, new NewDataPointProperties { LineNumber = _selectedLine?.LineNumber ?? 0, StationDataIndex = station.AveragedDataId, Channel = "LM", GateIndex = i, IsRawData = false });
                        // A gate counts as enabled only when its flag exists and equals 1; a
                        // missing or short flag array makes the gate disabled.
                        bool isEnabled = station.LM_InUseFlags != null && i < station.LM_InUseFlags.Length && station.LM_InUseFlags[i] == 1;
                        // std line (present for both)
                        if (station.LM_VoltageValues_STD != null && i < station.LM_VoltageValues_STD.Length)
                        {
                            // The standard deviation acts as a relative factor, which gives bars
                            // symmetric on a log axis: a value of 1e-6 with std 0.1 spans 9.09e-7
                            // to 1.1e-6. In Rhoa mode the same factor is applied to the converted
                            // value.
                            var std = Math.Abs(station.LM_VoltageValues_STD[i]);
                            var yu = Math.Abs(lmValues[i]) * (1.0 + std);
                            var yl = Math.Abs(lmValues[i]) / (1.0 + std);
                            if (isEnabled)
                            {
                                // DataPoint.Undefined after each pair breaks the line, so one
                                // series draws every gate's bar as a separate vertical segment.
                                lmErrorLineSeries_Valid.Points.Add(new DataPoint(lmTimes[i], yl)); lmErrorLineSeries_Valid.Points.Add(new DataPoint(lmTimes[i], yu)); lmErrorLineSeries_Valid.Points.Add(DataPoint.Undefined);
                            }
                            else
                            {
                                lmErrorLineSeries_Invalid.Points.Add(new DataPoint(lmTimes[i], yl)); lmErrorLineSeries_Invalid.Points.Add(new DataPoint(lmTimes[i], yu)); lmErrorLineSeries_Invalid.Points.Add(DataPoint.Undefined);
                            }
                        }

                        // point colors
                        if (!isEnabled)
                        {
                            lmDisabledSeries.Points.Add(sp);
                        }
                        else
                        {
                            // The sign is read from the stored voltage rather than the plotted
                            // value, and only in voltage mode; in Rhoa mode every enabled point
                            // goes to the positive series.
                            if (station.LM_VoltageValues[i] < 0 && !useRhoa)
                                lmNegativeSeries.Points.Add(sp);
                            else
                                lmPositiveSeries.Points.Add(sp);
                        }
                    }
                }

                // HM Data
                if (station.HM_VoltageValues != null && station.HM_VoltageValues.Length > 0)
                {
                    // HM follows the same steps as LM, using the HM gate times, STD values and
                    // flags.
                    var hmValues = station.HM_VoltageValues;
                    if (useRhoa)
                    {
                        var dBdt2Plot = hmValues.Select(v => (double.IsFinite(v) ? (v != 0 ? Math.Abs(v) : double.NaN) : double.NaN)).ToArray();
                        if (dBdt2Plot.Any(v => double.IsFinite(v)) && hmTimes.Length > 0)
                        {
                            (hmValues, _) = Processing.dBdt2Rhoa(dBdt2Plot, hmTimes, StackPolarity: 1, TxA: 1);
                        }
                    }
                    var hmLineSeries = new OxyPlot.Series.LineSeries { Title = "HM Data", Color = OxyColors.LightGray, StrokeThickness = 1, MarkerType = MarkerType.None };
                    for (int i = 0; i < Math.Min(hmValues.Length, hmTimes.Length); i++)
                        hmLineSeries.Points.Add(new DataPoint(hmTimes[i], Math.Abs(hmValues[i])));
                    hmLineSeriesList.Add(hmLineSeries);

                    for (int i = 0; i < Math.Min(hmValues.Length, hmTimes.Length); i++)
                    {
                        var sp = new ScatterPoint(hmTimes[i], Math.Abs(hmValues[i]), double.NaN, double.NaN, new NewDataPointProperties { LineNumber = _selectedLine?.LineNumber ?? 0, StationDataIndex = station.AveragedDataId, Channel = "HM", GateIndex = i, IsRawData = false });
                        bool isEnabled = station.HM_InUseFlags != null && i < station.HM_InUseFlags.Length && station.HM_InUseFlags[i] == 1;
                        if (station.HM_VoltageValues_STD != null && i < station.HM_VoltageValues_STD.Length)
                        {
                            var std = Math.Abs(station.HM_VoltageValues_STD[i]);
                            var yu = Math.Abs(hmValues[i]) * (1.0 + std);
                            var yl = Math.Abs(hmValues[i]) / (1.0 + std);
                            if (isEnabled)
                            {
                                hmErrorLineSeries_Valid.Points.Add(new DataPoint(hmTimes[i], yl)); hmErrorLineSeries_Valid.Points.Add(new DataPoint(hmTimes[i], yu)); hmErrorLineSeries_Valid.Points.Add(DataPoint.Undefined);
                            }
                            else
                            {
                                hmErrorLineSeries_Invalid.Points.Add(new DataPoint(hmTimes[i], yl)); hmErrorLineSeries_Invalid.Points.Add(new DataPoint(hmTimes[i], yu)); hmErrorLineSeries_Invalid.Points.Add(DataPoint.Undefined);
                            }
                        }

                        if (!isEnabled)
                        {
                            hmDisabledSeries.Points.Add(sp);
                        }
                        else
                        {
                            if (station.HM_VoltageValues[i] < 0 && !useRhoa)
                                hmNegativeSeries.Points.Add(sp);
                            else
                                hmPositiveSeries.Points.Add(sp);
                        }
                    }
                }
            }

            // The order of addition sets the drawing order: background lines first, then error
            // bars, then scatter points on top. Error series are skipped when empty, whereas the
            // scatter series are added even when they hold no points.
            if (lmCheckBox.IsChecked == true)
            {
                foreach (var ls in lmLineSeriesList) plotModel.Series.Add(ls);
                if (lmErrorLineSeries_Valid.Points.Any()) plotModel.Series.Add(lmErrorLineSeries_Valid);
                if (lmErrorLineSeries_Invalid.Points.Any()) plotModel.Series.Add(lmErrorLineSeries_Invalid);
                plotModel.Series.Add(lmPositiveSeries);
                plotModel.Series.Add(lmNegativeSeries);
                plotModel.Series.Add(lmDisabledSeries);
            }
            // Add HM series and error lines
            if (hmCheckBox.IsChecked == true)
            {
                foreach (var ls in hmLineSeriesList) plotModel.Series.Add(ls);
                if (hmErrorLineSeries_Valid.Points.Any()) plotModel.Series.Add(hmErrorLineSeries_Valid);
                if (hmErrorLineSeries_Invalid.Points.Any()) plotModel.Series.Add(hmErrorLineSeries_Invalid);
                plotModel.Series.Add(hmPositiveSeries);
                plotModel.Series.Add(hmNegativeSeries);
                plotModel.Series.Add(hmDisabledSeries);
            }
            // The new model drops any earlier 'Selected Points' overlay, which lived in the old
            // model; _selectedDataPoints still holds the earlier points, whose tags remain usable
            // by EnableData and DisableData.
            DataPlotView.Model = plotModel;
            DataPlotView.InvalidatePlot(true);
        }

        /// <summary>
        /// Try to find inversion models for selected sounding + selected inversion name and plot them in ModelPlotView
        /// </summary>
        private void TryPlotSelectedInversionModels(IEnumerable<StationStackData>? preselectedStations = null)
        {
            // Every early exit and any exception clears the model plot, so after this method
            // ModelPlotView shows either the matches for the current choice or nothing.
            try
            {
                if (_temProjectService == null || _selectedLine == null) { ClearModelPlot(); return; }
                var invName = SelectInversionDropDown.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(invName)) { ClearModelPlot(); return; }

                // determine currently selected sounding ids: prefer pre-selected station stacks (passed from selection handler)
                List<StationStackData> selStations = preselectedStations != null ? preselectedStations.ToList() : new List<StationStackData>();
                // A caller that has already resolved the stations passes them in; null means
                // SoundingListView is read again, while an empty sequence is used as it is and
                // clears the plot.
                if (preselectedStations == null)
                {
                    var selected = SoundingListView.SelectedItems.Cast<object>().ToList();
                    var allStationData = _temProjectService.GetStationStackData(_selectedLine.LineNumber).ToList();
                    selStations = selected.Select(item => allStationData.FirstOrDefault(s => s.StationId == (string)item.GetType().GetProperty("StationID")?.GetValue(item)))
                        .OfType<StationStackData>()
                        .ToList();
                }

                if (!selStations.Any()) { ClearModelPlot(); return; }

                // Models are matched to soundings by AveragedDataId, not by station ID; for
                // example, selected stations with ids 12 and 15 pull every model of the chosen
                // name on this line whose AverageDataID is 12 or 15.
                var stationIds = new HashSet<long>(selStations.Select(s => s.AveragedDataId));

                // find inversion models matching name and any selected sounding id
                var matches = _temProjectService.InversionModels
                    .Where(m => m.LineNumber == _selectedLine.LineNumber && m.InversionName == invName && stationIds.Contains(m.AverageDataID))
                    .ToList();

                if (!matches.Any()) { ClearModelPlot(); return; }

                PlotInversionModels1D(matches);
            }
            catch { ClearModelPlot(); }
        }

        private void ClearModelPlot()
        {
            ModelPlotView.Model = new PlotModel();
            ModelPlotView.InvalidatePlot(true);
        }

        /// <summary>
        /// Calculate dynamic axis bounds for inversion models
        /// </summary>
        private (double max, double min, double depth) Calculatebount(List<Model> _modelList)
        { 
            double resistivityMax = _modelList.Max(m => m.Resistivity.Max());
            double resistivityMin = _modelList.Min(m => m.Resistivity.Min());
            double depthMax = _modelList.Max(m => m.DOI);

            var resistivityMinRounded = Math.Pow(10, Math.Floor(Math.Log10(resistivityMin)));
            var resistivityMaxRounded = Math.Pow(10, Math.Ceiling(Math.Log10(resistivityMax)));

            var depthMaxRounded = depthMax * 2;

            return (resistivityMaxRounded, resistivityMinRounded, depthMaxRounded);

        }

        /// <summary>
        /// Calculate bounds for inversion models based on resistivity and DOI values
        /// </summary>
        private (double resistivityMax, double resistivityMin, double depthMax) CalculateBoundsForInversionModels(List<InversionModel> inversionModels)
        {
            // Starting at the infinities lets the first model with resistivities set both bounds;
            // models with no resistivities are skipped entirely, for depth as well.
            double resistivityMaxAll = double.NegativeInfinity;
            double resistivityMinAll = double.PositiveInfinity;
            double depthMaxAll = 0d;

            foreach (var im in inversionModels)
            {
                var res = im.Resistivity ?? Array.Empty<double>();
                if (res.Length == 0) continue;
                // Only positive values count, so the decade rounding below can take a logarithm; a
                // model with no positive value contributes 1e-3 as its minimum and 1.0 as its
                // maximum.
                var localMin = res.Where(v => v > 0).DefaultIfEmpty(1e-3).Min();
                var localMax = res.Where(v => v > 0).DefaultIfEmpty(1.0).Max();
                resistivityMinAll = Math.Min(resistivityMinAll, localMin);
                resistivityMaxAll = Math.Max(resistivityMaxAll, localMax);

                var thicks = im.Thickness ?? Array.Empty<double>();
                var cum = new System.Collections.Generic.List<double>();
                double acc = 0;
                // At most res.Length - 1 thicknesses are used, one per layer boundary; for
                // example, 3 resistivities with 5 thicknesses give two cumulative depths. NaN,
                // infinite or negative thicknesses add 0.
                int nCum = Math.Max(0, Math.Min(thicks.Length, Math.Max(0, res.Length - 1)));
                for (int i = 0; i < nCum; i++)
                {
                    var t = thicks[i];
                    if (double.IsNaN(t) || double.IsInfinity(t)) t = 0;
                    acc += Math.Max(0, t);
                    cum.Add(acc);
                }
                var modelDepth = cum.Count > 0 ? cum.Last() : 0.0;
                // Model depth is the deeper of the last layer boundary and the DOI; for example,
                // boundaries at 5 and 25 m with a DOI of 40 give 40.
                if (im.DOI.HasValue) modelDepth = Math.Max(modelDepth, im.DOI.Value);

                depthMaxAll = Math.Max(depthMaxAll, modelDepth);
            }

            // Bounds are widened to whole decades: a minimum of 37 becomes 10 and a maximum of 450
            // becomes 1000, while exact powers of ten stay unchanged.
            var resistivityMin = Math.Pow(10, Math.Floor(Math.Log10(resistivityMinAll)));
            var resistivityMax = Math.Pow(10, Math.Ceiling(Math.Log10(resistivityMaxAll)));

            var depthMax = depthMaxAll;

            return (resistivityMax, resistivityMin, depthMax);
        }

        /// <summary>
        /// Plot inversion models as step line (log X) with depth (cumulative thickness) on Y
        /// </summary>
        private void PlotInversionModels1D(List<InversionModel> inversionModels)
        {
            // Draws each matched model as a black staircase of resistivity against depth on one
            // shared plot, with a log resistivity axis and an inverted linear depth axis, plus a
            // dashed red DOI line for each model with a positive DOI. Layers become cumulative
            // boundary depths by the same rules CalculateBoundsForInversionModels uses to set the
            // axis ranges.
            var plotModel = new PlotModel { Title = "1D Resistivity Model" };

            // calculate dynamic bounds
            var (resistivityMax, resistivityMin, depthMax) = CalculateBoundsForInversionModels(inversionModels);
            // override with calculated values
            var rX = resistivityMin;
            var rX2 = resistivityMax;
            var depthMaxCalculated = depthMax;

            // prepare parsed models with cumulative depth lists
            var parsed = new List<(double[] res, List<double> cum, double? doi, string label)>();
            foreach (var m in inversionModels)
            {
                var res = m.Resistivity ?? Array.Empty<double>();
                var thick = m.Thickness ?? Array.Empty<double>();
                if (res.Length == 0) continue;
                var cum = new List<double>();
                double acc = 0;
                int n = Math.Max(0, Math.Min(thick.Length, Math.Max(0, res.Length - 1)));
                for (int i = 0; i < n; i++)
                {
                    var t = thick[i];
                    if (double.IsNaN(t) || double.IsInfinity(t)) t = 0;
                    acc += Math.Max(0, t);
                    cum.Add(acc);
                }
                // The label falls back to the AveragedDataId; the lookup searches all project
                // stations, not just this line, and any exception from it keeps the fallback.
                var label = $"AvgID {m.AverageDataID}";
                try
                {
                    // try to find a station stack for nicer label
                    var st = _temProjectService.StationStackData.FirstOrDefault(s => s.AveragedDataId == m.AverageDataID);
                    if (st != null && !string.IsNullOrWhiteSpace(st.StationId)) label = $"Station {st.StationId}";
                }
                catch { }
                parsed.Add((res, cum, m.DOI, label));
            }

            // Reached when every model had an empty resistivity array.
            if (!parsed.Any()) { ClearModelPlot(); return; }

            // X axis: LOG scale for resistivity
            var xAxis = new LogarithmicAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Resistivity (Ohm-m)",
                Minimum = rX,
                Maximum = rX2,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            };
            plotModel.Axes.Add(xAxis);

            // Y axis: inverted (0 top, depthMax bottom) - LINEAR scale for depth
            var yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Depth (m)",
                Minimum = 0,
                Maximum = depthMaxCalculated*1.2,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                StartPosition = 1,
                EndPosition = 0
            };
            // The depth axis runs 20% past the deepest model so the last layer stays visible: a
            // deepest depth of 40 m gives a range of 0 to 48 m. StartPosition 1 and EndPosition 0
            // put depth 0 at the top.
            plotModel.Axes.Add(yAxis);

            foreach (var p in parsed)
            {
                var res = p.res;
                var cum = p.cum;
                var doi = p.doi;
                var label = p.label;
                // n counts layers while cum holds at most n - 1 boundaries, so res[li + 1] below
                // exists whenever the li + 1 < n guard passes.
                int n = res.Length;

                // Create step-like line to produce stair area chart effect
                // Start: point at (first resistivity, 0) - surface
                var lineSeries = new OxyPlot.Series.LineSeries
                {
                    Color = OxyColors.Black,
                    StrokeThickness = 2,
                    Title = label
                };

                // Start from first point at surface
                double prevDepth = 0;
                // Values are clamped to 1e-6 because a log axis cannot show zero or negative
                // resistivity.
                lineSeries.Points.Add(new DataPoint(Math.Max(res[0], 1e-6), prevDepth));

                // For each cumulative depth, add both (same resistivity, prev depth) and (same resistivity, new depth) to create step effect
                for (int li = 0; li < cum.Count; li++)
                {
                    // For example, res [100, 10, 1000] with cum [5, 25] gives the points (100,0),
                    // (100,5), (10,5), (10,25), (1000,25) and finally (1000, axis maximum): a
                    // staircase whose vertical runs are the layers.
                    double currentDepth = cum[li];
                    // Point at boundary with same resistivity (creates vertical step)
                    lineSeries.Points.Add(new DataPoint(Math.Max(res[li], 1e-6), currentDepth));
                    // Point at next value with same depth (creates horizontal step) if not last
                    if (li + 1 < n)
                        lineSeries.Points.Add(new DataPoint(Math.Max(res[li + 1], 1e-6), currentDepth));
                    prevDepth = currentDepth;
                }

                // Ensure final point reaches maximum depth
                lineSeries.Points.Add(new DataPoint(Math.Max(res[n - 1], 1e-6), yAxis.Maximum));

                plotModel.Series.Add(lineSeries);

                // DOI horizontal line if present
                if (doi.HasValue && doi.Value > 0)
                {
                    // The DOI line spans the full resistivity axis; with several models, one line
                    // is drawn for each model whose DOI is positive.
                    var doiLine = new LineAnnotation
                    {
                        Type = LineAnnotationType.Horizontal,
                        Y = doi.Value,
                        Color = OxyColors.Red,
                        LineStyle = LineStyle.Dash,
                        StrokeThickness = 2,
                        MinimumX = xAxis.Minimum,
                        MaximumX = xAxis.Maximum
                    };
                    plotModel.Annotations.Add(doiLine);
                }
            }

            ModelPlotView.Model = plotModel;
            ModelPlotView.InvalidatePlot(true);
        }

        // Button event handlers for Enable/Disable data
        private void EnableData_Click(object sender, RoutedEventArgs e)
        {
            // Same action as Ctrl+E in Model1D_PreviewKeyDown.
            EnableData();
        }

        private void DisableData_Click(object sender, RoutedEventArgs e)
        {
            DisableData();
        }

        /// <summary>
        /// Plot selection start - following MainWindow pattern exactly
        /// </summary>
        private void PlotView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left press starts a selection, and only on a plot that already has a model;
            // any earlier 'Selected Points' overlay is removed first so its copies are not caught
            // by the next drag.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var plotView = (PlotView)sender;
                if (plotView.Model == null) return;

                // Start rectangle selection
                _selectionStart = new ScreenPoint(e.GetPosition(plotView).X, e.GetPosition(plotView).Y);
                // The end starts equal to the start, so a click without dragging gives a zero-size
                // selection.
                _selectionEnd = _selectionStart;
                _isSelecting = true;
                _currentSelectionPlot = plotView;

                // Clear previous selection series
                ClearSelectionSeries();

                // Create initial selection rectangle on PlotView canvas
                CreateCanvasSelectionRectangle(plotView);

                plotView.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Update selection rectangle during mouse move - following MainWindow pattern
        /// </summary>
        private void PlotView_MouseMove(object sender, MouseEventArgs e)
        {
            var plotView = (PlotView)sender;

            // Ignores moves from other plots and moves with no drag in progress; only the overlay
            // follows the pointer, and the plot model is not redrawn during the drag.
            if (_isSelecting && _currentSelectionPlot == plotView)
            {
                _selectionEnd = new ScreenPoint(e.GetPosition(plotView).X, e.GetPosition(plotView).Y);
                UpdateCanvasSelectionRectangle(plotView, _selectionStart, _selectionEnd);
            }
        }

        /// <summary>
        /// Finish selection and collect data points - following MainWindow pattern
        /// </summary>
        private void PlotView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag by converting both corner pixels to data values through the bottom and
            // left axes, then taking every ScatterSeries point whose X and |Y| fall inside the
            // box, disabled points included. The chosen points are echoed as a black 'Selected
            // Points' series and kept in _selectedDataPoints for EnableData and DisableData.
            if (_isSelecting)
            {
                _isSelecting = false;
                var plotView = (PlotView)sender;
                var plotModel = plotView.Model;

                // Remove selection rectangle
                HideCanvasSelectionRectangle(plotView);

                if (plotModel != null)
                {
                    // Get axes
                    var xAxis = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                    // The left axis is taken as Y, which is the dB/dt or Rhoa axis that
                    // PlotSelectedSoundings builds.
                    var leftAxis = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);

                    if (xAxis != null && leftAxis != null)
                    {
                        // Convert screen coordinates to data coordinates
                        var x1 = xAxis.InverseTransform(_selectionStart.X);
                        var x2 = xAxis.InverseTransform(_selectionEnd.X);
                        var y1 = leftAxis.InverseTransform(_selectionStart.Y);
                        var y2 = leftAxis.InverseTransform(_selectionEnd.Y);

                        // Get selection bounds
                        var minX = Math.Min(x1, x2);
                        // Min and max are taken because a drag can go in any direction; dragging
                        // up and to the left still gives minX below maxX and minY below maxY.
                        var maxX = Math.Max(x1, x2);
                        var minY = Math.Min(y1, y2);
                        var maxY = Math.Max(y1, y2);

                        // Clear previous selection data
                        _selectedDataPoints.Clear();

                        // Collect data points that fall within selection bounds from all series
                        foreach (var series in plotModel.Series.OfType<ScatterSeries>())
                        {
                            for (int i = 0; i < series.Points.Count; i++)
                            {
                                var point = series.Points[i];
                                // Check if point is within the selection bounds
                                if (point.X >= minX && point.X <= maxX && Math.Abs(point.Y) >= minY && Math.Abs(point.Y) <= maxY)
                                {
                                    _selectedDataPoints.Add(point);
                                }
                            }
                        }

                        // Add selected data points series to plot
                        AddSelectedDataPointsSeries(plotModel, _selectedDataPoints);

                        // Store selection coordinates for reference
                        StoreLastSelection(plotView, minX, maxX, minY, maxY);
                    }
                }

                plotView.InvalidatePlot(true);
            }
        }

        // Create a canvas-based selection rectangle on Canvas overlay
        private void CreateCanvasSelectionRectangle(PlotView plotView)
        {
            // The overlay is built once per plot view: a rectangle inside a transparent canvas
            // that ignores hit testing, so mouse events still reach the PlotView underneath. Later
            // calls only reset it to a zero-size box at _selectionStart and show it.
            if (!_selectionCanvasRectangles.ContainsKey(plotView))
            {
                var rect = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(120, 0, 0, 255)),
                    Stroke = Brushes.Black,
                    StrokeThickness = 1,
                    Visibility = Visibility.Hidden
                };

                _selectionCanvasRectangles[plotView] = rect;

                if (!_selectionCanvases.ContainsKey(plotView))
                {
                    var canvas = new Canvas
                    {
                        Background = Brushes.Transparent,
                        IsHitTestVisible = false
                    };

                    _selectionCanvases[plotView] = canvas;
                    UpdateCanvasPosition(plotView, canvas);

                    // Rehosting the canvas on each resize keeps it the same size as the plot it
                    // covers.
                    plotView.SizeChanged += (s, e) => UpdateCanvasPosition(plotView, canvas);
                }

                _selectionCanvases[plotView].Children.Add(rect);
            }

            if (_selectionCanvasRectangles.TryGetValue(plotView, out var r))
            {
                Canvas.SetLeft(r, _selectionStart.X);
                Canvas.SetTop(r, _selectionStart.Y);
                r.Width = 0;
                r.Height = 0;
                r.Visibility = Visibility.Visible;
            }
        }

        // Update canvas rectangle
        private void UpdateCanvasSelectionRectangle(PlotView plotView, ScreenPoint start, ScreenPoint end)
        {
            // Creates the overlay if a move arrives before any mouse-down has set it up.
            if (!_selectionCanvases.ContainsKey(plotView) || !_selectionCanvasRectangles.ContainsKey(plotView))
            {
                CreateCanvasSelectionRectangle(plotView);
            }

            var rect = _selectionCanvasRectangles[plotView];
            // Left and top take the smaller coordinates, and width and height the absolute
            // differences, so dragging from (200, 150) to (120, 90) gives a box at (120, 90) sized
            // 80 by 60.
            var left = Math.Min(start.X, end.X);
            var top = Math.Min(start.Y, end.Y);
            var width = Math.Abs(end.X - start.X);
            var height = Math.Abs(end.Y - start.Y);

            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            rect.Width = width;
            rect.Height = height;
            rect.Visibility = Visibility.Visible;

            _currentSelectionPlot = plotView;

            if (plotView.Model != null)
            {
                var xAxis = plotView.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                var yAxis = plotView.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);

                if (xAxis != null && yAxis != null)
                {
                    var minX = Math.Min(xAxis.InverseTransform(start.X), xAxis.InverseTransform(end.X));
                    var maxX = Math.Max(xAxis.InverseTransform(start.X), xAxis.InverseTransform(end.X));
                    var minY = Math.Min(yAxis.InverseTransform(start.Y), yAxis.InverseTransform(end.Y));
                    var maxY = Math.Max(yAxis.InverseTransform(start.Y), yAxis.InverseTransform(end.Y));

                    _selectionCoordinates[plotView] = (minX, maxX, minY, maxY);
                }
            }
        }

        // Hide canvas rectangle
        private void HideCanvasSelectionRectangle(PlotView plotView)
        {
            // Collapsed rather than removed, so the same rectangle is reused on the next drag.
            if (_selectionCanvasRectangles.ContainsKey(plotView))
            {
                _selectionCanvasRectangles[plotView].Visibility = Visibility.Collapsed;
            }
        }

        // Update canvas position
        private void UpdateCanvasPosition(PlotView plotView, Canvas canvas)
        {
            // Inside a Grid the canvas copies the plot's row, column, spans and margin so it lies
            // over the plot; in any other panel it copies only size and margin. The canvas is
            // removed and re-added each time, and a Z index of 1000 keeps it above the plot. When
            // the parent is neither, the canvas is not attached.
            if (plotView.Parent is Grid grid)
            {
                if (grid.Children.Contains(canvas))
                {
                    grid.Children.Remove(canvas);
                }

                canvas.Width = plotView.ActualWidth;
                canvas.Height = plotView.ActualHeight;
                canvas.Margin = plotView.Margin;
                Grid.SetRow(canvas, Grid.GetRow(plotView));
                Grid.SetColumn(canvas, Grid.GetColumn(plotView));
                Grid.SetRowSpan(canvas, Grid.GetRowSpan(plotView));
                Grid.SetColumnSpan(canvas, Grid.GetColumnSpan(plotView));

                grid.Children.Add(canvas);
                Panel.SetZIndex(canvas, 1000);
            }
            else if (VisualTreeHelper.GetParent(plotView) is Panel parentPanel)
            {
                if (parentPanel.Children.Contains(canvas))
                {
                    parentPanel.Children.Remove(canvas);
                }

                canvas.Width = plotView.ActualWidth;
                canvas.Height = plotView.ActualHeight;
                canvas.Margin = plotView.Margin;

                parentPanel.Children.Add(canvas);
                Panel.SetZIndex(canvas, 1000);
            }
        }

        /// <summary>
        /// Clear selection series - following MainWindow pattern
        /// </summary>
        private void ClearSelectionSeries()
        {
            // Removes every series whose title contains 'Selected'; among the series built in this
            // window, only the 'Selected Points' overlay matches.
            if (DataPlotView.Model != null)
            {
                var selectionSeries = DataPlotView.Model.Series.Where(s => s.Title?.Contains("Selected") == true).ToList();
                foreach (var series in selectionSeries)
                {
                    DataPlotView.Model.Series.Remove(series);
                }
            }
        }

        /// <summary>
        /// Add selected data points series to plot model
        /// </summary>
        private void AddSelectedDataPointsSeries(PlotModel plotModel, List<ScatterPoint> selectedDataPoints)
        {
            // The copies carry no Tag, so even if a later selection caught them, EnableData and
            // DisableData would skip them when reading tags.
            if (selectedDataPoints.Any())
            {
                var selectedSeries = new ScatterSeries
                {
                    Title = "Selected Points",
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 4,
                    MarkerFill = OxyColors.Black,
                    MarkerStroke = OxyColors.Black,
                    MarkerStrokeThickness = 1
                };

                foreach (var point in selectedDataPoints)
                {
                    selectedSeries.Points.Add(new ScatterPoint(point.X, point.Y));
                }

                plotModel.Series.Add(selectedSeries);
            }
        }

        /// <summary>
        /// Store last selection information
        /// </summary>
        private void StoreLastSelection(PlotView plotView, double minX, double maxX, double minY, double maxY)
        {
            _selectionCoordinates[plotView] = (minX, maxX, minY, maxY);
        }

        /// <summary>
        /// Sends the tags of the selected points to the plot service, then rebuilds the data plot;
        /// points without NewDataPointProperties are skipped, and nothing happens when no points
        /// are selected. The rebuild also removes the selection overlay.
        /// </summary>
        private void EnableData()
        {
            if (_selectedDataPoints.Count > 0 && _temDataPlotService != null)
            {
                // Extract NewDataPointProperties from ScatterPoint.Tag
                var newDataPointProperties = new List<NewDataPointProperties>();
                foreach (var point in _selectedDataPoints)
                {
                    // Check if Tag contains NewDataPointProperties
                    if (point.Tag is NewDataPointProperties props)
                    {
                        newDataPointProperties.Add(props);
                    }
                }

                // Enable data point flags for selected points
                _temDataPlotService.EnableDataPointFlags(newDataPointProperties);

                // Replot to reflect changes
                RefreshPlot();

                // Clear selection after enabling data
                _selectedDataPoints.Clear();
            }
        }

        /// <summary>
        /// Mirror of EnableData that calls DisableDataPointFlags instead.
        /// </summary>
        private void DisableData()
        {
            if (_selectedDataPoints.Count > 0 && _temDataPlotService != null)
            {
                // Extract NewDataPointProperties from ScatterPoint.Tag
                var newDataPointProperties = new List<NewDataPointProperties>();
                foreach (var point in _selectedDataPoints)
                {
                    // Check if Tag contains NewDataPointProperties
                    if (point.Tag is NewDataPointProperties props)
                    {
                        newDataPointProperties.Add(props);
                    }
                }

                // Disable data point flags for selected points
                _temDataPlotService.DisableDataPointFlags(newDataPointProperties);

                // Replot to reflect changes
                RefreshPlot();

                // Clear selection after disabling data
                _selectedDataPoints.Clear();            
            }
        }

        /// <summary>
        /// Refresh currently displayed plot without changing selection
        /// </summary>
        private void RefreshPlot()
        {
            // Trigger re-plot of currently selected soundings
            var selectedItems = SoundingListView.SelectedItems.Cast<object>().ToList();
            // Rebuilds only the data plot from the current list selection and options; the model
            // plot is left as it is.
            if (selectedItems.Any() && _temProjectService != null && _selectedLine != null)
            {
                var allStationData = _temProjectService.GetStationStackData(_selectedLine.LineNumber).ToList();
                var selectedStations = selectedItems
                    .Select(item => allStationData.FirstOrDefault(s => s.StationId == (string)item.GetType().GetProperty("StationID")?.GetValue(item)))
                    .OfType<StationStackData>()
                    .ToList();

                if (selectedStations.Any())
                {
                    // Always Use rhoa if checkbox is checked, otherwise use voltage (current plus)
                    bool useRhoa = Rhoa_CheckBox.IsChecked ?? false;
                    PlotSelectedSoundings(selectedStations, useRhoa, LM_CheckBox, HM_CheckBox);
                }
            }
        }

        /// <summary>
        /// Apply Lat/Lon/Elev from textboxes to selected station, recompute UTM and save
        /// </summary>
        private async void ApplyGpsPosition_Click(object sender, RoutedEventArgs e)
        {
            // Writes the edited coordinates to the first selected station and converts latitude
            // and longitude to UTM with the WGS 84 setting. It then saves in order: station
            // positions and profile distances first, then inversion-model positions and their
            // profile distances for the line. The sounding list is rebuilt because profile
            // distances, and so the order, can change; re-selecting the same StationID redraws the
            // plots and refills the textboxes.
            if (_temProjectService == null || _selectedLine == null) return;

            try
            {
                var item = SoundingListView.SelectedItems.Cast<object>().FirstOrDefault();
                if (item == null) { System.Windows.MessageBox.Show("Select a station first.", "Info", MessageBoxButton.OK, MessageBoxImage.Information); return; }

                string stationId = (string)item.GetType().GetProperty("StationID")?.GetValue(item);

                // find station in project data
                var allStationData = _temProjectService.GetStationStackData(_selectedLine.LineNumber).ToList();
                var station = allStationData.FirstOrDefault(s => s.StationId == stationId);
                if (station == null) { System.Windows.MessageBox.Show("Station not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                // parse lat/lon/elev
                double lat, lon, elev;
                // Parsing uses the current culture, the same one ToString used when filling the
                // textboxes, and all three values must parse before the station is changed.
                if (!double.TryParse(LatitudeTextBox.Text, out lat) || !double.TryParse(LongitudeTextBox.Text, out lon) || !double.TryParse(ElevationTextBox.Text, out elev))
                {
                    System.Windows.MessageBox.Show("Enter valid latitude, longitude and elevation.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                station.Latitude = lat;
                station.Longitude = lon;
                station.Elevation = elev;

                // convert to UTM
                var converter = new LatLngUTMConverter("WGS 84");
                // lat, lon and elev hold the values parsed from the textboxes here.
                var utm = converter.convertLatLngToUtm(lat, lon);
                // store UTMX/UTMY in meters and Z (elevation) in project's native unit
                station.UtmX = utm.Easting;
                station.UtmY = utm.Northing;
                station.UtmZ = elev; // native Elev unit used by project

                // mark dirty and recalc/save
                _temProjectService.MarkLineAsModified(_selectedLine.LineNumber);
                // Recalculation runs before SaveModifiedStationsAsync, so any distances it changes
                // are in place when the save runs.
                _temProjectService.RecalculateProfileDistancesForLine(_selectedLine.LineNumber);
                await _temProjectService.SaveModifiedStationsAsync();

                // update any inversion models for this station so maps/profile respect new position
                _temProjectService.UpdateInversionModelPositionsForStation(_selectedLine.LineNumber, station.AveragedDataId, station.UtmX, station.UtmY, station.UtmZ ?? elev, station.Elevation, station.Latitude ?? lat, station.Longitude ?? lon);
                _temProjectService.RecalculateInversionModelProfileLocalDistanceForLine(_selectedLine.LineNumber);
                await _temProjectService.SaveInversionModelsForLineAsync(_selectedLine.LineNumber);

                // refresh station list and selection (preserve selected station if possible)
                var fresh = _temProjectService.GetStationStackData(_selectedLine.LineNumber).ToList();
                // New anonymous items replace the old list, so the previous selection is found
                // again by StationID below.
                SoundingListView.ItemsSource = fresh.OrderBy(s => s.ProfileDistance).Select(s => new { StationID = s.StationId }).ToList();

                // restore selection to same station if present
                var newItem = SoundingListView.Items.Cast<object>().FirstOrDefault(it =>
                {
                    var prop = it.GetType().GetProperty("StationID");
                    return prop != null && (string)prop.GetValue(it) == stationId;
                });
                if (newItem != null)
                {
                    // Setting SelectedItem raises SoundingListView_SelectionChanged, which replots
                    // and rewrites the textboxes from the updated station.
                    SoundingListView.SelectedItem = newItem;
                }

                TryRefreshMainWindowPlots();
                System.Windows.MessageBox.Show("GPS position updated.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Catches exceptions from the conversion and the awaited saves so they do not
                // escape this async void handler.
                System.Windows.MessageBox.Show("Failed to apply GPS: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

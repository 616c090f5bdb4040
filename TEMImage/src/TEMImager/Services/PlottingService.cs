/*
 * Builds and updates the OxyPlot views of a WPF window. It creates the LM, HM and model plot
 * models with the same fixed left and right margins, and gives every view its own controller with
 * the left and right mouse-button bindings and the Ctrl-key bindings removed. It also moves a blue
 * vertical marker line drawn on WPF canvases, recolours the model plot from the colorbar settings
 * in UserSettings, and adds or removes a scatter series marking selected points.
 * InitializeVerticalLineCanvas must fill _canvasLines before UpdateVerticalLineCanvas can draw
 * anything. Selection series are found by the Tag string "SelectedDataPointsSeries", which
 * AddSelectedDataPointsSeries sets and the clearing code matches.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TEMImager.Helper;

namespace TEMImager.Services
{
    public class PlottingService
    {
        /// <summary>
        /// Taken from UserSettings.Instance in the constructor and read again at the start of
        /// ApplyColorScale and UpdateColorAxisPalette, so colour changes use whatever instance is
        /// current at call time.
        /// </summary>
        private UserSettings _userSettings;

        /// <summary>
        /// Zero padding and fixed margins, in OxyPlot units: every model passed to
        /// ApplySharedLayout gets left 75 and right 36. Top and bottom default to 2 and 42, and the
        /// model plot asks for a bottom of 60.
        /// </summary>
        internal static readonly OxyPlot.OxyThickness SharedPadding = new OxyPlot.OxyThickness(0);
        internal const double SharedLeftMargin = 75;
        internal const double SharedRightMargin = 36;
        internal const double DefaultTopMargin = 2;
        internal const double DefaultBottomMargin = 42;

        /// <summary>
        /// A null model is left alone and no exception is raised. Setting PlotMargins to concrete
        /// numbers replaces OxyPlot's automatic margins, so the plot area no longer depends on how
        /// wide the axis labels are.
        /// </summary>
        internal static void ApplySharedLayout(OxyPlot.PlotModel model, double? topMargin = null, double? bottomMargin = null)
        {
            if (model == null) return;
            model.Padding = SharedPadding;
            // Example: ApplySharedLayout(m) gives margins (75, 2, 36, 42), while
            // ApplySharedLayout(m, bottomMargin: 60) gives (75, 2, 36, 60).
            double t = topMargin ?? DefaultTopMargin;
            double b = bottomMargin ?? DefaultBottomMargin;
            model.PlotMargins = new OxyPlot.OxyThickness(SharedLeftMargin, t, SharedRightMargin, b);
        }

        // Events for plot updates
        public event EventHandler<PlotUpdatedEventArgs> PlotUpdated;
        public event EventHandler<ModelPlotEventArgs> ModelPlotUpdated;
        public event EventHandler<DataPlotEventArgs> DataPlotUpdated;

        /// <summary>
        /// Holds one marker Line per registered overlay canvas. UpdateVerticalLineCanvas skips any
        /// canvas that is not a key here.
        /// </summary>
        private readonly Dictionary<Canvas, Line> _canvasLines = new Dictionary<Canvas, Line>();
        /// <summary>
        /// Set to the last data-space x passed to UpdateVerticalLineCanvas; NaN after
        /// ClearVerticalLineCanvas or before any update.
        /// </summary>
        private double _currentVerticalLineX = double.NaN;

        public PlottingService()
        {
            _userSettings = UserSettings.Instance;
        }

        /// <summary>
        /// Initializes plot models for all plot views
        /// </summary>
        public void InitializePlotModels(PlotView lmPlotView, PlotView hmPlotView, PlotView modelPlotView, PlotView dataPlot)
        {
            // LM Plot Model
            var lmModel = new PlotModel
            {
                Title = "LM Data",
                Background = OxyColors.White,
                TitleFontSize = 12,
                TitlePadding = 0.1
            };
            // Uses the default top and bottom margins. Explicit margins keep the plot area the
            // same width as the HM and model plots.
            ApplySharedLayout(lmModel, topMargin: DefaultTopMargin, bottomMargin: DefaultBottomMargin);
            var lmBottomAxis = new LinearAxis { Position = AxisPosition.Bottom, Title = "x(m)", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.None };
            // Replaces the "x(m)" title given just above and blanks every tick label. The LM x
            // axis keeps its solid major gridlines but shows no text, while the HM bottom axis
            // keeps its title and labels.
            lmBottomAxis.Title = string.Empty;
            lmBottomAxis.LabelFormatter = _ => string.Empty;
            lmBottomAxis.AxisTitleDistance = 0;
            lmModel.Axes.Add(lmBottomAxis);
            // The format pads each label to 8 characters in scientific notation, so 0.00012
            // becomes " 1.2E-04".
            lmModel.Axes.Add(new LogarithmicAxis { Position = AxisPosition.Left, Title = "db/dt", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot, LabelFormatter = value => string.Format("{0,8:0.0E+00}", value) });

            // Title, ticks and labels are drawn transparent, so this right axis shows nothing on
            // the LM plot; it also has no gridlines. The "{0,4:0}" format rounds to whole numbers
            // in 4 characters, so 12.6 gives "  13".
            var data_fit_lm2 = new LinearAxis { Position = AxisPosition.Right, Title = "Data fit", AxisTitleDistance = 10, TitleColor = OxyColors.Transparent, TicklineColor = OxyColors.Transparent, TextColor = OxyColors.Transparent, MajorGridlineStyle = LineStyle.None, MinorGridlineStyle = LineStyle.None, LabelFormatter = value => string.Format("{0,4:0}", value) };
            lmModel.Axes.Add(data_fit_lm2);

            lmPlotView.Model = lmModel;

            // HM Plot Model
            var hmModel = new PlotModel
            {
                Title = "HM Data",
                Background = OxyColors.White,
                TitleFontSize = 12,
                TitlePadding = 0.1
            };
            ApplySharedLayout(hmModel, topMargin: DefaultTopMargin, bottomMargin: DefaultBottomMargin);
            hmModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "x(m)", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.None });
            hmModel.Axes.Add(new LogarithmicAxis { Position = AxisPosition.Left, Title = "db/dt", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot, LabelFormatter = value => string.Format("{0,8:0.0E+00}", value) });

            // Same hidden text as the LM right axis, but its colours leave gridlines alone, so its
            // solid major and dotted minor gridlines still draw.
            var data_fit_hm = new LinearAxis { Position = AxisPosition.Right, Title = "Data fit", AxisTitleDistance = 10, TitleColor = OxyColors.Transparent, TicklineColor = OxyColors.Transparent, TextColor = OxyColors.Transparent, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot, LabelFormatter = value => string.Format("{0,4:0}", value) };
            hmModel.Axes.Add(data_fit_hm);

            hmPlotView.Model = hmModel;

            // Model Plot Model
            var modelPlot = new PlotModel
            {
                Title = "Model Plot",
                Background = OxyColors.White,
                TitleFontSize = 12,
                TitlePadding = 0.1
            };
            // The bottom margin is 60 rather than 42, leaving room under the titled "Distance (m)"
            // axis.
            ApplySharedLayout(modelPlot, topMargin: DefaultTopMargin, bottomMargin: 60);
            modelPlot.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "Distance (m)", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot });
            // An IntervalLength of 20 asks OxyPlot for major ticks about 20 units apart on screen.
            // The "{0,10:00}" format gives at least two integer digits, padded to 10 characters: 5
            // becomes "        05".
            modelPlot.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "Elevation", MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot, IntervalLength = 20, LabelFormatter = value => string.Format("{0,10:00}", value) });

            // Unlike the LM and HM right axes, this one keeps visible title, ticks and labels.
            var dataFitLinearAxis = new LinearAxis { Position = AxisPosition.Right, Title = "Data fit", AxisTitleDistance = 10, MajorGridlineStyle = LineStyle.Solid, MinorGridlineStyle = LineStyle.Dot, LabelFormatter = value => string.Format("{0,4:0}", value) };
            modelPlot.Axes.Add(dataFitLinearAxis);

            modelPlotView.Model = modelPlot;

            // dataPlot only receives a controller here; this method gives it no model.
            SetupPlotControllers(lmPlotView, hmPlotView, dataPlot, modelPlotView);

            // Initial invalidation
            lmModel.InvalidatePlot(false);
            hmModel.InvalidatePlot(false);
            modelPlot.InvalidatePlot(false);
        }

        /// <summary>
        /// Sets up plot controllers with custom bindings
        /// </summary>
        private void SetupPlotControllers(PlotView lmPlotView, PlotView hmPlotView, PlotView dataPlot, PlotView modelPlotView)
        {
            // Four separate controllers, so unbinding on one view leaves the others as they are.
            // Bindings not removed below, such as the mouse wheel, stay as OxyPlot sets them.
            var lmController = new PlotController();
            var hmController = new PlotController();
            var dataPlotController = new PlotController();
            var modelPlotController = new PlotController();

            lmPlotView.Controller = lmController;
            hmPlotView.Controller = hmController;
            dataPlot.Controller = dataPlotController;
            modelPlotView.Controller = modelPlotController;

            // Unbind default mouse controls
            lmController.UnbindMouseDown(OxyMouseButton.Left);
            hmController.UnbindMouseDown(OxyMouseButton.Left);
            dataPlotController.UnbindMouseDown(OxyMouseButton.Left);
            modelPlotController.UnbindMouseDown(OxyMouseButton.Left);
            lmController.UnbindMouseDown(OxyMouseButton.Right);
            hmController.UnbindMouseDown(OxyMouseButton.Right);
            dataPlotController.UnbindMouseDown(OxyMouseButton.Right);
            modelPlotController.UnbindMouseDown(OxyMouseButton.Right);
            lmController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control);
            hmController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control);
            dataPlotController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control);
            modelPlotController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control);
            lmController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift);
            hmController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift);
            dataPlotController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift);
            modelPlotController.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Shift);

            // Unbind keyboard controls
            try
            {
                // Ctrl combined with Add, Subtract and the four arrow keys.
                foreach (var key in new[] { OxyKey.Add, OxyKey.Subtract, OxyKey.Up, OxyKey.Down, OxyKey.Left, OxyKey.Right })
                {
                    lmController.UnbindKeyDown(key, OxyModifierKeys.Control);
                    hmController.UnbindKeyDown(key, OxyModifierKeys.Control);
                    dataPlotController.UnbindKeyDown(key, OxyModifierKeys.Control);
                    modelPlotController.UnbindKeyDown(key, OxyModifierKeys.Control);
                }
            }
            catch
            {
                // If there's an error with unbinding, it's safe to ignore
            }
        }

        /// <summary>
        /// Initializes vertical line canvas elements
        /// </summary>
        public void InitializeVerticalLineCanvas(Canvas[] canvases)
        {
            foreach (var canvas in canvases)
            {
                // Each canvas gets one hidden, 1-pixel blue line pinned at the canvas origin. Its
                // endpoints are then in canvas coordinates, which match the axis Transform results
                // only if the canvas sits on the PlotView's top-left corner.
                var line = new Line
                {
                    Stroke = Brushes.Blue,
                    StrokeThickness = 1,
                    Visibility = Visibility.Hidden
                };

                Canvas.SetLeft(line, 0);
                Canvas.SetTop(line, 0);
                canvas.Children.Add(line);

                // Registering the same canvas twice adds a second Line to its Children, and the
                // dictionary then refers only to the newer one.
                _canvasLines[canvas] = line;
            }
        }

        /// <summary>
        /// Clears model plot series and resets state
        /// </summary>
        public void ClearModelPlotSeries(PlotView modelPlot)
        {
            // Annotations are cleared only when series exist. The title is blanked whenever a
            // model exists, and InvalidatePlot(true) refreshes the data.
            if (modelPlot.Model != null)
            {
                if (modelPlot.Model.Series.Count > 0)
                {
                    modelPlot.Model.Series.Clear();
                    modelPlot.Model.Annotations.Clear();
                }
                modelPlot.Model.Title = string.Empty;
                modelPlot.InvalidatePlot(true);
            }
            // Runs even when modelPlot has no model, hiding every marker line.
            ClearVerticalLineCanvas();
        }

        /// <summary>
        /// Updates vertical line position on canvases
        /// </summary>
        public void UpdateVerticalLineCanvas(double dataX, (PlotView plot, Canvas canvas)[] plotViewCanvasPairs)
        {
            // Stored before the loop, even if every pair below is skipped.
            _currentVerticalLineX = dataX;

            foreach (var (plot, canvas) in plotViewCanvasPairs)
            {
                // Pairs whose view has no model, or whose canvas was never registered, are ignored
                // and their lines keep their current state.
                if (plot.Model == null || !_canvasLines.ContainsKey(canvas)) continue;

                // Takes the first Bottom and first Left axis. In the models built above these are
                // the x axis and the db/dt or Elevation axis; the Right "Data fit" axis is never
                // used.
                var xAxis = plot.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                var yAxis = plot.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);

                if (xAxis == null || yAxis == null) continue;

                var line = _canvasLines[canvas];

                // Checked against each plot's current visible range. If one plot shows 0 to 1000,
                // an x of 1200 hides the line there while another plot with a wider range can
                // still show it.
                if (dataX < xAxis.ActualMinimum || dataX > xAxis.ActualMaximum)
                {
                    line.Visibility = Visibility.Hidden;
                    continue;
                }

                // Transform maps data values to screen pixels. Y1 comes from the left axis maximum
                // (top) and Y2 from its minimum (bottom), so the line spans the full height of the
                // plot area.
                double screenX = xAxis.Transform(dataX);
                double screenY1 = yAxis.Transform(yAxis.ActualMaximum);
                double screenY2 = yAxis.Transform(yAxis.ActualMinimum);

                // Non-finite screen values hide the line instead of being written into its
                // coordinates.
                if (double.IsNaN(screenX) || double.IsInfinity(screenX) ||
                    double.IsNaN(screenY1) || double.IsInfinity(screenY1) ||
                    double.IsNaN(screenY2) || double.IsInfinity(screenY2))
                {
                    line.Visibility = Visibility.Hidden;
                    continue;
                }

                line.X1 = screenX;
                line.X2 = screenX;
                line.Y1 = screenY1;
                line.Y2 = screenY2;
                line.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clears vertical line from all canvases
        /// </summary>
        public void ClearVerticalLineCanvas()
        {
            // Lines are only hidden, not removed, so a later UpdateVerticalLineCanvas can show
            // them again.
            foreach (var canvas in _canvasLines.Keys)
            {
                if (_canvasLines.ContainsKey(canvas))
                {
                    _canvasLines[canvas].Visibility = Visibility.Hidden;
                }
            }
            _currentVerticalLineX = double.NaN;
        }

        /// <summary>
        /// Applies color scale settings to plots
        /// </summary>
        public void ApplyColorScale(PlotView modelPlot, PlotView colorbarPlot, Func<double, double, List<double>> generateMajorLabelValues)
        {
            _userSettings = UserSettings.Instance;

            // Returns without any change when either view or its model is missing.
            if (modelPlot?.Model == null || colorbarPlot?.Model == null) return;

            var minMax = _userSettings.ColorbarSettings;
            // The caller's delegate receives min and max and supplies the major label values. It
            // runs before the colorbar axis lookup, so it is called even when the method then
            // returns early.
            var majorValues = generateMajorLabelValues(minMax.MinValue, minMax.MaxValue);

            var customAxis = colorbarPlot.Model.Axes.FirstOrDefault(a => a.Key == "ColorAxis") as CustomLogarithmicColorAxis;
            var mainCustomAxis = modelPlot.Model.Axes.FirstOrDefault(a => a.Key == "ColorAxis") as CustomLogarithmicColorAxis;

            // The colorbar must have a CustomLogarithmicColorAxis keyed "ColorAxis"; the model
            // plot's axis of that kind is optional.
            if (customAxis == null) return;

            customAxis.MajorLabelValues = majorValues;
            if (mainCustomAxis != null)
            {
                mainCustomAxis.MajorLabelValues = majorValues;
            }

            OxyPalette newPalette;

            // 256 is passed to every palette factory. An unknown or differently cased name falls
            // back to OxyPalettes.Jet(256), which is a different source from the "Jet" case's
            // ExternalPalette.CreateCustomJetPalette.
            switch (minMax.SelectedColormapName)
            {
                case "Jet":
                    newPalette = new OxyPalette(ExternalPalette.CreateCustomJetPalette(256));
                    break;
                case "Turbo":
                    newPalette = new OxyPalette(ExternalPalette.CreateTurboPalette(256));
                    break;
                case "Gist_ncar":
                    newPalette = new OxyPalette(ExternalPalette.CreateDistNcarPalette(256));
                    break;
                case "Rainbow":
                    newPalette = new OxyPalette(ExternalPalette.CreateRainbowPalette(256));
                    break;
                case "Gray":
                    newPalette = OxyPalettes.Gray(256);
                    break;
                case "Viridis":
                    newPalette = OxyPalettes.Viridis(256);
                    break;
                case "Plasma":
                    newPalette = OxyPalettes.Plasma(256);
                    break;
                case "Magma":
                    newPalette = OxyPalettes.Magma(256);
                    break;
                case "CET-R1":
                    newPalette = new OxyPalette(ExternalPalette.CreateCetR1Palette(256));
                    break;
                default:
                    newPalette = OxyPalettes.Jet(256);
                    break;
            }

            // The palette and limits are set before the series are recoloured, because
            // UpdateSeriesColors reads the axis Minimum and Maximum.
            UpdateColorAxisPalette(customAxis, mainCustomAxis, newPalette, modelPlot);

            modelPlot.InvalidatePlot(true);
            colorbarPlot.InvalidatePlot(true);
        }

        /// <summary>
        /// Updates color axis palette and series
        /// </summary>
        private void UpdateColorAxisPalette(CustomLogarithmicColorAxis colorAxis, CustomLogarithmicColorAxis mainColorAxis, OxyPalette newPalette, PlotView modelPlot)
        {
            _userSettings = UserSettings.Instance;
            
            colorAxis.Palette = newPalette;
            // High and low colours are the palette's last and first entries, so values above
            // Maximum or below Minimum take the end colours.
            colorAxis.HighColor = newPalette.Colors.Last();
            colorAxis.LowColor = newPalette.Colors.First();
            // Both axes get the same limits from ColorbarSettings.
            colorAxis.Minimum = _userSettings.ColorbarSettings.MinValue;
            colorAxis.Maximum = _userSettings.ColorbarSettings.MaxValue;

            if (mainColorAxis != null)
            {
                mainColorAxis.Palette = newPalette;
                mainColorAxis.HighColor = newPalette.Colors.Last();
                mainColorAxis.LowColor = newPalette.Colors.First();
                mainColorAxis.Minimum = _userSettings.ColorbarSettings.MinValue;
                mainColorAxis.Maximum = _userSettings.ColorbarSettings.MaxValue;
            }

            UpdateSeriesColors(modelPlot, newPalette, colorAxis);
        }

        /// <summary>
        /// Updates series colors based on new palette
        /// </summary>
        private void UpdateSeriesColors(PlotView modelPlot, OxyPalette newPalette, CustomLogarithmicColorAxis colorAxis)
        {
            foreach (var series in modelPlot.Model.Series)
            {
                if (series is HeatMapSeries heatMapSeries)
                {
                    // The key is cleared and then set to "ColorAxis", so each heat map ends up
                    // bound to that key whatever key it had before.
                    heatMapSeries.ColorAxisKey = null;
                    heatMapSeries.ColorAxisKey = "ColorAxis";
                }
                else if (series is RectangleBarSeries rectBarSeries)
                {
                    // Bars are coloured by their position on a log10 scale. Example: Minimum 1,
                    // Maximum 1000 and 256 colours give minVal 0 and range 3. A resistivity of 10
                    // gives (1/3)*256 = 85.3, which becomes index 85.
                    var minVal = Math.Log10(colorAxis.Minimum);
                    var maxVal = Math.Log10(colorAxis.Maximum);
                    var range = maxVal - minVal;
                    var numColors = newPalette.Colors.Count;

                    foreach (var item in rectBarSeries.Items)
                    {
                        // Items that are not ResistivityBarItem, and series of any other type,
                        // keep their colours.
                        if (item is ResistivityBarItem resItem)
                        {
                            var floorVal = Math.Log10(resItem.Resistivity);
                            var index = (int)(((floorVal - minVal) / range) * numColors);
                            // Keeps edge values in range. Resistivity 1000 gives 256, clamped to
                            // 255. Resistivity 0.5 gives -25.7, which truncates to -25 and is
                            // clamped to 0.
                            index = Math.Clamp(index, 0, numColors - 1);
                            resItem.Color = newPalette.Colors[index];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds selected data points series to plot
        /// </summary>
        public void AddSelectedDataPointsSeries(PlotModel plotModel, List<ScatterPoint> selectedDataPoints)
        {
            // The marker size is twice that of the first ScatterSeries in the model, so a first
            // series with size 3 gives 6. With no scatter series it is 2.
            double markerSize = 2.0;
            var firstScatterSeries = plotModel.Series.OfType<ScatterSeries>().FirstOrDefault();
            if (firstScatterSeries != null)
            {
                markerSize = firstScatterSeries.MarkerSize * 2.0;
            }

            try
            {
                // Earlier selection series are removed before the new one is added, so the model
                // has at most one from this method. A failure here is swallowed and the new series
                // is still added.
                var existingSelectedSeries = plotModel.Series.Where(s => s.Tag?.ToString() == "SelectedDataPointsSeries").ToList();
                foreach (var series in existingSelectedSeries)
                {
                    plotModel.Series.Remove(series);
                }
            }
            catch
            {
                // Ignore errors when clearing plot series
            }

            var selectedPointsSeries = new ScatterSeries
            {
                Title = "Selected Data Points",
                MarkerType = MarkerType.Circle,
                MarkerSize = markerSize,
                MarkerFill = OxyColors.Black,
                Tag = "SelectedDataPointsSeries"
            };

            foreach (var point in selectedDataPoints)
            {
                // Only X and Y are copied. NaN size makes each marker use the series MarkerSize.
                // The method does not invalidate, so the caller must redraw to show the new
                // series.
                selectedPointsSeries.Points.Add(new ScatterPoint(point.X, point.Y, double.NaN, double.NaN, null));
            }

            plotModel.Series.Add(selectedPointsSeries);
        }

        /// <summary>
        /// Toggles visibility of data series based on prefix
        /// </summary>
        public void ToggleSeriesVisibility(PlotView dataPlot, string seriesPrefix, bool isVisible)
        {
            if (dataPlot?.Model != null)
            {
                foreach (var series in dataPlot.Model.Series)
                {
                    // Uses string.StartsWith(string), which compares with the current culture. An
                    // empty prefix matches every series.
                    if (series.Title.StartsWith(seriesPrefix))
                    {
                        series.IsVisible = isVisible;
                    }
                }
                dataPlot.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Clears selection series from plots
        /// </summary>
        public void ClearSelectionSeries(PlotView lmPlotView, PlotView hmPlotView, PlotView dataPlot,
            bool clearProfileData, bool clearSoundingData, 
            Dictionary<PlotModel, List<RectangleAnnotation>> lastSelectionRectangles)
        {
            // Clear profile data selection
            if (clearProfileData)
            {
                // Profile clearing handles the LM and HM models. Each loses its tagged selection
                // series and the rectangles recorded for it in the caller's dictionary, whose
                // entry is then removed.
                var plotModels = new List<PlotModel> { lmPlotView.Model, hmPlotView.Model };

                foreach (var plotModel in plotModels)
                {
                    if (plotModel != null)
                    {
                        try
                        {
                            var selectedSeries = plotModel.Series.Where(s => s.Tag?.ToString() == "SelectedDataPointsSeries").ToList();
                            foreach (var series in selectedSeries)
                            {
                                plotModel.Series.Remove(series);
                            }
                        }
                        catch
                        {
                            // Ignore errors when clearing plot series
                        }

                        try
                        {
                            if (lastSelectionRectangles.ContainsKey(plotModel))
                            {
                                foreach (var rectangle in lastSelectionRectangles[plotModel])
                                {
                                    try
                                    {
                                        // A failed removal of one rectangle is swallowed, and the
                                        // remaining rectangles are still tried.
                                        plotModel.Annotations.Remove(rectangle);
                                    }
                                    catch
                                    {
                                        // Ignore errors when removing annotations
                                    }
                                }
                                lastSelectionRectangles.Remove(plotModel);
                            }
                        }
                        catch
                        {
                            // Ignore errors when clearing last selection rectangles
                        }
                    }
                }

                // Every series on dataPlot is cleared here, not only the selection series.
                if (dataPlot.Model != null)
                {
                    dataPlot.Model.Series.Clear();
                    dataPlot.Model.InvalidatePlot(true);
                }
            }

            // Clear sounding data selection
            if (clearSoundingData && dataPlot.Model != null)
            {
                try
                {
                    var selectedSeries = dataPlot.Model.Series.Where(s => s.Tag?.ToString() == "SelectedDataPointsSeries").ToList();
                    foreach (var series in selectedSeries)
                    {
                        dataPlot.Model.Series.Remove(series);
                    }
                }
                catch
                {
                    // Ignore errors when clearing sounding plot series
                }
                dataPlot.Model.InvalidatePlot(true);
            }

            // The LM and HM views are always redrawn, even when neither flag is set. This means
            // both views must be non-null on every call.
            lmPlotView.InvalidatePlot(true);
            hmPlotView.InvalidatePlot(true);
        }
    }
}

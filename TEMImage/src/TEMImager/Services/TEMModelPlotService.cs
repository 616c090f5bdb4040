/*
 * Draws resistivity cross-sections of inversion models with OxyPlot. Models are picked by
 * inversion name and line, or passed in as a list. The code works out X and depth-or-elevation
 * bounds, rounded to multiples of 5, and adds X, Y and DataFit axes. It puts a logarithmic color
 * axis on a separate colorbar plot, then fills the section with a 500 by 500 interpolated heat
 * map, per-sounding rectangle bars, or both. A DOI mask and a data-fit line are optional. Static
 * PlotView fields are shared by every instance: the plotting methods record the last model view
 * there, and SyncXaxis and TryGetCurrentModelAxes read it. In auto mode PlotModelWithOptions also
 * writes the computed bounds back into the shared user settings and triggers TEMDataPlotService's
 * cross-plot X sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using OxyPlot.SkiaSharp.Wpf;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using System.Threading.Tasks;


namespace TEMImager.Services
{
    /// <summary>
    /// Instances hold the project service and the user settings singleton. The three PlotView
    /// fields are static, so every instance and the static helpers read and replace the same views.
    /// </summary>
    public class TEMModelPlotService : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of the InversionModels collection that GetInversionModels and the name and line
        /// listing methods query.
        /// </summary>
        private readonly TEMProjectService _projectService;
        /// <summary>
        /// Captured once from UserSettings.Instance, so it is the same object other code reads.
        /// Auto-mode plotting writes computed axis bounds into its ModelaxisSettings, and every
        /// plot reads the colorbar range and palette from it.
        /// </summary>
        private readonly UserSettings _userSettings;
        /// <summary>
        /// Starts as an empty view, so SyncXaxis skips it until SetSyncPlotViews supplies a view
        /// whose Model is set.
        /// </summary>
        private static PlotView _lmPlotView = new PlotView();
        /// <summary>
        /// Same role as the other sync view: SyncXaxis only changes it while it holds a model with
        /// a bottom axis.
        /// </summary>
        private static PlotView _hmPlotView = new PlotView();
        // Track the model plotview to keep it synced
        private static PlotView _modelPlotView = new PlotView();

        /// <summary>
        /// Raised through OnPropertyChanged with the calling member's name.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;


        /// <summary>
        /// Snapshot of rendering options. It lets PlotArbitraryModels take its options from the
        /// caller instead of the live user settings; CreateRenderSettingsFromUserSettings fills it
        /// with copied axis settings.
        /// </summary>
        public sealed class ModelPlotRenderSettings
        {
            /// <summary>
            /// Width in X-axis units of each 1D bar. A bar spans x - width/2 to x + width/2 around
            /// its sounding's distance, so a width of 4 at x = 100 covers 98 to 102.
            /// </summary>
            public double ModelBarWidth { get; set; }
            /// <summary>
            /// When true, each model's DataFit value is drawn against the right DataFit axis: as a
            /// LineSeries in bar modes and as a polyline annotation in the Interpolated and Both
            /// modes.
            /// </summary>
            public bool ShowDatafitAxis { get; set; }
            /// <summary>
            /// Selects InterpolateVerticalSmooth, which blends log-resistivity inside each layer,
            /// instead of InterpolateVerticalDiscrete, which gives one flat value per layer, when
            /// the heat map is filled.
            /// </summary>
            public bool UseVerticalSmoothing { get; set; }
            /// <summary>
            /// Turns on the white semi-transparent DOI overlay, both for the heat map (as a
            /// polygon) and for the bars (as one rectangle per sounding).
            /// </summary>
            public bool ShowDoiMask { get; set; }
            /// <summary>
            /// Opacity from 0 to 100, turned into an alpha byte by CreateDoiMaskColor; a value of 0
            /// or below suppresses the mask in both drawing paths.
            /// </summary>
            public int DoiMaskOpacityPercent { get; set; }
            /// <summary>
            /// Reverses the bottom axis by swapping its start and end positions.
            /// CreateRenderSettingsFromUserSettings never sets it, so it stays false unless a
            /// caller assigns it.
            /// </summary>
            public bool FlipXAxis { get; set; }
            /// <summary>
            /// Only YAxisMin and YAxisMax are read, as the fixed range of the right DataFit axis.
            /// </summary>
            public AxisSettings DatafitAxisSettings { get; set; } = new();
            /// <summary>
            /// Used by PlotArbitraryModels in manual mode. When null, the live ModelaxisSettings
            /// from user settings take its place.
            /// </summary>
            public AxisSettings? ManualModelAxisSettings { get; set; }
        }

        /// <summary>
        /// Throws ArgumentNullException for a missing project service; the user settings singleton
        /// is read once, here.
        /// </summary>
        public TEMModelPlotService(TEMProjectService projectService)
        {
            _projectService = projectService ?? throw new ArgumentNullException(nameof(projectService));
            _userSettings = UserSettings.Instance;
        }

        /// <summary>
        /// Returns a new object holding the five listed fields, so later writes to the user
        /// settings, such as the auto-mode bounds update, do not change a render-settings snapshot.
        /// Any other AxisSettings members keep their defaults in the copy.
        /// </summary>
        private static AxisSettings CloneAxisSettings(AxisSettings axisSettings)
        {
            return new AxisSettings
            {
                XAxisMin = axisSettings.XAxisMin,
                XAxisMax = axisSettings.XAxisMax,
                YAxisMin = axisSettings.YAxisMin,
                YAxisMax = axisSettings.YAxisMax,
                UseManualYAxis = axisSettings.UseManualYAxis
            };
        }

        /// <summary>
        /// Builds a fresh snapshot from the current user settings. Both axis settings are cloned
        /// and FlipXAxis is left false for the caller to set.
        /// </summary>
        private static ModelPlotRenderSettings CreateRenderSettingsFromUserSettings(UserSettings userSettings)
        {
            return new ModelPlotRenderSettings
            {
                ModelBarWidth = userSettings.ModelBarSettings.ModelBarWidth,
                ShowDatafitAxis = userSettings.ModelBarSettings.ShowdatafitAixs,
                UseVerticalSmoothing = userSettings.ModelBarSettings.UseVerticalSmoothing,
                ShowDoiMask = userSettings.ModelBarSettings.ShowDoiMask,
                DoiMaskOpacityPercent = userSettings.ModelBarSettings.DoiMaskOpacityPercent,
                DatafitAxisSettings = CloneAxisSettings(userSettings.ModelBarSettings.DatafitaxisSettings),
                ManualModelAxisSettings = CloneAxisSettings(userSettings.ModelBarSettings.ModelaxisSettings)
            };
        }

        /// <summary>
        /// Main line plot. Steps in order: clear the view, select and sort the models, build the
        /// plot and colorbar models, compute bounds, add axes (auto or manual), add the color axis,
        /// build the heat map and/or bars by display mode, and add the optional data fit. It then
        /// assigns the models, records the view for sync, and registers with TEMDataPlotService.
        /// displayMode is compared in upper case, so "both" and "Both" match; unknown strings fall
        /// through to bars.
        /// </summary>
        public void PlotModelWithOptions(
            string inversionName,
            int lineNumber,
            PlotView modelPlot,
            PlotView colorBarPlot,
            TextBlock inversionNameLabel,
            bool useDepth,
            string displayMode, // "Interpolated", "1D", "Both"
            Func<double, double, List<double>> generateMajorLabelValues,
            bool autoYAxisSettings,  // Whether to use auto or manual settings
            bool drawBoundingLines = false,
            bool flipXAxis = false) // Flip X axis to right-low
        {
            // Any exception is written to the console and shown in the label. The model view may
            // be left cleared or partly built, since ClearPlot runs first.
            try
            {
                // Clear existing plots
                ClearPlot(modelPlot);

                // Get available inversion models
                var inversionModels = GetInversionModels(inversionName, lineNumber);
                // With no models for this name and line, the label reports it and the
                // already-cleared plot stays empty. The colorbar view is left untouched.
                if (!inversionModels.Any())
                {
                    inversionNameLabel.Text = "No models found";
                    return;
                }

                // The label shows the inversion name only after models were found.
                inversionNameLabel.Text = inversionName;

                // Load user plotting settings
                var renderSettings = CreateRenderSettingsFromUserSettings(_userSettings);
                // The flip flag from the caller replaces the snapshot's default false.
                renderSettings.FlipXAxis = flipXAxis;
                // Bar width comes from the user settings snapshot, not from a parameter.
                double modelBarWidth = renderSettings.ModelBarWidth;

                // Build plot models FIRST
                var plotModel = CreateMainPlotModel(lineNumber);
                // The colorbar gets its own PlotModel. The visible logarithmic axis is added to it
                // below, while the section plot only carries hidden copies.
                var colorBarModel = CreateColorBarModel();

                // Compute X axis bounds - INTERNAL ONLY, don't touch userSettings
                var (actualMinX, actualMaxX) = CalculateXBounds(inversionModels);
                // Bounds are widened outward to multiples of 5. Example: distances 12.3 to 487
                // give floor(2.46)*5 = 10 and ceil(97.4)*5 = 490. Negative values round away from
                // zero too: -3 becomes -5.
                double lowerXRange = Math.Floor(actualMinX / 5) * 5;
                double upperXRange = Math.Ceiling(actualMaxX / 5) * 5;
                // A further 5 units of padding on each side are used only for the auto-mode axes.
                // With the example above the X axis runs from 5 to 495.
                double minX = lowerXRange - 5;
                double maxX = upperXRange + 5;

                // Compute Y axis bounds (depends on useDepth)
                var (actualMinY, actualMaxY, yAxisTitle, startPosition, endPosition) =
                    CalculateYBounds(inversionModels, useDepth);

                // Y bounds are rounded the same way. Example: in depth mode a largest DOI of 120
                // gives maxY 180, so the range is 0 to 180 and the padded axis runs from -5 to
                // 185.
                double lowerYRange = Math.Floor(actualMinY / 5) * 5;
                double upperYRange = Math.Ceiling(actualMaxY / 5) * 5;

                // Determine Y-axis settings: use auto-calculated data bounds OR user's manual settings
                
                if (autoYAxisSettings)
                {
                    // MODEL MODE: Use auto-calculated data bounds and update navigation
                    _userSettings.ModelBarSettings.ModelaxisSettings.XAxisMin = lowerXRange;
                    // Auto mode stores the rounded but unpadded bounds, X and Y, into the shared
                    // ModelaxisSettings, overwriting whatever manual values were there. A later
                    // manual-mode plot therefore starts from these numbers unless a per-line
                    // override exists.
                    _userSettings.ModelBarSettings.ModelaxisSettings.XAxisMax = upperXRange;
                    _userSettings.ModelBarSettings.ModelaxisSettings.YAxisMin = lowerYRange;
                    _userSettings.ModelBarSettings.ModelaxisSettings.YAxisMax = upperYRange;
                }
               
                // Add X/Y axes
                if (autoYAxisSettings)
                {
                    // Model mode with auto settings: Pass explicit parameters with calculated bounds + padding
                    AddAxesToPlot(plotModel, minX, maxX,
                        lowerYRange - 5, upperYRange + 5,
                        yAxisTitle, startPosition, endPosition, renderSettings.DatafitAxisSettings, renderSettings.FlipXAxis);
                }
                else
                {
                    // Arbitrary mode with manual settings: Use exact Arbitrary settings
                    // Get per-line override if present, else global Arbitrary settings
       
                    string axisMode = useDepth ? "Depth" : "Elevation";
                    // Per-line overrides are keyed by axis mode and line, for example "Depth:3" or
                    // "Elevation:3", so depth and elevation views of one line keep separate
                    // ranges.
                    string perLineKey = $"{axisMode}:{lineNumber}";
                    // The override dictionary may be null. In that case, or when the key is
                    // missing, the global ModelaxisSettings apply.
                    var axisSettings = (_userSettings.ModelBarSettings.PerLineAxisOverrides != null &&
                        _userSettings.ModelBarSettings.PerLineAxisOverrides.TryGetValue(perLineKey, out var perLineSettings))
                        ? perLineSettings
                        : _userSettings.ModelBarSettings.ModelaxisSettings;
                    // Manual bounds are used exactly as stored, with no rounding or padding.
                    double arbitraryMinX = axisSettings.XAxisMin;
                    double arbitraryMaxX = axisSettings.XAxisMax;
                    double arbitraryMinY = axisSettings.YAxisMin;
                    double arbitraryMaxY = axisSettings.YAxisMax;
                    AddAxesToPlot(plotModel, arbitraryMinX, arbitraryMaxX,
                        arbitraryMinY, arbitraryMaxY,
                        yAxisTitle, startPosition, endPosition, renderSettings.DatafitAxisSettings, renderSettings.FlipXAxis);
                }

                // Configure colorbar - use only user settings for model plat
                double modelColorBarMinValue = _userSettings.ColorbarSettings.MinValue;
                // The color range always comes from the user colorbar settings, not from the data,
                // so resistivities outside it get the end colors.
                double modelColorBarMaxValue = _userSettings.ColorbarSettings.MaxValue;
                // The caller's generator turns the colorbar range into the major tick values that
                // the custom logarithmic axis labels.
                List<double> majorLabelValues = generateMajorLabelValues(modelColorBarMinValue, modelColorBarMaxValue);

                // Setting HighColor and LowColor to the last and first palette colors makes values
                // above Maximum or below Minimum take the palette's end colors.
                var currentPalette = GetPaletteByName(_userSettings.ColorbarSettings.SelectedColormapName);
                // This visible axis goes on the separate colorbar model and also acts as the
                // template that the hidden section-plot copies are built from.
                var customLogarithmicColorAxis = new TEMImager.Helper.CustomLogarithmicColorAxis(majorLabelValues)
                {
                    Position = AxisPosition.Right,
                    Palette = currentPalette,
                    HighColor = currentPalette.Colors.Last(),
                    LowColor = currentPalette.Colors.First(),
                    Title = "(Ohm-m)",
                    TitlePosition = 0.5,
                    Key = "ColorAxis",
                    IsAxisVisible = true,
                    Minimum = modelColorBarMinValue,
                    Maximum = modelColorBarMaxValue,
                    MajorTickSize = 20,
                    AxisTitleDistance = 5,
                    AxisDistance = 5,
                    MajorGridlineStyle = LineStyle.None,
                    MinorGridlineStyle = LineStyle.None,
                    TickStyle = OxyPlot.Axes.TickStyle.Outside,
                    AxisTickToLabelDistance = 5,
                    MinorTickSize = 5,
                };
                // After this the colorbar model holds only this axis; nothing else draws there.
                colorBarModel.Axes.Add(customLogarithmicColorAxis);



                // Build heat map or resistivity bars based on display mode
                switch (displayMode.ToUpper())
                {
                    // A HeatMapSeries resolves its color axis by key inside its own PlotModel. So
                    // a copy keyed "ColorAxis" is added to the section plot, hidden to avoid a
                    // second scale. InvalidNumberColor is transparent so NaN cells (above the
                    // surface or with no data) show the white background.
                    case "INTERPOLATED":
                        // A new axis object is needed because one axis instance can't belong to
                        // two PlotModels. Every property is copied from the visible axis except
                        // visibility and the NaN color.
                        var updatedcolorAxis = new TEMImager.Helper.CustomLogarithmicColorAxis(majorLabelValues)
                        {
                            Position = customLogarithmicColorAxis.Position,
                            Palette = customLogarithmicColorAxis.Palette,
                            HighColor = customLogarithmicColorAxis.HighColor,
                            LowColor = customLogarithmicColorAxis.LowColor,
                            Title = customLogarithmicColorAxis.Title,
                            TitlePosition = customLogarithmicColorAxis.TitlePosition,
                            Key = customLogarithmicColorAxis.Key,
                            IsAxisVisible = false,
                            Minimum = customLogarithmicColorAxis.Minimum,
                            Maximum = customLogarithmicColorAxis.Maximum,
                            MajorTickSize = customLogarithmicColorAxis.MajorTickSize,
                            AxisTitleDistance = customLogarithmicColorAxis.AxisTitleDistance,
                            AxisDistance = customLogarithmicColorAxis.AxisDistance,
                            MajorGridlineStyle = customLogarithmicColorAxis.MajorGridlineStyle,
                            MinorGridlineStyle = customLogarithmicColorAxis.MinorGridlineStyle,
                            TickStyle = customLogarithmicColorAxis.TickStyle,
                            AxisTickToLabelDistance = customLogarithmicColorAxis.AxisTickToLabelDistance,
                            MinorTickSize = customLogarithmicColorAxis.MinorTickSize,
                            InvalidNumberColor = OxyColors.Transparent,
                        };
                        plotModel.Axes.Add(updatedcolorAxis);
                        // The heat map spans the unrounded data bounds, so the image covers
                        // exactly the sounding X range and the computed Y range, not the padded
                        // axis range.
                        BuildHeatMapSeries(plotModel, inversionModels, actualMinX, actualMaxX,
                            actualMinY, actualMaxY, useDepth, modelColorBarMinValue, modelColorBarMaxValue, customLogarithmicColorAxis, majorLabelValues, renderSettings.UseVerticalSmoothing, renderSettings.ShowDoiMask, renderSettings.DoiMaskOpacityPercent);
                        break;

                    // "1D" and "1D BAR" draw only bars, with outlines as the caller asked.
                    case "1D":
                    case "1D BAR":
                        BuildResistivityBars(plotModel, inversionModels, modelBarWidth, lowerYRange,
                            upperYRange, useDepth, customLogarithmicColorAxis, drawBoundingLines, renderSettings.ShowDoiMask, renderSettings.DoiMaskOpacityPercent);
                        break;

                    // Both draws the hidden-axis heat map first and then the bars. Series are
                    // rendered in the order they are added, so the bars appear on top, and their
                    // outlines are always on here.
                    case "BOTH":
                        // Only show bounding lines for 1D BAR, not for heatmap
                        
                        var bothColorAxis = new TEMImager.Helper.CustomLogarithmicColorAxis(majorLabelValues)
                        {
                            Position = customLogarithmicColorAxis.Position,
                            Palette = customLogarithmicColorAxis.Palette,
                            HighColor = customLogarithmicColorAxis.HighColor,
                            LowColor = customLogarithmicColorAxis.LowColor,
                            Title = customLogarithmicColorAxis.Title,
                            TitlePosition = customLogarithmicColorAxis.TitlePosition,
                            Key = customLogarithmicColorAxis.Key,
                            IsAxisVisible = false,
                            Minimum = customLogarithmicColorAxis.Minimum,
                            Maximum = customLogarithmicColorAxis.Maximum,
                            MajorTickSize = customLogarithmicColorAxis.MajorTickSize,
                            AxisTitleDistance = customLogarithmicColorAxis.AxisTitleDistance,
                            AxisDistance = customLogarithmicColorAxis.AxisDistance,
                            MajorGridlineStyle = customLogarithmicColorAxis.MajorGridlineStyle,
                            MinorGridlineStyle = customLogarithmicColorAxis.MinorGridlineStyle,
                            TickStyle = customLogarithmicColorAxis.TickStyle,
                            AxisTickToLabelDistance = customLogarithmicColorAxis.AxisTickToLabelDistance,
                            MinorTickSize = customLogarithmicColorAxis.MinorTickSize,
                            InvalidNumberColor = OxyColors.Transparent,
                        };

                        plotModel.Axes.Add(bothColorAxis);

                        BuildHeatMapSeries(plotModel, inversionModels, actualMinX, actualMaxX,
                            actualMinY, actualMaxY, useDepth, modelColorBarMinValue, modelColorBarMaxValue, customLogarithmicColorAxis, majorLabelValues, renderSettings.UseVerticalSmoothing, renderSettings.ShowDoiMask, renderSettings.DoiMaskOpacityPercent);
                        // The heat map's DOI mask is an annotation above all series, while each
                        // bar's own mask rectangle is a series added right after its layers.
                        BuildResistivityBars(plotModel, inversionModels, modelBarWidth, lowerYRange,
                            upperYRange, useDepth, customLogarithmicColorAxis, true, renderSettings.ShowDoiMask, renderSettings.DoiMaskOpacityPercent); // Pass drawing lines here
                        break;

                    // Any other display mode string is treated the same as 1D.
                    default:
                        BuildResistivityBars(plotModel, inversionModels, modelBarWidth, lowerYRange,
                            upperYRange, useDepth, customLogarithmicColorAxis, drawBoundingLines, renderSettings.ShowDoiMask, renderSettings.DoiMaskOpacityPercent);
                        break;
                }

                // Add DataFit axis if enabled
                if (renderSettings.ShowDatafitAxis && inversionModels.Any())
                {
                    // In the heat-map modes the fit line is an annotation in the AboveSeries
                    // layer, so it stays visible over the bitmap. In bar modes it is a LineSeries
                    // bound to the DataFit axis.
                    if (displayMode.ToUpper() == "INTERPOLATED" || displayMode.ToUpper() == "BOTH")
                    {
                        AddDataFitLineAnnotation(plotModel, inversionModels);
                    }
                    else
                    {
                        // The key must match the right axis added by AddAxesToPlot; otherwise
                        // AddDataFitLine returns without adding anything.
                        AddDataFitLine(plotModel, inversionModels, "DataFitAxis");
                    }
                }

                // Apply the model and force a refresh
                modelPlot.Model = plotModel;
                // Both views receive new models before they are invalidated. The old models were
                // only emptied by ClearPlot, not reused.
                colorBarPlot.Model = colorBarModel;
                
                // Track the model plotview globally for synchronization
                _modelPlotView = modelPlot;
                
                // Force plot refresh to apply color changes
                modelPlot.InvalidatePlot(true);
                // The true argument makes OxyPlot update its data before redrawing, so the new
                // series and axes take effect.
                colorBarPlot.InvalidatePlot(true);

                // Register active model plot for cross-sync
                TEMDataPlotService.SetActiveModelPlot(plotModel, lineNumber);

                // In arbitrary mode, keep TEM charts and model on each chart's own X scale
                TEMDataPlotService.ModelXAxisSyncDisabled = !autoYAxisSettings;
                // Manual mode sets ModelXAxisSyncDisabled, which makes SyncXaxis in this class
                // return without touching any view. Auto mode clears it, and the sync call then
                // runs with the new state.
                TEMDataPlotService.SyncAllPlotsXAxis();
            }
            catch (Exception ex)
            {
                // The message goes to the console and to the label; nothing is rethrown.
                Console.WriteLine($"Error in PlotModelWithOptions: {ex.Message}");
                inversionNameLabel.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Convenience method for plotting with simplified parameters
        /// </summary>
        public void PlotLineModel(
            string inversionName,
            int lineNumber,
            PlotView modelPlot,
            PlotView colorBarPlot,
            TextBlock inversionNameLabel,
            RadioButton depthRadioButton,
            Func<double, double, List<double>> generateMajorLabelValues,
            bool interpolate,
            bool autoYAxisSettings,
            bool flipXAxis = false)
        {
            // Convert interpolate boolean to displayMode string
            string displayMode = interpolate ? "Interpolated" : "1D";

            // Call the main method with converted parameters
            bool useDepth = depthRadioButton.IsChecked == true;
            // Interpolate true maps to "Interpolated" and false to "1D". Depth is used only when
            // the radio button is checked; an unchecked or indeterminate button means elevation.
            // Bar outlines are off.
            PlotModelWithOptions(inversionName, lineNumber, modelPlot, colorBarPlot,
                inversionNameLabel, useDepth, displayMode, generateMajorLabelValues, autoYAxisSettings, false, flipXAxis);
        }

        /// <summary>
        /// Always renders in Both mode, where bar outlines are forced on whatever drawBoundingLines
        /// holds.
        /// </summary>
        public void Plot1DOnTopOfInterpolated(string inversionName, int lineNumber,
            PlotView modelPlot, PlotView colorBarPlot, TextBlock inversionNameLabel,
            RadioButton depthRadioButton, Func<double, double, List<double>> generateMajorLabelValues,
            bool drawBoundingLines, bool autoYAxisSettings, bool flipXAxis = false)
        {
            // IsChecked is nullable, so the comparison with true treats null as elevation mode.
            bool useDepth = depthRadioButton.IsChecked == true;
            // Bounding lines are passed as true, though the Both branch ignores this flag and
            // passes true itself.
            PlotModelWithOptions(inversionName, lineNumber, modelPlot, colorBarPlot,
                inversionNameLabel, useDepth, "Both", generateMajorLabelValues, autoYAxisSettings, true, flipXAxis); // Pass true
        }

        /// <summary>
        /// Plot arbitrary model profile from a list of models
        /// </summary>
        public void PlotArbitraryModels(List<InversionModel> models, PlotView modelPlot,
            PlotView colorBarPlot, TextBlock titleLabel, bool useDepth, string displayMode,
            Func<double, double, List<double>> generateMajorLabelValues, bool autoYAxisSettings,
            bool drawBoundingLines = false, ModelPlotRenderSettings? renderSettings = null)
        {
            // Arbitrary-profile version of the line plot. It works from the caller's model list
            // and render settings, never writes axis bounds into user settings, and doesn't
            // register with TEMDataPlotService. The heat-map helpers choose neighbours by list
            // position, so the list is expected in ascending ProfileLocalDistance.
            try
            {
                ClearPlot(modelPlot);
                // Without caller settings, a snapshot of the current user settings is used. Its
                // FlipXAxis is then false.
                var effectiveRenderSettings = renderSettings ?? CreateRenderSettingsFromUserSettings(_userSettings);

                // The view is already cleared, so a null or empty list leaves a blank plot with a
                // message.
                if (models == null || models.Count == 0)
                {
                    titleLabel.Text = "No models found";
                    return;
                }

                // The label always reads "Profile" on success.
                titleLabel.Text = "Profile";
                
                // Load user plotting settings for ModelPlotView
                double modelBarWidth = effectiveRenderSettings.ModelBarWidth;

                // Line number 0 makes CreateMainPlotModel leave the line suffix empty.
                var plotModel = CreateMainPlotModel(0); // Title doesn't matter for arbitrary profile
                // The profile colorbar has smaller top and bottom margins than the line-plot
                // colorbar.
                var colorBarModel = CreateColorBarModel_for_profile();

                // Calculate X bounds from arbitrary models
                var (actualMinX, actualMaxX) = CalculateXBounds(models);
                // Same rounding to multiples of 5 and 5 units of padding as the line plot.
                double lowerXRange = Math.Floor(actualMinX / 5) * 5;
                double upperXRange = Math.Ceiling(actualMaxX / 5) * 5;
                double minX = lowerXRange - 5;
                double maxX = upperXRange + 5;

                // Calculate Y bounds
                var (actualMinY, actualMaxY, yAxisTitle, startPos, endPos) =
                    CalculateYBounds(models, useDepth);

                // The rounded Y bounds are used for the padded auto axis and are passed to the bar
                // builder.
                double lowerYRange = Math.Floor(actualMinY / 5) * 5;
                double upperYRange = Math.Ceiling(actualMaxY / 5) * 5;

                // Add axes
                if (autoYAxisSettings)
                {
                    // Use auto-calculated bounds with padding
                    AddAxesToPlot(plotModel, minX, maxX, lowerYRange - 5, upperYRange + 5,
                                  yAxisTitle, startPos, endPos, effectiveRenderSettings.DatafitAxisSettings, effectiveRenderSettings.FlipXAxis);
                }
                else
                {
                    // Use explicit Arbitrary model axis settings
                    var axisSettings = effectiveRenderSettings.ManualModelAxisSettings ?? _userSettings.ModelBarSettings.ModelaxisSettings;
                    // Manual bounds are applied exactly, with no padding. Per-line overrides don't
                    // apply to arbitrary profiles.
                    double arbitraryMinX = axisSettings.XAxisMin;
                    double arbitraryMaxX = axisSettings.XAxisMax;
                    double arbitraryMinY = axisSettings.YAxisMin;
                    double arbitraryMaxY = axisSettings.YAxisMax;
                    
                    // The DataFit axis range and X flip come from the effective render settings,
                    // not directly from user settings.
                    AddAxesToPlot(plotModel, arbitraryMinX, arbitraryMaxX, 
                                  arbitraryMinY, arbitraryMaxY,
                                  yAxisTitle, startPos, endPos, effectiveRenderSettings.DatafitAxisSettings, effectiveRenderSettings.FlipXAxis);
                }

                // Configure colorbar - use only user settings for model plat
                double modelColorBarMinValue = _userSettings.ColorbarSettings.MinValue;
                // As in the line plot, the color range is taken from the live colorbar settings
                // even when render settings were supplied.
                double modelColorBarMaxValue = _userSettings.ColorbarSettings.MaxValue;
                List<double> majorLabelValues = generateMajorLabelValues(modelColorBarMinValue, modelColorBarMaxValue);

                // Palette ends again become the colors for values above and below the range.
                var currentPalette = GetPaletteByName(_userSettings.ColorbarSettings.SelectedColormapName);
                // Same axis as the line plot but with tighter title, axis and label distances to
                // fit the smaller colorbar margins.
                var customLogarithmicColorAxis = new TEMImager.Helper.CustomLogarithmicColorAxis(majorLabelValues)
                {
                    Position = AxisPosition.Right,
                    Palette = currentPalette,
                    HighColor = currentPalette.Colors.Last(),
                    LowColor = currentPalette.Colors.First(),
                    Title = "(Ohm-m)",
                    TitlePosition = 0.5,
                    Key = "ColorAxis",
                    IsAxisVisible = true,
                    Minimum = modelColorBarMinValue,
                    Maximum = modelColorBarMaxValue,
                    MajorTickSize = 20,
                    AxisTitleDistance = 0,
                    AxisDistance = 1,
                    MajorGridlineStyle = LineStyle.None,
                    MinorGridlineStyle = LineStyle.None,
                    TickStyle = OxyPlot.Axes.TickStyle.Outside,
                    AxisTickToLabelDistance = 2,
                    MinorTickSize = 5
                };
                // The visible scale lives only on the profile colorbar model.
                colorBarModel.Axes.Add(customLogarithmicColorAxis);

                // Build visualization
                switch (displayMode.ToUpper())
                {
                    // Hidden copy keyed "ColorAxis" so the heat map can find a color axis in its
                    // own plot model. NaN cells render transparent.
                    case "INTERPOLATED":
                        var arbColorAxis = new TEMImager.Helper.CustomLogarithmicColorAxis(majorLabelValues)
                        {
                            Position = customLogarithmicColorAxis.Position,
                            Palette = customLogarithmicColorAxis.Palette,
                            HighColor = customLogarithmicColorAxis.HighColor,
                            LowColor = customLogarithmicColorAxis.LowColor,
                            Title = customLogarithmicColorAxis.Title,
                            TitlePosition = customLogarithmicColorAxis.TitlePosition,
                            Key = customLogarithmicColorAxis.Key,
                            IsAxisVisible = false,
                            Minimum = customLogarithmicColorAxis.Minimum,
                            Maximum = customLogarithmicColorAxis.Maximum,
                            MajorTickSize = customLogarithmicColorAxis.MajorTickSize,
                            AxisTitleDistance = customLogarithmicColorAxis.AxisTitleDistance,
                            AxisDistance = customLogarithmicColorAxis.AxisDistance,
                            MajorGridlineStyle = customLogarithmicColorAxis.MajorGridlineStyle,
                            MinorGridlineStyle = customLogarithmicColorAxis.MinorGridlineStyle,
                            TickStyle = customLogarithmicColorAxis.TickStyle,
                            AxisTickToLabelDistance = customLogarithmicColorAxis.AxisTickToLabelDistance,
                            MinorTickSize = customLogarithmicColorAxis.MinorTickSize,
                            InvalidNumberColor = OxyColors.Transparent,
                        };
                        // The hidden copy must be in the section plot before the HeatMapSeries is
                        // drawn, since the series looks it up by key.
                        plotModel.Axes.Add(arbColorAxis);
                        // Here too the heat map covers the unrounded data bounds.
                        BuildHeatMapSeries(plotModel, models, actualMinX, actualMaxX,
                                           actualMinY, actualMaxY, useDepth, modelColorBarMinValue, modelColorBarMaxValue, customLogarithmicColorAxis, majorLabelValues, effectiveRenderSettings.UseVerticalSmoothing, effectiveRenderSettings.ShowDoiMask, effectiveRenderSettings.DoiMaskOpacityPercent);
                        break;

                    // Bar-only modes honour the caller's drawBoundingLines.
                    case "1D":
                    case "1D BAR":
                        BuildResistivityBars(plotModel, models, modelBarWidth, lowerYRange,
                                upperYRange, useDepth, customLogarithmicColorAxis, drawBoundingLines, effectiveRenderSettings.ShowDoiMask, effectiveRenderSettings.DoiMaskOpacityPercent);
                        break;

                    // Heat map first, bars second, so the bars draw above it.
                    case "BOTH":
                        // Only show bounding lines for 1D BAR, not for heatmap
                        
                        var bothColorAxis = new TEMImager.Helper.CustomLogarithmicColorAxis(majorLabelValues)
                        {
                            Position = customLogarithmicColorAxis.Position,
                            Palette = customLogarithmicColorAxis.Palette,
                            HighColor = customLogarithmicColorAxis.HighColor,
                            LowColor = customLogarithmicColorAxis.LowColor,
                            Title = customLogarithmicColorAxis.Title,
                            TitlePosition = customLogarithmicColorAxis.TitlePosition,
                            Key = customLogarithmicColorAxis.Key,
                            IsAxisVisible = false,
                            Minimum = customLogarithmicColorAxis.Minimum,
                            Maximum = customLogarithmicColorAxis.Maximum,
                            MajorTickSize = customLogarithmicColorAxis.MajorTickSize,
                            AxisTitleDistance = customLogarithmicColorAxis.AxisTitleDistance,
                            AxisDistance = customLogarithmicColorAxis.AxisDistance,
                            MajorGridlineStyle = customLogarithmicColorAxis.MajorGridlineStyle,
                            MinorGridlineStyle = customLogarithmicColorAxis.MinorGridlineStyle,
                            TickStyle = customLogarithmicColorAxis.TickStyle,
                            AxisTickToLabelDistance = customLogarithmicColorAxis.AxisTickToLabelDistance,
                            MinorTickSize = customLogarithmicColorAxis.MinorTickSize,
                            InvalidNumberColor = OxyColors.Transparent,
                        };

                        // A separate hidden copy for this branch, for the same key lookup as in
                        // the Interpolated case.
                        plotModel.Axes.Add(bothColorAxis);

                        // The smoothing choice and mask options come from the effective settings.
                        BuildHeatMapSeries(plotModel, models, actualMinX, actualMaxX,
                                           actualMinY, actualMaxY, useDepth, modelColorBarMinValue, modelColorBarMaxValue, customLogarithmicColorAxis, majorLabelValues, effectiveRenderSettings.UseVerticalSmoothing, effectiveRenderSettings.ShowDoiMask, effectiveRenderSettings.DoiMaskOpacityPercent);
                        // Outlines are forced on in Both mode.
                        BuildResistivityBars(plotModel, models, modelBarWidth, lowerYRange,
                                             upperYRange, useDepth, customLogarithmicColorAxis, true, effectiveRenderSettings.ShowDoiMask, effectiveRenderSettings.DoiMaskOpacityPercent);
                        break;

                    // Unknown display modes fall back to bars.
                    default:
                        BuildResistivityBars(plotModel, models, modelBarWidth, lowerYRange,
                                             upperYRange, useDepth, customLogarithmicColorAxis, drawBoundingLines, effectiveRenderSettings.ShowDoiMask, effectiveRenderSettings.DoiMaskOpacityPercent);
                        break;
                }

                // Add DataFit if needed
                if (effectiveRenderSettings.ShowDatafitAxis && models.Any())
                {
                    // The annotation form keeps the fit line above the heat-map bitmap. The series
                    // form is used for bars.
                    if (displayMode.ToUpper() == "INTERPOLATED" || displayMode.ToUpper() == "BOTH")
                    {
                        AddDataFitLineAnnotation(plotModel, models);
                    }
                    else
                    {
                        // Skipped silently if no axis with this key exists.
                        AddDataFitLine(plotModel, models, "DataFitAxis");
                    }
                }

                // No TEMDataPlotService registration or X-sync change happens here, unlike the
                // line plot.
                modelPlot.Model = plotModel;
                // The colorbar view takes the new profile colorbar model.
                colorBarPlot.Model = colorBarModel;
                
                // Track the model plotview globally for synchronization
                _modelPlotView = modelPlot;
                
                // Invalidation with data update makes the new series and axes appear.
                modelPlot.InvalidatePlot(true);
                colorBarPlot.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                // Errors are reported in the title label and the console, and are not rethrown.
                Console.WriteLine($"Error in PlotArbitraryModels: {ex.Message}");
                titleLabel.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Every distinct inversion name across all lines, sorted with the default string comparer.
        /// </summary>
        public List<string> GetAvailableInversionNames()
        {
            return _projectService.InversionModels
                .Select(m => m.InversionName)
                .Distinct()
                .OrderBy(name => name)
                .ToList();
        }

        /// <summary>
        /// Every distinct line number across all inversions, in ascending numeric order.
        /// </summary>
        public List<int> GetAvailableLineNumbers()
        {
            return _projectService.InversionModels
                .Select(m => m.LineNumber)
                .Distinct()
                .OrderBy(line => line)
                .ToList();
        }

        /// <summary>
        /// Replaces the shared views used by SyncXaxis. The model view changes only when one is
        /// given, so a null keeps the view recorded by the last plot.
        /// </summary>
        public static void SetSyncPlotViews(PlotView lmPlot, PlotView hmPlot, PlotView? modelPlot = null)
        {
            _lmPlotView = lmPlot;
            _hmPlotView = hmPlot;
            if (modelPlot != null)
                _modelPlotView = modelPlot;
        }

        /// <summary>
        /// Set the model plotview that should be kept in sync with model changes
        /// </summary>
        public static void SetModelPlotView(PlotView modelPlot)
        {
            // Changes which view SyncXaxis and TryGetCurrentModelAxes read; the next plotting call
            // replaces it again.
            _modelPlotView = modelPlot;
        }

        /// <summary>
        /// Clear model plots when new data is loaded - only affects model views, not stored data
        /// </summary>
        public static void ClearModelPlots(PlotView modelPlot, PlotView colorBarPlot)
        {
            // Only empties the two views' current models; the project's inversion models are not
            // touched.
            ClearPlot(modelPlot);
            ClearPlot(colorBarPlot);
        }

        /// <summary>
        /// Returns the live axis bounds of the current model plot.
        /// Returns false if no model plot is active.
        /// </summary>
        public static bool TryGetCurrentModelAxes(
            out double xMin, out double xMax,
            out double leftYMin, out double leftYMax,
            out double rightYMin, out double rightYMax)
        {
            // All outputs start at zero, so a false return gives zeros unless an exception
            // interrupted the assignments below.
            xMin = xMax = leftYMin = leftYMax = rightYMin = rightYMax = 0;
            try
            {
                // Reads whichever model view was recorded last, by a plotting call or by one of
                // the setters.
                var model = _modelPlotView?.Model;
                if (model == null) return false;

                // The first Bottom and Left axes are the X and Y axes that AddAxesToPlot adds
                // first.
                var bottomAxis = model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                var leftAxis   = model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
                // Two axes can sit on the right: the DataFit axis and, in heat-map modes, the
                // hidden color axis. Matching the key picks the DataFit one.
                var rightAxis  = model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Right
                                                              && a.Key == "DataFitAxis");
                // A model that has no X or Y axis, such as one emptied by ClearPlot, counts as no
                // active plot.
                if (bottomAxis == null || leftAxis == null) return false;

                // ActualMinimum and ActualMaximum are the ranges OxyPlot currently shows, which
                // include user zoom and pan, not the configured Minimum and Maximum.
                xMin    = bottomAxis.ActualMinimum;
                xMax    = bottomAxis.ActualMaximum;
                leftYMin = leftAxis.ActualMinimum;
                leftYMax = leftAxis.ActualMaximum;

                if (rightAxis != null)
                {
                    rightYMin = rightAxis.ActualMinimum;
                    rightYMax = rightAxis.ActualMaximum;
                }
                else
                {
                    // Without a DataFit axis, the stored DataFit range from user settings is
                    // reported in its place.
                    var s = UserSettings.Instance;
                    rightYMin = s.ModelBarSettings.DatafitaxisSettings.YAxisMin;
                    rightYMax = s.ModelBarSettings.DatafitaxisSettings.YAxisMax;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Exact match on inversion name and line, sorted by ascending profile distance. The
        /// neighbour lookups in the heat-map helpers rely on this order.
        /// </summary>
        private List<InversionModel> GetInversionModels(string inversionName, int lineNumber)
        {
            return _projectService.InversionModels
                .Where(m => m.InversionName == inversionName && m.LineNumber == lineNumber)
                .OrderBy(m => m.ProfileLocalDistance)
                .ToList();
        }

        /// <summary>
        /// Null-safe for both the view and its model. The existing model is emptied in place, so
        /// the view keeps the same PlotModel object until a caller assigns a new one.
        /// </summary>
        private static void ClearPlot(PlotView modelPlot)
        {
            if (modelPlot?.Model != null)
            {
                modelPlot.Model.Annotations.Clear();
                modelPlot.Model.Series.Clear();
                modelPlot.Model.Axes.Clear();
                modelPlot.Model.Title = "";
                // Redraws right away so the view shows as blank even if the following steps fail.
                modelPlot.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// A line number of 0 leaves the title ending in "Resistivity Section - " with an empty
        /// suffix.
        /// </summary>
        private static PlotModel CreateMainPlotModel(int lineNumber)
        {
            string title = lineNumber == 0
                ? ""
                : $"Line {lineNumber}";

            // A white background gives the heat map's transparent NaN cells a white look.
            var plotModel = new PlotModel
            {
                Title = $"Resistivity Section - {title}",
                Background = OxyColors.White,
                TitleFontSize = 12,
                TitlePadding = 0.1,
            };
            // Layout shared with other plots is applied through PlottingService after the title
            // settings.
            PlottingService.ApplySharedLayout(plotModel, 2, 60);
            return plotModel;
        }

        /// <summary>
        /// Margins are left, top, right, bottom. The 80-unit right margin leaves room for the color
        /// axis labels and title, which sit on the right.
        /// </summary>
        private static PlotModel CreateColorBarModel()
        {
            return new PlotModel
            {
                Background = OxyColors.White,
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotMargins = new OxyThickness(0, 20, 80, 60),
            };
        }

        /// <summary>
        /// Same as the line-plot colorbar, but with no top margin and a 40-unit bottom margin.
        /// </summary>
        private static PlotModel CreateColorBarModel_for_profile()
        {
            return new PlotModel
            {
                Background = OxyColors.White,
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotMargins = new OxyThickness(0, 0, 80, 40),
            };
        }

        /// <summary>
        /// An empty list returns a default range of 0 to 100. Otherwise the bounds are the smallest
        /// and largest profile distances.
        /// </summary>
        private static (double minX, double maxX) CalculateXBounds(List<InversionModel> inversionModels)
        {
            if (!inversionModels.Any())
                return (0, 100);

            double actualMinX = inversionModels.Min(m => m.ProfileLocalDistance);
            double actualMaxX = inversionModels.Max(m => m.ProfileLocalDistance);

            return (actualMinX, actualMaxX);
        }

        /// <summary>
        /// Returns the Y range, the axis title, and the left axis start and end positions. Depth
        /// mode uses start 1 and end 0, reversing the axis so depth grows downward; elevation mode
        /// keeps the normal orientation.
        /// </summary>
        private static (double minY, double maxY, string yAxisTitle, double startPos, double endPos) CalculateYBounds(
            List<InversionModel> inversionModels, bool useDepth)
        {
            if (!inversionModels.Any())
                return (0, 100, "Depth (m)", 1, 0);

            double minY, maxY;
            string yAxisTitle;
            double startPosition, endPosition;

            if (useDepth)
            {
                yAxisTitle = "Depth (m)";

                // Models without a DOI are ignored. If none has one, 100 is used as the largest
                // DOI.
                var doiValues = inversionModels.Where(m => m.DOI.HasValue).Select(m => m.DOI.Value);
                double maxDOI = doiValues.Any() ? doiValues.Max() : 100;
                minY = 0;
                // The depth range reaches 1.5 times the deepest DOI. Example: a largest DOI of 80
                // gives 0 to 120.
                maxY = maxDOI * 1.5;
                startPosition = 1;
                endPosition = 0;
            }
            else
            {
                yAxisTitle = "Elevation (m)";

                var utmzValues = inversionModels.Select(m => m.UTMz).ToList();
                if (utmzValues.Any())
                {
                    double maxUTMz = utmzValues.Max();
                    double minUTMz = utmzValues.Min();
                    var doiValues = inversionModels.Where(m => m.DOI.HasValue).Select(m => m.DOI.Value);
                    double maxDOI = doiValues.Any() ? doiValues.Max() : 100;
                    // Elevation range runs from the lowest surface minus 1.5 times the largest DOI
                    // up to the highest surface. Example: surfaces from 200 to 260 with a largest
                    // DOI of 80 give 80 to 260.
                    minY = minUTMz - maxDOI * 1.5;
                    maxY = maxUTMz;
                }
                else
                {
                    minY = 0;
                    maxY = 100;
                }
                startPosition = 0;
                endPosition = 1;
            }

            return (minY, maxY, yAxisTitle, startPosition, endPosition);
        }

        /// <summary>
        /// Adds three linear axes in a fixed order: bottom X, left Y, then the right DataFit axis.
        /// Other methods find the first Bottom and Left axes, so this order decides which axes they
        /// get.
        /// </summary>
        private void AddAxesToPlot(PlotModel plotModel, double minX, double maxX,
                                  double minY, double maxY, string yAxisTitle,
                                  double startPosition, double endPosition, AxisSettings datafitAxisSettings, bool flipXAxis)
        {
            // Flipping swaps the start and end positions, so the largest distance is drawn at the
            // left edge.
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "X (m)",
                Minimum = minX,
                Maximum = maxX,
                StartPosition = flipXAxis ? 1 : 0,  // Flip logic
                EndPosition = flipXAxis ? 0 : 1,    // Flip logic
                MajorGridlineStyle = LineStyle.Dash,
                MinorGridlineStyle = LineStyle.None,
            });

            // Start and end positions come from CalculateYBounds, which reverses this axis in
            // depth mode. IntervalLength sets how densely OxyPlot places major ticks.
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = yAxisTitle,
                Minimum = minY,
                Maximum = maxY,
                StartPosition = startPosition,
                EndPosition = endPosition,
                MajorGridlineStyle = LineStyle.Dash,
                MinorGridlineStyle = LineStyle.None,
                IntervalLength = 20,
                LabelFormatter = (value) => $"{value,10:00}",
                AxisTitleDistance = 10
            });

            // The DataFit axis range comes from the settings, not from the data. It is always
            // drawn in normal orientation, and its key ties it to the fit line and to
            // TryGetCurrentModelAxes.
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = "DataFit",
                AxisTitleDistance = 0,
                AxisDistance = 0,
                AxisTickToLabelDistance = 0,
                Minimum = datafitAxisSettings.YAxisMin,  // Dynamic settings
                Maximum = datafitAxisSettings.YAxisMax,
                
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                Key = "DataFitAxis",
                LabelFormatter = (value) => $"{value,1:0}",
                StartPosition = 0,
                EndPosition = 1
            });
        }

        /// <summary>
        /// Samples resistivity on a 500 by 500 grid over the data bounds and stores it as a
        /// HeatMapSeries colored by the hidden "ColorAxis". Cells above the surface, at negative
        /// depth, or with no valid value become NaN and render transparent. Valid values are
        /// clamped to the colorbar range.
        /// </summary>
        private static void BuildHeatMapSeries(PlotModel plotModel, List<InversionModel> inversionModels,
                                              double actualMinX, double actualMaxX, double minY,
                                              double maxY, bool useDepth, double lowerColorRange,
                                              double upperColorRange, TEMImager.Helper.CustomLogarithmicColorAxis colorAxis, List<double> majorLabelValues, bool useVerticalSmoothing, bool showDoiMask, int doiMaskOpacityPercent)
        {
            const int xResolution = 500;
            const int yResolution = 500;

            // Surface points sorted by distance; LinearInterpolate's binary search needs ascending
            // x.
            var raw = inversionModels
                .Select(m => (x: m.ProfileLocalDistance, elev: m.UTMz))
                .OrderBy(p => p.x)
                .ToArray();

            // 500 evenly spaced columns that include both ends. Example: 0 to 499 gives a step of
            // exactly 1. If all soundings share one distance, every column sits at that point.
            var xSamples = Enumerable.Range(0, xResolution)
                .Select(i => actualMinX + i * (actualMaxX - actualMinX) / (xResolution - 1))
                .ToArray();

            // Surface elevation for each column, linearly interpolated between soundings and held
            // flat beyond the end soundings.
            var smoothSurfaceElev = new double[xResolution];
            {
                for (int i = 0; i < xResolution; i++)
                {
                    double x = xSamples[i];
                    smoothSurfaceElev[i] = LinearInterpolate(raw, x);
                }
            }

            // 500 rows from minY to maxY, which are depths or elevations depending on the mode.
            var ySamples = Enumerable.Range(0, yResolution)
                .Select(i => minY + i * (maxY - minY) / (yResolution - 1))
                .ToArray();

            // Indexed [column, row] with the first index along X, the layout HeatMapSeries
            // expects.
            var heatmapData = new double[xResolution, yResolution];
            // Columns run in parallel. Each iteration writes only its own column of heatmapData
            // and only reads the shared arrays and model list.
            Parallel.For(0, xResolution, i =>
            {
                for (int j = 0; j < yResolution; j++)
                {
                    double x = xSamples[i];
                    double y = ySamples[j];
                    double surf = smoothSurfaceElev[i];

                    // drape or depth‐only logic
                    double useY;
                    // In depth mode the row value is already the depth below the surface; rows
                    // above zero depth are blanked.
                    if (useDepth)
                    {
                        useY = y;
                        if (useY < 0) { heatmapData[i, j] = double.NaN; continue; }
                    }
                    else
                    {
                        // In elevation mode the depth is the surface minus the row elevation, and
                        // rows above the surface are blanked. Example: a surface at 250 and a row
                        // at 230 give a depth of 20.
                        useY = surf - y;
                        if (y > surf) { heatmapData[i, j] = double.NaN; continue; }
                    }
                    // log–resistivity interpolation
                    double val = useVerticalSmoothing
                        ? InterpolateResistivity2DSmooth(inversionModels, x, useY)
                        : InterpolateResistivity2D(inversionModels, x, useY);
                    // NaN from missing layers, or non-positive values that can't go on a log color
                    // scale, become transparent cells.
                    if (double.IsNaN(val) || val <= 0) { heatmapData[i, j] = double.NaN; continue; }

                    // Example: a colorbar range of 1 to 1000 turns 5000 into 1000 and 0.5 into 1.
                    heatmapData[i, j] = Math.Clamp(val, lowerColorRange, upperColorRange);
                }
            });

            // Interpolate smooths colors between neighbouring cells when the bitmap is drawn.
            // ColorAxisKey must match the hidden axis added before this call.
            var heatMapSeries = new HeatMapSeries
            {
                X0 = actualMinX,
                X1 = actualMaxX,
                Y0 = minY,
                Y1 = maxY,
                Data = heatmapData,
                Interpolate = true,
                RenderMethod = HeatMapRenderMethod.Bitmap,
                ColorAxisKey = "ColorAxis"
            };
            // The heat map is added before any bar series, so in Both mode it ends up underneath
            // them.
            plotModel.Series.Add(heatMapSeries);

            if (showDoiMask)
            {
                // The mask is an annotation drawn above all series, using the Left axis bounds
                // that are already on the model.
                AddDoiMask(plotModel, inversionModels, actualMinX, actualMaxX, minY, maxY, useDepth, doiMaskOpacityPercent);
            }
        }

        /// <summary>
        /// Build resistivity bars using RectangleBarSeries
        /// </summary>


        private static void BuildResistivityBars(PlotModel plotModel, List<InversionModel> inversionModels,
                                        double barWidth, double minY, double maxY, bool useDepth,
                                        TEMImager.Helper.CustomLogarithmicColorAxis colorAxis, 
                                        bool drawBoundingLines, 
                                        bool showDoiMask, int doiMaskOpacityPercent)
        {
            // One slot per model lets the parallel workers build series without touching
            // plotModel.Series. The series are added afterwards in model order.
            int seriesCount = inversionModels.Count;
            var seriesArray = new List<Series>[seriesCount];
            // The DOI is multiplied by this factor; at 1 it is used unchanged.
            const double doiFactor = 1d;
            // A mask at zero or negative opacity is skipped entirely rather than drawn invisible.
            bool renderDoiMask = showDoiMask && doiMaskOpacityPercent > 0;
            var doiMaskColor = CreateDoiMaskColor(doiMaskOpacityPercent);
            // Surface points sorted by distance for LinearInterpolate.
            var rawElevation = inversionModels
                .Select(m => (x: m.ProfileLocalDistance, elev: m.UTMz))
                .OrderBy(p => p.x)
                .ToArray();
            // Process each model in parallel
            Parallel.For(0, seriesCount, i =>
            {
                // Each worker reads only its own model and the shared read-only arrays.
                var model = inversionModels[i];
                double x = model.ProfileLocalDistance;
                var models = new List<Series>();

                // Running top of the next layer in depth mode.
                double currentTop = 0;
                // When there are more resistivities than thicknesses, the extra bottom layer is
                // drawn half of this, 10 units, deep. The DOI mask extends this far below the
                // summed thickness.
                double maskThickness = 20;

                // Defensive: handle missing/empty data
                var resistivities = model.Resistivity?.ToList() ?? new List<double>();
                var thicknesses = model.Thickness?.ToList() ?? new List<double>();
                if (!resistivities.Any() || !thicknesses.Any())
                {
                    return;
                }

                // Each layer becomes its own single-item series, so each bar carries its own fill
                // and outline.
                for (int layer = 0; layer < resistivities.Count; layer++)
                {
                    double res = resistivities[layer];
                    double yTop, yBottom;

                    if (useDepth)
                    {
                        yTop = currentTop;
                        // Example with thicknesses [5, 10] and resistivities [100, 50, 20]: layers
                        // span 0 to 5, 5 to 15, and 15 to 25, where the last uses the extra 10.
                        yBottom = layer < thicknesses.Count
                            ? currentTop + thicknesses[layer]
                            : currentTop + maskThickness * 0.5;
                        currentTop = yBottom;
                    }
                    else
                    {
                        // The model's distance is one of the sorted points, so interpolation
                        // returns an elevation recorded for a sounding at that distance.
                        double modelElev = LinearInterpolate(rawElevation, model.ProfileLocalDistance);
                        // Layer tops and bottoms sit below the surface by cumulative thickness.
                        // Example: a surface at 250 with thicknesses [5, 10] gives 250 to 245, 245
                        // to 235, and 235 to 225 for the extra layer.
                        yTop = layer == 0
                            ? modelElev
                            : modelElev - (layer > 0 ? thicknesses.Take(layer).Sum() : 0);
                        yBottom = layer < thicknesses.Count
                            ? modelElev - thicknesses.Take(layer + 1).Sum()
                            : modelElev - (thicknesses.Sum() + maskThickness * 0.5);
                    }

                    // Color
                    double logRes = Math.Log10(res);
                    // Color is picked by position on the log scale. Example: range 1 to 1000, 256
                    // colors and a resistivity of 10 give a fraction of 1/3, 85.3, truncated to
                    // 85, plus 1 = 86, so palette index 85.
                    int colorIndex = 1 + (int)((logRes - Math.Log10(colorAxis.Minimum)) /
                                               (Math.Log10(colorAxis.Maximum) - Math.Log10(colorAxis.Minimum)) *
                                               (colorAxis.Palette.Colors.Count));
                    // Clamping makes values outside the colorbar range take the first or last
                    // palette color.
                    colorIndex = Math.Clamp(colorIndex, 1, colorAxis.Palette.Colors.Count);
                    var color = colorAxis.Palette.Colors[colorIndex - 1];

                    // Outlines are half a unit of black when requested, otherwise zero width and
                    // transparent.
                    var series = new RectangleBarSeries
                    {
                        FillColor = color,
                        StrokeThickness = drawBoundingLines ? 0.5 : 0,  // Use parameter
                        StrokeColor = drawBoundingLines ? OxyColors.Black : OxyColors.Transparent,  // Use parameter
                    };

                    // The item stores the resistivity together with the rectangle, centred on the
                    // sounding by half the bar width on each side.
                    var item = new ResistivityBarItem(x - barWidth / 2, yTop, x + barWidth / 2, yBottom, res)
                    {
                        Color = color,
                    };
                    series.Items.Add(item);
                    // Layer series are collected in top-to-bottom order.
                    models.Add(series);
                }

                // --- DOI mask cell ---
                if (renderDoiMask)
                {
                    // Soundings without a DOI get no mask rectangle.
                    if (model.DOI.HasValue)
                    {
                        var maskSeries = new RectangleBarSeries
                        {
                            FillColor = doiMaskColor,
                            StrokeThickness = drawBoundingLines ? 0.5 : 0,
                            StrokeColor = drawBoundingLines ? OxyColors.Black : OxyColors.Transparent,
                        };
                        var doi = model.DOI.Value * doiFactor;

                        double yTop, yBottom;
                        // In depth mode the mask covers from the DOI down to 20 units below the
                        // summed thickness. In elevation mode the same span is measured down from
                        // the interpolated surface.
                        if (useDepth)
                        {
                            yTop = doi;
                            yBottom = thicknesses.Sum() + maskThickness;
                        }
                        else
                        {
                            double modelElev = LinearInterpolate(rawElevation, model.ProfileLocalDistance);
                            yTop = modelElev - doi;
                            yBottom = modelElev - (thicknesses.Sum() + maskThickness);
                        }

                        // A plain rectangle item; unlike the layer bars, it carries no
                        // resistivity.
                        var maskItem = new RectangleBarItem(x - barWidth / 2, yTop, x + barWidth / 2, yBottom)
                        {
                            Color = doiMaskColor,
                        };
                        maskSeries.Items.Add(maskItem);
                        // Added after this sounding's layers, so the mask draws over them.
                        models.Add(maskSeries);
                    }
                }
                // Each worker writes only slot i, so no locking is needed.
                seriesArray[i] = models;
            });

            // Sequentially add all series to plotModel
            for (int i = 0; i < seriesCount; i++)
            {
                // Slots of skipped models are null and add nothing.
                if (seriesArray[i] != null)
                {
                    foreach (var series in seriesArray[i])
                    {
                        // Added on the calling thread in model order, so the drawing order is the
                        // same from run to run.
                        plotModel.Series.Add(series);
                    }
                }
            }
        }

        /// <summary>
        /// Add DataFit line to the plot
        /// </summary>
        private static void AddDataFitLine(PlotModel plotModel, List<InversionModel> inversionModels, string yAxisKey)
        {
            // Nothing to draw for an empty list.
            if (!inversionModels.Any())
            {
                return;
            }

            // Check if the specified Y-axis exists
            var yAxis = plotModel.Axes.FirstOrDefault(axis => axis.Key == yAxisKey);
            // The axis must already be on the model. Without it the fit line is left out and no
            // error is raised.
            if (yAxis == null)
            {
                return;
            }

            // A red line bound by key to the right axis, so it uses the DataFit scale rather than
            // the depth scale.
            var dataFitLineSeries = new LineSeries
            {
                Title = "Data Fit",
                Color = OxyColors.Red,
                StrokeThickness = 2,
                YAxisKey = yAxisKey
            };

            // Points are sorted by distance here, so the line doesn't depend on the list order.
            foreach (var model in inversionModels.OrderBy(m => m.ProfileLocalDistance))
            {
                // A model without a DataFit value is plotted at 1.0.
                double value = model.DataFit ?? 1.0;
                dataFitLineSeries.Points.Add(new DataPoint(model.ProfileLocalDistance, value));
            }

            plotModel.Series.Add(dataFitLineSeries);
        }

        /// <summary>
        /// Same points as AddDataFitLine, drawn as a black polyline annotation in the layer above
        /// series, so it shows over the heat-map bitmap.
        /// </summary>
        private static void AddDataFitLineAnnotation(PlotModel plotModel, List<InversionModel> inversionModels)
        {
            if (!inversionModels.Any()) return;

            // Check if DataFitAxis exists
            var dataFitAxis = plotModel.Axes.FirstOrDefault(axis => axis.Key == "DataFitAxis");
            // Silently does nothing without the DataFit axis.
            if (dataFitAxis == null)
            {
                return;
            }

            // Prepare points
            var points = new List<DataPoint>();
            foreach (var model in inversionModels.OrderBy(m => m.ProfileLocalDistance))
            {
                // Missing DataFit values default to 1.0, as in the series version.
                double y = model.DataFit ?? 1.0;
                points.Add(new DataPoint(model.ProfileLocalDistance, y));
            }

            // The tag marks this annotation as the data-fit line; the key puts it on the DataFit
            // scale.
            var polylineAnnotation = new PolylineAnnotation
            {
                Color = OxyColors.Black,
                LineStyle = LineStyle.Solid,
                StrokeThickness = 2,
                Layer = AnnotationLayer.AboveSeries,
                YAxisKey = "DataFitAxis",
                Tag = "DataFitAnnotation"
            };
            // Points are added in ascending distance.
            polylineAnnotation.Points.AddRange(points);

            // Annotations are drawn separately from series, so this line stays above the heat map.
            plotModel.Annotations.Add(polylineAnnotation);
        }

        /// <summary>
        /// Sets the X range of the two sync views and the recorded model view at once. When
        /// TEMDataPlotService.ModelXAxisSyncDisabled is set, which manual-mode line plots do, all
        /// three are left alone.
        /// </summary>
        public static void SyncXaxis(double actualMinX, double actualMaxX)
        {
            // Skip model axis update when a user-defined fixed range is active
            if (TEMDataPlotService.ModelXAxisSyncDisabled)
            {
                return;
            }

            if (_lmPlotView?.Model != null)
            {
                // Only the first Bottom axis is changed, which is the X axis on plots built by
                // this class.
                var axisX = _lmPlotView.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                if (axisX != null)
                {
                    axisX.Minimum = actualMinX;
                    axisX.Maximum = actualMaxX;
                }
                // The view is redrawn even when no bottom axis was found.
                _lmPlotView.InvalidatePlot(true);
            }

            if (_hmPlotView?.Model != null)
            {
                // Same update for the second sync view.
                var axisX = _hmPlotView.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                if (axisX != null)
                {
                    axisX.Minimum = actualMinX;
                    axisX.Maximum = actualMaxX;
                }
                _hmPlotView.InvalidatePlot(true);
            }

            // Also sync the model plotview
            if (_modelPlotView?.Model != null)
            {
                // The model view is the one recorded by the last plot or by a setter.
                var axisX = _modelPlotView.Model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                if (axisX != null)
                {
                    axisX.Minimum = actualMinX;
                    axisX.Maximum = actualMaxX;
                }
                // Minimum and Maximum are fixed values, so they override any earlier zoom on that
                // axis.
                _modelPlotView.InvalidatePlot(true);
            }
        }


        /// <summary>
        /// Piecewise-linear lookup over points sorted by ascending x, holding the end values
        /// outside the range. Example: points (0, 100) and (10, 120) at x = 2.5 give t = 0.25 and a
        /// result of 105.
        /// </summary>
        private static double LinearInterpolate(
            (double x, double vals)[] raw, double x)
            {
                int n = raw.Length;
                // An empty array throws. Callers build the array from the model list, so an empty
                // list would reach here.
                if (n == 0) throw new ArgumentException("No raw points provided");

                // clamp outside
                if (x <= raw[0].x) return raw[0].vals;
                // Beyond the last point the last value is held; the line above does the same
                // before the first point.
                if (x >= raw[n - 1].x) return raw[n - 1].vals;

                // binary search to find lo s.t. raw[lo].x <= x < raw[lo+1].x
                int lo = 0, hi = n - 1;
                // Invariant: raw[lo].x < x < raw[hi].x. The loop halves the gap until lo and hi
                // are adjacent.
                while (hi - lo > 1)
                {
                    // An exact match returns the stored value without interpolating.
                    int mid = (lo + hi) / 2;
                    if (raw[mid].x == x)
                        return raw[mid].vals;
                    if (raw[mid].x > x)
                        hi = mid;
                    else
                        lo = mid;
                }

                // now raw[lo].x <= x < raw[hi].x
                if (raw[lo].x == x)
                    return raw[lo].vals;
                // With lo and hi adjacent, these exact checks catch ends that the loop never
                // tested.
                if (raw[hi].x == x)
                    return raw[hi].vals;

                // linear interpolation
                double x0 = raw[lo].x, v0 = raw[lo].vals;
                double x1 = raw[hi].x, v1 = raw[hi].vals;
                // t runs from 0 at x0 to 1 at x1. The strict invariant keeps x1 - x0 above zero.
                double t = (x - x0) / (x1 - x0);
                return v0 + (v1 - v0) * t;
            }

        /// <summary>
        /// Picks neighbours by list position: the last sounding at or left of x and the first at or
        /// right of x. It reads each one's layer value at depth y and blends the two in log10
        /// space, weighted by horizontal distance. The list must be in ascending distance for these
        /// to be the neighbours.
        /// </summary>
        private static double InterpolateResistivity2D(
            List<InversionModel> inversionModels,
            double x, double y)
        {
            // 1) Find the two bounding soundings
            var left = inversionModels
                .LastOrDefault(m => m.ProfileLocalDistance <= x);
            var right = inversionModels
                .FirstOrDefault(m => m.ProfileLocalDistance >= x);

            // Points outside the soundings' span return NaN and are shown blank.
            if (left == null || right == null)
                return double.NaN;              // outside model: show whitespace

            // 2) If exactly at one sounding, just do that model’s vertical interpolation
            if (left == right)
                return InterpolateVerticalDiscrete(left, y);

            // 3) Otherwise get the two discrete resistivities at depth y
            double resL = InterpolateVerticalDiscrete(left, y);
            // Each side gets the flat value of the layer that contains depth y.
            double resR = InterpolateVerticalDiscrete(right, y);

            // A sounding without layer data blanks the whole blend.
            if (double.IsNaN(resL) || double.IsNaN(resR))
                return double.NaN;

            // 4) Compute linear weight t between x‐positions
            double totalDx = right.ProfileLocalDistance - left.ProfileLocalDistance;
            // Two separate models at the same distance give no span, so the left value is used.
            if (totalDx == 0) return resL;

            // Example: soundings at 100 and 140 and x = 110 give t = 0.25.
            double t = (x - left.ProfileLocalDistance) / totalDx;

            // 5) Interpolate in log10‐domain:
            double logL = Math.Log10(Math.Max(resL, 1e-6));
            // Values are floored at 1e-6 before Log10, so zero or negative values don't produce
            // infinities.
            double logR = Math.Log10(Math.Max(resR, 1e-6));
            // Blending logs gives a geometric mean. Example: 10 and 1000 at t = 0.5 give log 2,
            // that is 100.
            double logV = (1 - t) * logL + t * logR;

            // Converts back to ohm-m for the color axis.
            return Math.Pow(10, logV);
        }

        /// <summary>
        /// Same horizontal log blend as InterpolateResistivity2D, but each side's value comes from
        /// InterpolateVerticalSmooth, which varies within layers.
        /// </summary>
        private static double InterpolateResistivity2DSmooth(
            List<InversionModel> inversionModels,
            double x, double y)
        {
            var left = inversionModels
                .LastOrDefault(m => m.ProfileLocalDistance <= x);
            // Neighbour choice again depends on the list being sorted by distance.
            var right = inversionModels
                .FirstOrDefault(m => m.ProfileLocalDistance >= x);

            // Outside the profile the result is NaN and the cell is blank.
            if (left == null || right == null)
                return double.NaN; // outside model: whitespace

            // For boundary cases, use the boundary model
            if (left == right)
                return InterpolateVerticalSmooth(left, y);

            // Compute the vertically interpolated resistivities for both models
            double resL = InterpolateVerticalSmooth(left, y);
            // Both values come from the smooth in-layer interpolation.
            double resR = InterpolateVerticalSmooth(right, y);

            // One side without layers blanks the cell.
            if (double.IsNaN(resL) || double.IsNaN(resR))
                return double.NaN;

            // Linear weighting between models based on horizontal distance
            double totalDx = right.ProfileLocalDistance - left.ProfileLocalDistance;
            // Coincident distances fall back to the left value.
            if (totalDx == 0) return resL;
            double t = (x - left.ProfileLocalDistance) / totalDx;

            // Interpolate in log10-domain for smooth transitions
            double logL = Math.Log10(Math.Max(resL, 1e-6));
            // Values are floored at 1e-6 so Log10 stays finite.
            double logR = Math.Log10(Math.Max(resR, 1e-6));
            // Linear weight in log space, so neighbours a factor of 100 apart meet at a factor of
            // 10 midway.
            double logV = (1 - t) * logL + t * logR;

            // Back from the log domain to resistivity.
            return Math.Pow(10, logV);
        }

        /// <summary>
        /// Flat layer lookup: returns the resistivity of the layer that contains the depth, or the
        /// last resistivity below the summed thickness. Example: thicknesses [5, 10] give bounds
        /// [0, 5, 15]; depth 7 falls in layer 1, and depth 20 returns the last entry.
        /// </summary>
        private static double InterpolateVerticalDiscrete(
            InversionModel model, double depth)   // depth here is the “y” you pass in
        {
            // bail out if anything is null or empty
            if (model.Resistivity == null || model.Resistivity.Length == 0
                || model.Thickness == null || model.Thickness.Length == 0)
            {
                // NaN marks the cell blank in the heat map.
                return double.NaN;
            }

            // 1) Build 1D array of layer‐boundary depths
            double[] bounds = new double[model.Thickness.Length + 1];
            // Bounds are cumulative layer bottoms starting from the surface at 0.
            bounds[0] = 0.0;
            for (int i = 0; i < model.Thickness.Length; i++)
                bounds[i + 1] = bounds[i] + model.Thickness[i];

            // 2) If depth ≤ 0, return the first layer’s resistivity
            if (depth <= bounds[0])
                return model.Resistivity[0];

            // 3) If depth ≥ total thickness, return the last layer’s resistivity
            if (depth >= bounds[^1])
                return model.Resistivity[model.Resistivity.Length - 1];

            // 4) Otherwise find which layer contains this depth
            for (int i = 0; i < model.Thickness.Length; i++)
            {
                // The upper bound is exclusive, so a depth exactly on a boundary, such as 5,
                // belongs to the layer below.
                if (depth >= bounds[i] && depth < bounds[i + 1])
                    return model.Resistivity[i];
            }

            // (In the very unlikely nonbreak case, fall back to last)
            return model.Resistivity[model.Resistivity.Length - 1];
        }

        /// <summary>
        /// Within layer i, blends log-linearly from Resistivity[i] at its top to Resistivity[i+1]
        /// at its bottom, so colors change gradually with depth. Example: thicknesses [5, 10] and
        /// resistivities [100, 10, 1] give about 31.6 at depth 2.5 and exactly 10 at depth 5. Below
        /// the summed thickness the last resistivity is returned.
        /// </summary>
        private static double InterpolateVerticalSmooth(InversionModel model, double depth)
        {
            // Bail out if anything is null or empty
            if (model.Resistivity == null || model.Resistivity.Length == 0
                || model.Thickness == null || model.Thickness.Length == 0)
            {
                // Missing layer data produces NaN and a blank cell.
                return double.NaN;
            }

            // 1) Build 1D array of layer‐boundary depths
            double[] bounds = new double[model.Thickness.Length + 1];
            // The same cumulative boundary array as the discrete lookup.
            bounds[0] = 0.0;
            for (int i = 0; i < model.Thickness.Length; i++)
                bounds[i + 1] = bounds[i] + model.Thickness[i];

            // 2) If depth ≤ 0 (above the first layer’s top), just return the top layer’s resistivity
            if (depth <= bounds[0])
                return model.Resistivity[0];

            // 3) If depth ≥ total thickness, return the last layer’s resistivity
            if (depth >= bounds[^1])
                return model.Resistivity[model.Resistivity.Length - 1];

            // 4) Find which layer contains this depth
            for (int i = 0; i < model.Thickness.Length; i++)
            {
                // The upper bound is inclusive here, so a depth on a boundary is handled by the
                // upper layer with t = 1, which equals the next layer's value and keeps the
                // profile continuous.
                if (depth >= bounds[i] && depth <= bounds[i + 1])
                {
                    // We are inside layer i: interpolate between Resistivity[i] (top) → Resistivity[i+1] (bottom)
                    if (i + 1 < model.Resistivity.Length)
                    {
                        // The layer's own value sits at its top edge.
                        double rTop = model.Resistivity[i];
                        // The next layer's value is reached at this layer's bottom edge.
                        double rBot = model.Resistivity[i + 1];
                        double dTop = bounds[i];
                        double dBot = bounds[i + 1];

                        // Linear weight in depth:
                        double t = (depth - dTop) / (dBot - dTop);

                        // Work in log10 domain for smooth interpolation:
                        double logTop = Math.Log10(Math.Max(rTop, 1e-6));
                        // Both ends are floored at 1e-6 so Log10 stays finite.
                        double logBot = Math.Log10(Math.Max(rBot, 1e-6));
                        // Example: log values 2 and 1 with t = 0.5 give 1.5.
                        double logVal = (1 - t) * logTop + t * logBot;

                        // Converts back from log10, so 1.5 becomes about 31.6.
                        return Math.Pow(10, logVal);
                    }
                    else
                    {
                        // If this is (unexpectedly) the last interval without a “rBot,” fall back to the top layer
                        return model.Resistivity[i];
                    }
                }
            }

            // (In the very unlikely nonbreak case, fall back to last)
            return model.Resistivity[model.Resistivity.Length - 1];
        }


        /// <summary>
        /// Looks the palette up through PlottingHelper. Its first and last colors become the low
        /// and high colors of the color axes.
        /// </summary>
        private static OxyPalette GetPaletteByName(string paletteName)
        {
            return PlottingHelper.GetPaletteByName(paletteName);
        }

        /// <summary>
        /// Builds white with an alpha taken from a percentage clamped to 0 to 100. Example: 40
        /// gives round(102.0) = 102, -10 gives 0, and 150 gives 255.
        /// </summary>
        private static OxyColor CreateDoiMaskColor(int opacityPercent)
        {
            var clampedOpacity = Math.Clamp(opacityPercent, 0, 100);
            var alpha = (byte)Math.Clamp((int)Math.Round(clampedOpacity * 255d / 100d), 0, 255);
            return OxyColor.FromArgb(alpha, 255, 255, 255);
        }

        // Moving median smoothing of DOI values (window=3, edge: keep original)
        private static List<double> SmoothDoiValues(List<double> doiValues)
        {
            // Window-of-three median. Example: [50, 90, 60, 70] becomes [50, 60, 70, 70]. The
            // first and last values are kept as they are, so lists of one or two entries come back
            // unchanged and an empty list stays empty.
            var smoothed = new List<double>();
            int n = doiValues.Count;
            for (int i = 0; i < n; i++)
            {
                if (i == 0 || i == n - 1)
                {
                    smoothed.Add(doiValues[i]);
                    continue;
                }
                // A single outlier is replaced by its middle neighbour; in the example, 90 becomes
                // 60.
                var window = new List<double> { doiValues[i - 1], doiValues[i], doiValues[i + 1] };
                window.Sort();
                smoothed.Add(window[1]); // median
            }
            // The result has the same count and order as the input.
            return smoothed;
        }


        /// <summary>
        /// Draws the DOI mask as one polygon over the heat map. The top edge follows the smoothed
        /// DOI of each sounding that has one, extended 10 units beyond the data X range at both
        /// ends. The shape closes 100 units beyond the far end of the left axis, so everything
        /// below the DOI is covered.
        /// </summary>
        private static void AddDoiMask(PlotModel plotModel, List<InversionModel> inversionModels, double actualMinX, double actualMaxX, double minY, double maxY, bool useDepth, int doiMaskOpacityPercent)
        {
            if (!inversionModels.Any()) return;
            // Zero or negative opacity draws nothing rather than an invisible polygon.
            if (doiMaskOpacityPercent <= 0) return;

            // DOI values stay in list order so each smoothed value lines up with the filtered
            // model at the same index.
            var doiValues = inversionModels.Where(m => m.DOI.HasValue).Select(m => m.DOI.Value).ToList();
            if (!doiValues.Any()) return;

            // Apply moving median smoothing
            var smoothedDoiValues = SmoothDoiValues(doiValues);

            double doiFactor = 1;

            var doiPoints = new List<DataPoint>();
            // Filtered with the same predicate as the DOI list, so its indices match the smoothed
            // values.
            var models = inversionModels.Where(m => m.DOI.HasValue).ToList();
            // Build outline points: run->fall->rise->run (with fake endpoints)
            for (int i = 0; i < models.Count; i++)
            {
                var model = models[i];
                double modelX = model.ProfileLocalDistance;
                // The smoothed DOI is used while the index is in range; the factor of 1 leaves it
                // unscaled.
                double modelDOI = (i < smoothedDoiValues.Count ? smoothedDoiValues[i] : model.DOI.Value) * doiFactor;
                // In elevation mode, the mask boundary should be DOI below topography
                double y = useDepth ? modelDOI : (model.UTMz - modelDOI);
                // In elevation mode the edge sits DOI below that sounding's surface; in depth mode
                // it is the DOI itself.
                doiPoints.Add(new DataPoint(modelX, y));
            }

            // Add fake endpoints to close the mask at both ends (run->fall->rise->run)
            if (doiPoints.Count > 0)
            {
                // First point: same X as first model, same Y
                var firstPoint = doiPoints.First();
                // Example: the first sounding has DOI 80 and the data X range starts at 12, so a
                // point (2, 80) is put in front and the edge runs flat past the first sounding.
                var lastPoint = doiPoints.Last();
                // Insert fake point at the start
                doiPoints.Insert(0, new DataPoint(actualMinX - 10, firstPoint.Y));
                // Append fake point at the end
                doiPoints.Add(new DataPoint(actualMaxX + 10, lastPoint.Y));
            }

            // Ensure strictly increasing X for valid polygon
            doiPoints = doiPoints.OrderBy(p => p.X).ToList();

            // The fill uses the same white-with-alpha as the bar masks. With no outline and the
            // layer above series, it dims the heat map below the DOI.
            var polygonAnnotation = new PolygonAnnotation
            {
                Fill = CreateDoiMaskColor(doiMaskOpacityPercent),
                Stroke = OxyColors.Transparent,  // No outline
                Layer = AnnotationLayer.AboveSeries,
                Tag = "DOIMaskAnnotation"
            };
            // The DOI edge goes in first, in ascending X order.
            foreach (var pt in doiPoints)
                polygonAnnotation.Points.Add(pt);

            // Fake points: close polygon beyond the plot edges
            double minPlotY = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left)?.Minimum ?? minY;
            double maxPlotY = plotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left)?.Maximum ?? maxY;

            // The depth axis is reversed, so a value 100 above its maximum lies below the visible
            // bottom. Example: a maximum of 185 places the closing points at 285.
            if (useDepth)
            {
                // The last edge point is already 10 beyond the data range, so this corner sits 20
                // beyond it, past the right edge of the heat map.
                polygonAnnotation.Points.Add(new DataPoint(doiPoints.Last().X + 10, maxPlotY + 100)); // below bottom

                // The closing corner on the left, 20 units before the data range. The polygon then
                // closes back to the first edge point.
                polygonAnnotation.Points.Add(new DataPoint(doiPoints.First().X - 10, maxPlotY + 100)); // below bottom

            }
            else
            {
               
                // In elevation mode the bottom is the axis minimum, so the corners go 100 below
                // it.
                polygonAnnotation.Points.Add(new DataPoint(doiPoints.Last().X + 10, minPlotY - 100)); // below bottom

                // The polygon runs from the lower left corner back to the first DOI point,
                // covering everything under the DOI edge.
                polygonAnnotation.Points.Add(new DataPoint(doiPoints.First().X - 10, minPlotY - 100)); // below bottom

            }

            // Annotations are drawn after series, so the mask covers the heat map but stays under
            // nothing else drawn later in the same layer.
            plotModel.Annotations.Add(polygonAnnotation);
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when the caller passes none.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

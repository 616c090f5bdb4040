/*
 * Builds per-layer resistivity heatmaps for the map view and keeps the map colorbar in step with
 * the shared display settings. A button click or a settings-driven regeneration reads the IDW
 * parameters from the text boxes, falling back to the user settings, and hands them to
 * GenerateAndCacheAllLayers with the layer to start from. BuildHeatmapPngAndExtent then grids one
 * layer with IDW or kriging and finds the range of positive values. It warps the grid into map
 * space using the UTM zone from TryResolveHeatmapZone, encodes it as PNG, and returns it with the
 * raw grid and its geometry. Colormap and range changes go through PlotDisplaySettingsBus, which
 * updates the colorbar and queues a recolor of existing heatmaps. Most UI steps swallow their
 * exceptions, so a failed step leaves the current view unchanged instead of raising an error.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Mapsui;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Layers;
using Mapsui.Logging;
using Mapsui.Styles;
using NetTopologySuite.Geometries;
using Ookii.Dialogs.Wpf;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using SkiaSharp;
using TEMImager.Services;
using TEMImager.Helper;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TEMImager.DataProcessing;
using OxyPlot.SkiaSharp.Wpf;
using OxyPlot.SkiaSharp;
using OxyPlot.Axes;

namespace TEMImager.Views
{
    public partial class VisualizationWindow : Window
    {
        private void GenerateHeatmapBtn_Click(object sender, RoutedEventArgs e)
        {
            if (LayerDropdown == null)
            {
                MessageBox.Show(this, "Layer control not found in the UI.", "Generate Heatmap", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The dropdown index is zero-based, but layerIndex is one-based here, and no selection
            // (-1) gives layer 1. The call to GenerateAndCacheAllLayers below subtracts one again
            // and clamps at 0. For example, selected index 2 becomes layer 3 and is passed back as
            // 2.
            int layerIndex = LayerDropdown.SelectedIndex >= 0 ? LayerDropdown.SelectedIndex + 1 : 1;

            // This check runs before ParseIdwParameters, which also saves the UI values to
            // settings. With no models loaded, nothing is saved and no cache work starts.
            if (_inversionModels == null || _inversionModels.Count == 0)
            {
                MessageBox.Show(this, "No inversion models are loaded; heatmap cannot be generated.", "Generate Heatmap", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            (double power, double radius, int minNeighbors, int kMax, double eps, int pxSize) = ParseIdwParameters();

            // Generate and cache heatmaps for all layers
            GenerateAndCacheAllLayers(Math.Max(0, layerIndex - 1), pxSize, power, radius, minNeighbors, kMax, eps);

            // The colorbar is shown after generation. Any failure while styling it is ignored, so
            // the generated heatmaps are kept even if the colorbar cannot be drawn.
            try
            {
                EnsureMapColorbarInitialized();
                MapColorbarPlot.Visibility = Visibility.Visible;
                // The colorbar plot is passed for both plot arguments, along with the helper that
                // computes major tick label values from a min and max.
                _plottingService.ApplyColorScale(MapColorbarPlot, MapColorbarPlot, PlottingAxisHelper.GenerateMajorLabelValues);
            }
            catch { }
        }

        

        /// <summary>
        /// Ensure the map colorbar plot has an initialized model so it can be shown even
        /// before a heatmap is generated.
        /// </summary>
        private void EnsureMapColorbarInitialized()
        {
            try
            {
                // The initial axis range comes from the saved colorbar settings, not from any
                // heatmap data. That lets the bar be shown before any layer has been built.
                var userSettings = UserSettings.Instance;
                double min = userSettings.ColorbarSettings.MinValue;
                double max = userSettings.ColorbarSettings.MaxValue;
                var majorLabelValues = PlottingAxisHelper.GenerateMajorLabelValues(min, max);

                // A model is built only when none exists yet, so repeated calls are cheap and keep
                // the existing axis. Later range and palette changes are applied to that axis by
                // UpdateMapColorbar and ApplyColorScale.
                if (MapColorbarPlot != null && MapColorbarPlot.Model == null)
                {
                    var model = new PlotModel();
                    model.PlotAreaBorderColor = OxyColors.Transparent;
                    model.PlotAreaBorderThickness = new OxyThickness(0);

                    // The key "ColorAxis" is how UpdateMapColorbar finds this axis again. If the
                    // key or the axis type changes, updates there silently stop applying.
                    var cAxis = new CustomLogarithmicColorAxis(majorLabelValues)
                    {
                        Key = "ColorAxis",
                        Position = AxisPosition.Bottom,
                        IsAxisVisible = true,
                        Minimum = min,
                        Maximum = max,
                        Title = "(Ohm-m)",
                        MajorTickSize = 20,
                        AxisTitleDistance = 5,
                        AxisDistance = 5,
                        MajorGridlineStyle = LineStyle.None,
                        MinorGridlineStyle = LineStyle.None,
                        TickStyle = TickStyle.Outside,
                        AxisTickToLabelDistance = 5,
                        MinorTickSize = 5,
                        AxislineStyle = LineStyle.None,
                        AxislineColor = OxyColors.Transparent
                    };

                    // If user settings contain a palette, try to apply it
                    try
                    {
                        // If the settings object is null or returns no colormap, a 256-step Jet
                        // palette is used. If the lookup throws, the axis keeps its default
                        // palette.
                        var palette = userSettings.ColorbarSettings?.GetSelectedColormap() ?? OxyPalettes.Jet(256);
                        cAxis.Palette = palette;
                    }
                    catch { }

                    model.Axes.Add(cAxis);
                    MapColorbarPlot.Model = model;
                }
            }
            catch
            {
                // silent
            }
        }
        /// <summary>
        /// Applies a new range and palette to the existing color axis, creating the plot model
        /// first if needed. It does nothing when the plot control itself is missing.
        /// </summary>
        private void UpdateMapColorbar(double min, double max, OxyPalette palette)
        {
            EnsureMapColorbarInitialized();
            if (MapColorbarPlot?.Model == null) return;

            try { MapColorbarPlot.Visibility = Visibility.Visible; } catch { }
            try { MapColorbarPlot.Model.PlotAreaBorderColor = OxyColors.Transparent; MapColorbarPlot.Model.PlotAreaBorderThickness = new OxyThickness(0); } catch { }
            // The axis is matched by both key and type. If an axis with that key is not a
            // CustomLogarithmicColorAxis, nothing is changed, but the plot is still invalidated
            // below.
            var existing = MapColorbarPlot.Model.Axes.FirstOrDefault(a => string.Equals(a.Key, "ColorAxis", StringComparison.Ordinal)) as CustomLogarithmicColorAxis;
            if (existing != null)
            {
                existing.Minimum = min;
                existing.Maximum = max;
                // A null palette falls back to 256-step Jet, the same default used when the axis
                // is first built.
                existing.Palette = palette ?? OxyPalettes.Jet(256);
                existing.AxislineStyle = LineStyle.None;
                existing.AxislineColor = OxyColors.Transparent;
                try
                {
                    // Tick labels are recomputed for the new range. Otherwise the old label values
                    // would stay on the axis, for example labels for 1–1000 on a 10–100 bar.
                    var majorLabelValues = PlottingAxisHelper.GenerateMajorLabelValues(min, max);
                    existing.MajorLabelValues = majorLabelValues;
                }
                catch { }
            }
            // Passing true asks OxyPlot to refresh the model data as well as redraw, so the new
            // axis limits and palette take effect.
            try { MapColorbarPlot.InvalidatePlot(true); } catch { }
        }

        private void OnPlotDisplaySettingsChanged(object? sender, PlotDisplaySettingsChangedEventArgs e)
        {
            // Events may be raised on a worker thread. The handler re-posts itself to the window's
            // dispatcher and returns, so all control access below runs on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnPlotDisplaySettingsChanged(sender, e)));
                return;
            }

            // ChangeKind is a flag set. Only colormap or range changes affect the colorbar and
            // heatmap colors; any other change kind is ignored.
            if ((e.ChangeKind & (PlotDisplaySettingsChangeKind.Colormap | PlotDisplaySettingsChangeKind.Range)) == 0)
            {
                return;
            }

            try
            {
                EnsureMapColorbarInitialized();
                var colorbar = MapColorbarPlot;
                if (colorbar != null)
                {
                    colorbar.Visibility = Visibility.Visible;

                    _plottingService.ApplyColorScale(colorbar, colorbar, PlottingAxisHelper.GenerateMajorLabelValues);
                }
            }
            catch { }

            // The colorbar is refreshed even when no heatmap exists yet. A recolor is queued only
            // if there is cached heatmap color data to redraw.
            if (!HasHeatmapColorDataToRecolor())
            {
                return;
            }

            QueueHeatmapRecolorFromCurrentSettings();
        }

        private void MapColorbarOption_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked menu item's header text is used directly as the colormap name. The
                // change is only published to PlotDisplaySettingsBus here, not applied to the
                // plot.
                if (sender is MenuItem item && item.Header is string header)
                {
                    PlotDisplaySettingsBus.SetColormap(header);
                }
            }
            catch { }
        }

        private void MapChangeMinMaxColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var userSettings = UserSettings.Instance;
                // The dialog opens with the current saved range. Only an OK result publishes the
                // new min and max; cancelling leaves the settings untouched.
                var dlg = new SetMinMaxDialog(userSettings.ColorbarSettings.MinValue, userSettings.ColorbarSettings.MaxValue)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (dlg.ShowDialog() == true)
                {
                    PlotDisplaySettingsBus.SetRange(dlg.MinValue, dlg.MaxValue);
                }
            }
            catch { }
        }
                /// <summary>
                /// Parses with the invariant culture, so "1.5" is read as 1.5, while "1,5" fails
                /// and returns the fallback. A null box also returns the fallback.
                /// </summary>
                private static double ParseDouble(TextBox? box, double fallback)
        {
            try { if (box != null && double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v; } catch { }
            return fallback;
        }

        /// <summary>
        /// The saved IDW settings are the defaults, the text boxes override them, and a positive
        /// grid resolution overrides the pixel size. Out-of-range results are then repaired from
        /// settings, and the UI values are saved before the tuple is returned.
        /// </summary>
        private (double power, double radius, int minNeighbors, int kMax, double eps, int pxSize) ParseIdwParameters()
        {
            var userSettings = UserSettings.Instance;
            EnsureInterpolationSettingsObjects(userSettings);

            var spatialSettings = userSettings.SpatialInterpolation;
            var idwSettings = userSettings.IdwSettings;

            double power = idwSettings.Power;
            double radius = idwSettings.Radius;
            int minNeighbors = idwSettings.MinNeighbors;
            // kMax starts at no less than MinNeighbors, so a saved maximum below the minimum is
            // raised to it.
            int kMax = Math.Max(idwSettings.MinNeighbors, idwSettings.MaxNeighbors);
            double eps = 1e-9;
            int pxSize = spatialSettings.GridPixelSize;

            // A failed TryParse writes 0 into the out variable and replaces the saved value. For
            // example, an empty power box gives 0, which the check further down turns back into
            // the saved power, or 1 if that is not positive.
            try { if (IdwPowerBox != null) double.TryParse(IdwPowerBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out power); } catch { }
            try { if (IdwRadiusBox != null) double.TryParse(IdwRadiusBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out radius); } catch { }
            // As with power, a blank or non-numeric entry becomes 0. The validation below then
            // raises minNeighbors to at least one and resets kMax from settings with a floor of
            // 16.
            try { if (IdwMinNeighboursBox != null) int.TryParse(IdwMinNeighboursBox.Text, out minNeighbors); } catch { }
            try { if (IdwKmaxBox != null) int.TryParse(IdwKmaxBox.Text, out kMax); } catch { }
            try
            {
                var idwPixelSizeBox = FindName("IdwPixelSizeBox") as TextBox;
                // The pixel size box is found by name at run time. Values under 16 are ignored,
                // and pxSize keeps the value from settings.
                if (idwPixelSizeBox != null && int.TryParse(idwPixelSizeBox.Text, out var parsedIdwPixelSize) && parsedIdwPixelSize >= 16)
                {
                    pxSize = parsedIdwPixelSize;
                }
            }
            catch { }
            try
            {
                var gridResolutionBox = GridResolutionBox ?? FindName("GridResolutionBox") as TextBox;
                // A positive grid resolution replaces the pixel size with the grid's longer side
                // in cells. For example, X from 1000 to 3000 and Y from 500 to 1500 give pads of
                // 41 and 21, so the extent is 2082 by 1042. At a resolution of 10 that is 208 by
                // 104 cells, so pxSize becomes 208.
                if (gridResolutionBox != null && double.TryParse(gridResolutionBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var gridResolution) && gridResolution > 0d)
                {
                    if (_inversionModels != null && _inversionModels.Count > 0)
                    {
                        double minX = _inversionModels.Min(m => m.UTMx);
                        double maxX = _inversionModels.Max(m => m.UTMx);
                        double minY = _inversionModels.Min(m => m.UTMy);
                        double maxY = _inversionModels.Max(m => m.UTMy);

                        // Each axis is padded by 2% of its span plus 1 m. This gives a single
                        // station or a line of stations a non-zero extent on both axes.
                        double padX = (maxX - minX) * 0.02 + 1.0;
                        double padY = (maxY - minY) * 0.02 + 1.0;
                        double width = Math.Max(1.0, (maxX - minX) + 2.0 * padX);
                        double height = Math.Max(1.0, (maxY - minY) + 2.0 * padY);

                        int pixelsX = (int)Math.Round(width / gridResolution);
                        int pixelsY = (int)Math.Round(height / gridResolution);
                        // Each side is raised to at least 16 cells, so a coarse resolution over a
                        // small survey still gives a usable grid.
                        pixelsX = Math.Max(16, pixelsX);
                        pixelsY = Math.Max(16, pixelsY);
                        pxSize = Math.Max(pixelsX, pixelsY);
                    }
                }
            }
            catch { }


            // Each non-positive or inconsistent value is repaired from settings, and hard floors
            // apply when settings are bad too: power 1, radius 50, one neighbour, kMax at least
            // 16, pixel size 16.
            if (power <= 0d) power = idwSettings.Power > 0d ? idwSettings.Power : 1d;
            if (radius <= 0d) radius = idwSettings.Radius > 0d ? idwSettings.Radius : 50d;
            if (minNeighbors < 1) minNeighbors = Math.Max(1, idwSettings.MinNeighbors);
            if (kMax < minNeighbors) kMax = Math.Max(minNeighbors, Math.Max(idwSettings.MaxNeighbors, 16));
            if (eps <= 0d) eps = 1e-9;
            if (pxSize < 16) pxSize = Math.Max(16, spatialSettings.GridPixelSize);

            // Every parse also saves the current UI values, so generating a heatmap stores the
            // parameters it used.
            PersistInterpolationSettingsFromUi(true);

            return (power, radius, minNeighbors, kMax, eps, pxSize);
        }

        /// <summary>
        /// Returns whether kriging is selected, the search radius used for fitting (always at least
        /// 1), the neighbour limits, and the radius as the user entered it, which may be 0.
        /// </summary>
        private (bool useKriging, double fitSearchRadiusInternal, int minNeighbors, int kMax, double userRadius) ParseKrigingParameters(double fallbackRadius)
        {
            var userSettings = UserSettings.Instance;
            EnsureInterpolationSettingsObjects(userSettings);

            var krigingSettings = userSettings.KrigingSettings;
            var idwSettings = userSettings.IdwSettings;

            bool useKriging = false;
            double userRadius = Math.Max(0.0, krigingSettings.SearchRadiusMeters);
            int minNeighbors = Math.Max(1, krigingSettings.MinNeighbors);
            int kMax = Math.Max(minNeighbors, krigingSettings.MaxNeighbors);

            try
            {
                var selected = InterpolationMethodBox?.SelectedItem as ComboBoxItem;
                // Kriging is chosen only when the selected ComboBoxItem's content reads "Kriging"
                // in any letter case. Any other item, or no selection, means IDW.
                useKriging = string.Equals(selected?.Content?.ToString(), "Kriging", StringComparison.OrdinalIgnoreCase);
            }
            catch { }

            // Unlike the IDW parser, each value is parsed into a separate variable, so a blank box
            // keeps the saved kriging setting instead of becoming 0.
            try { if (KrigingMinNeighboursBox != null && int.TryParse(KrigingMinNeighboursBox.Text, out var v)) minNeighbors = v; } catch { }
            try { if (KrigingKMaxBox != null && int.TryParse(KrigingKMaxBox.Text, out var v2)) kMax = v2; } catch { }
            try
            {
                var r = FindName("KrigingRadiusBox") as TextBox;
                if (r != null && double.TryParse(r.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var rv)) userRadius = rv;
            }
            catch { }

            if (userRadius < 0d) userRadius = Math.Max(0.0, krigingSettings.SearchRadiusMeters);
            if (minNeighbors < 1) minNeighbors = Math.Max(1, krigingSettings.MinNeighbors);
            // A kMax below the minimum is reset from settings with a floor of 48. For example, min
            // 5 and kMax 3 with saved maximum 20 gives 48.
            if (kMax < minNeighbors) kMax = Math.Max(minNeighbors, Math.Max(krigingSettings.MaxNeighbors, 48));

            // The fitting radius is the first positive value among: the user radius,
            // fallbackRadius, and the saved IDW radius; otherwise it is 50. It is then raised to
            // at least 1, so a user radius of 0.4 becomes 1.
            double fitSearchRadiusInternal = userRadius > 0d
                ? userRadius
                : (fallbackRadius > 0d ? fallbackRadius : ((idwSettings.Radius > 0d) ? idwSettings.Radius : 50.0));
            fitSearchRadiusInternal = Math.Max(1.0, fitSearchRadiusInternal);

            PersistInterpolationSettingsFromUi(true);

            return (useKriging, fitSearchRadiusInternal, minNeighbors, kMax, userRadius);
        }

        private void InterpolationMethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While persistence is suppressed, the settings tabs still follow the selected method,
            // but nothing is written to settings.
            if (_suppressInterpolationSettingsPersistence)
            {
                SyncInterpolationSettingsTabs();
                return;
            }

            SyncInterpolationSettingsTabs();
            PersistInterpolationSettingsFromUi(false);
        }

        /// <summary>
        /// Changes to this check box are saved only when persistence is not suppressed.
        /// </summary>
        private void UseLogTransformCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressInterpolationSettingsPersistence)
            {
                return;
            }

            PersistInterpolationSettingsFromUi(false);
        }

        private void PointLayerVisibilityCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Point layer visibility is always applied to the map. Only the saving of the setting
            // depends on the suppression flag.
            if (_suppressInterpolationSettingsPersistence)
            {
                ApplyPointLayersVisualState(true, null);
                return;
            }

            PersistInterpolationSettingsFromUi(false);
            ApplyPointLayersVisualState(true, null);
        }

        /// <summary>
        /// The interpolation inputs are saved when the window closes, so edits that were never used
        /// to generate a heatmap are kept.
        /// </summary>
        private void VisualizationWindow_Closing(object? sender, CancelEventArgs e)
        {
            PersistInterpolationSettingsFromUi(true);
        }

        /// <summary>
        /// preferredInitialLayer is a zero-based index, unlike the one-based value in the button
        /// handler. Without it, the current dropdown index is used, and -1 (no selection) is
        /// clamped to 0.
        /// </summary>
        private void RegenerateHeatmapsForCurrentSettings(int? preferredInitialLayer = null)
        {
            try
            {
                if (_inversionModels == null || _inversionModels.Count == 0)
                {
                    return;
                }

                int currentLayerIndex = 0;
                try
                {
                    currentLayerIndex = preferredInitialLayer ?? (LayerDropdown?.SelectedIndex ?? 0);
                }
                catch { }

                currentLayerIndex = Math.Max(0, currentLayerIndex);

                (double power, double radius, int minNeighbors, int kMax, double eps, int pxSize) = ParseIdwParameters();

                GenerateAndCacheAllLayers(
                    currentLayerIndex,
                    pxSize,
                    power,
                    radius,
                    minNeighbors,
                    kMax,
                    eps);
            }
            catch { }
        }

        /// <summary>
        /// Returns the mean center depth of one zero-based layer across all models. Models without
        /// that layer are skipped, and NaN is returned when none qualify or an error occurs.
        /// </summary>
        private double ComputeAverageLayerCenterDepth(int layerIndex)
        {
            try
            {
                if (_inversionModels == null || _inversionModels.Count == 0) return double.NaN;
                var depths = new List<double>();
                foreach (var model in _inversionModels)
                {
                    if (model.Thickness == null || model.Thickness.Length <= layerIndex) continue;
                    double depthToTop = 0.0;
                    for (int j = 0; j < layerIndex; j++) depthToTop += (j < model.Thickness.Length) ? model.Thickness[j] : 0.0;
                    // The center depth is the sum of the thicknesses above the layer plus half of
                    // its own thickness. For example, thicknesses [2, 4, 6] and layer 1 give 2 +
                    // 4/2 = 4 m.
                    double centerDepth = depthToTop + (model.Thickness[layerIndex] / 2.0);
                    depths.Add(centerDepth);
                }
                if (depths.Count == 0) return double.NaN;
                return depths.Average();
            }
            catch { return double.NaN; }
        }
        /// <summary>
        /// Converts a target cell size in meters into grid node counts over the station extent,
        /// buffered by the search radius. Non-positive resolution, missing or empty models, or any
        /// error give 400 by 400.
        /// </summary>
        private void ComputeGridSizeFromResolution(double desiredResM, IEnumerable<InversionModel> models, double searchRadiusMeters, out int nx, out int ny)
        {
            nx = ny = 400; // fallback
            try
            {
                if (desiredResM <= 0.0 || models == null) return;
                var list = models as IList<InversionModel> ?? models.ToList();
                if (list.Count == 0) return;

                double minX = list.Min(m => m.UTMx);
                double maxX = list.Max(m => m.UTMx);
                double minY = list.Min(m => m.UTMy);
                double maxY = list.Max(m => m.UTMy);

                // Ensure radius is not negative
                double r = Math.Max(1.0, searchRadiusMeters);

                // Width buffered with radius; Height buffered with radius plus a tiny minimum to avoid degenerate vertical extent
                double width = Math.Max(1.0, (maxX - minX) + 2.0 * r);
                // For example, stations spanning X from 0 to 1000 and Y from 0 to 10 with radius
                // 50 give an extent of 1100 by 110. At 10 m this gives 110 by 11 cells, and
                // therefore 111 by 12 nodes.
                double height = Math.Max(1.0, (maxY - minY) + 2.0 * r);

                // Avoid extremely small height that can collapse interpolation; enforce a minimum of 8 * resolution or 20 m
                double minHeight = Math.Max(8.0 * desiredResM, 20.0);
                // The minimum height is 8 cells or 20 m, whichever is larger. At 10 m resolution
                // this is 80 m, so the 110 m height in the example above stays as it is.
                if (height < minHeight) height = minHeight;

                int nxEst = (int)Math.Ceiling(width / desiredResM);
                int nyEst = (int)Math.Ceiling(height / desiredResM);

                // One is added because the counts are of grid nodes, not cells, so both ends of
                // the extent are included.
                nx = Math.Max(2, nxEst + 1);
                ny = Math.Max(2, nyEst + 1);

                // Sanity: ensure a reasonable minimum number of rows in Y for display stability
                int minRows = 24;
                // Continuing the example, 12 rows are raised to 24. A survey along a line
                // therefore still gets a grid of some height in Y.
                if (ny < minRows) ny = minRows;
            }
            catch
            {
                nx = ny = 400;
            }
        }
        private void ComputeLayerCenterDepths()
        {
            // The map is cleared first, so layers from a previous model set do not remain. If
            // there are no models or no thicknesses, it is left empty.
            _layerCenterDepths.Clear();
            var models = GetModelsForGridding();
            if (models == null || models.Count == 0) return;

            // Determine max number of layers across models
            int maxLayers = models.Max(m => m.Thickness?.Length ?? 0);
            if (maxLayers == 0) return;

            for (int layerIdx = 0; layerIdx < maxLayers; layerIdx++)
            {
                var depths = new List<double>();
                foreach (var model in models)
                {
                    try
                    {
                        if (model.Thickness == null || model.Thickness.Length <= layerIdx)
                            continue;

                        double depthToTop = 0.0;
                        for (int j = 0; j < layerIdx; j++)
                        {
                            depthToTop += (j < model.Thickness.Length) ? model.Thickness[j] : 0.0;
                        }

                        // This uses the same top-plus-half-thickness rule as
                        // ComputeAverageLayerCenterDepth, applied to every layer in one pass. Keys
                        // are zero-based layer indices.
                        double centerDepth = depthToTop + (model.Thickness[layerIdx] / 2.0);
                        depths.Add(centerDepth);
                    }
                    catch { }
                }
                if (depths.Count == 0)
                {
                    _layerCenterDepths[layerIdx] = double.NaN;
                }
                else
                {
                    _layerCenterDepths[layerIdx] = depths.Average();
                }
            }

            // Update current label if needed
            try
            {
                // The depth label is refreshed only when the dropdown has items and a depth exists
                // for the selected layer. Depths are shown to two decimals, and NaN is shown as
                // "N/A".
                if (LayerDropdown != null && LayerDropdown.ItemsSource != null)
                {
                    int currentIdx = LayerDropdown.SelectedIndex >= 0 ? LayerDropdown.SelectedIndex : 0;
                    if (_layerCenterDepths.ContainsKey(currentIdx))
                        LayerDepthText.Text = double.IsNaN(_layerCenterDepths[currentIdx]) ? "Layer Depth (center): N/A" : $"Layer Depth (center): {_layerCenterDepths[currentIdx]:F2} m";
                }
            }
            catch { }
        }
        /// <summary>
        /// The cached zone is used when both number and letter are set. Otherwise the zone is
        /// worked out from the first station with latitude and longitude, using the WGS 84
        /// converter. The result is not written back to the cached fields.
        /// </summary>
        private bool TryResolveHeatmapZone(out int zoneNumber, out string zoneLetter)
        {
            zoneNumber = _utmZoneNumber;
            zoneLetter = _utmZoneLetter;

            if (zoneNumber > 0 && !string.IsNullOrEmpty(zoneLetter))
                return true;

            try
            {
                var stationWithCoords = _project?.StationStackData?.FirstOrDefault(st => st.Latitude.HasValue && st.Longitude.HasValue);
                if (stationWithCoords == null)
                    return false;

                var converter = new LatLngUTMConverter("WGS 84");
                LatLngUTMConverter.UTMResult utm = converter.convertLatLngToUtm(stationWithCoords.Latitude!.Value, stationWithCoords.Longitude!.Value);
                zoneNumber = utm.ZoneNumber;
                zoneLetter = utm.ZoneLetter;

                return zoneNumber > 0 && !string.IsNullOrEmpty(zoneLetter);
            }
            catch
            {
                // On any error, both outputs are reset, so a false result never comes with a
                // partly filled zone.
                zoneNumber = 0;
                zoneLetter = string.Empty;
                return false;
            }
        }

        // Build heatmap PNG and metadata for a single layer. Returns null on failure.
        private HeatmapBuildResult? BuildHeatmapPngAndExtent(
            IEnumerable<InversionModel> models,
            int layerIndex,
            int nx,
            int ny,
            double power,
            double searchRadiusMeters,
            int minNeighbors,
            int kMax,
            double eps,
            bool useLogData,
            OxyPalette palette,
            double? forcedDisplayMin,
            double? forcedDisplayMax,
            int zoneNumber,
            string zoneLetter,
            bool useKriging = false,
            double krigRange = 50.0,
            int krigMinNeighbors = 2,
            int krigKmax = 48,
            double desiredResMeters = 0.0,
            double krigRadiusMeters = 0.0)
        {
            try
            {
                // An existing List is used as is; any other sequence is copied to a list once
                // before interpolation.
                var modelsList = models as List<InversionModel> ?? models.ToList();

                if (useKriging)
                {
                    // Range and minimum neighbours are clamped to at least 1 and the radius to at
                    // least 0. The larger of the two neighbour counts is passed as the upper
                    // limit, so kMax below the minimum cannot shrink the search.
                    var (gridrho, minX, minY, xInterval, yInterval) = NFInterpolation.BuildResistivityGrid_Kriging(
                        modelsList,
                        layerIndex,
                        nx,
                        ny,
                        Math.Max(1.0, krigRange),
                        Math.Max(krigMinNeighbors, krigKmax),
                        Math.Max(1, krigMinNeighbors),
                        desiredResMeters,
                        useLogData,
                        Math.Max(0.0, krigRadiusMeters));
                    double min = double.MaxValue, max = double.MinValue;

                    if (gridrho == null || gridrho.Length == 0) return null;

                    // Only cells that are not NaN and are strictly positive set the data range.
                    // Empty cells and zero or negative values do not affect min or max.
                    for (int ii = 0; ii < gridrho.GetLength(0); ii++)
                    for (int jj = 0; jj < gridrho.GetLength(1); jj++)
                    {
                        double v = gridrho[ii, jj];
                        if (double.IsNaN(v) || v <= 0) continue;
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }

                    // If min is still at its starting value, no cell was usable, and the layer is
                    // skipped with null.
                    if (min == double.MaxValue) // no valid data
                        return null;

                    double displayMin = min, displayMax = max;
                    // The forced range replaces the data range only when both bounds are given and
                    // max is greater than min. For example, 10 and 1000 are used, but 100 and 100
                    // fall back to the data range.
                    if (forcedDisplayMin.HasValue && forcedDisplayMax.HasValue && forcedDisplayMax.Value > forcedDisplayMin.Value)
                    {
                        displayMin = forcedDisplayMin.Value;
                        displayMax = forcedDisplayMax.Value;
                    }

                    // Without a valid UTM zone, the grid cannot be placed on the map, so the layer
                    // gives null even though interpolation succeeded.
                    if (zoneNumber <= 0)
                    {
                        return null;
                    }

                    // The bitmap size comes from the grid dimensions and the requested resolution,
                    // not from nx and ny directly.
                    var (outW, outH) = ComputeDisplayBitmapDimensions(gridrho.GetLength(0), gridrho.GetLength(1), desiredResMeters);

                    WriteableBitmap? warped = null;
                    Mapsui.MRect worldExtent = default;
                    string warpError = string.Empty;
                    var converter = new LatLngUTMConverter("WGS 84");
                    // The grid is colored with the display range and reprojected from UTM into map
                    // coordinates. worldExtent receives the bounds that the returned image covers.
                    if (!TryRenderWarpedGridToWriteableBitmap(
                        gridrho,
                        palette,
                        displayMin,
                        displayMax,
                        minX,
                        minY,
                        xInterval,
                        yInterval,
                        zoneNumber,
                        zoneLetter,
                        converter,
                        outW,
                        outH,
                        out warped,
                        out worldExtent,
                        out warpError))
                    {
                        Console.WriteLine("Warp heatmap failed: " + warpError);
                        return null;
                    }

                    // The warped bitmap is encoded to PNG bytes in memory, which are returned with
                    // the extent rather than the bitmap itself.
                    byte[] pngBytes;
                    using (var ms = new MemoryStream())
                    {
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(warped));
                        enc.Save(ms);
                        pngBytes = ms.ToArray();
                    }

                    // The cache entry stores the raw grid with its data min and max (not the
                    // display range), its origin and spacing, zone, and output bitmap size.
                    var gridStats = new HeatmapScalarCacheEntry(
                        gridrho,
                        min,
                        max,
                        worldExtent,
                        minX,
                        minY,
                        xInterval,
                        yInterval,
                        zoneNumber,
                        zoneLetter,
                        outW,
                        outH);
                    return new HeatmapBuildResult(layerIndex, pngBytes, worldExtent, displayMin, displayMax, gridStats);
                }
                else
                {
                    // The IDW branch repeats the kriging branch's range scan, zone check, warp,
                    // encode and cache steps, so a change to one of them has to be made in both.
                    var (gridrho, minX, minY, xInterval, yInterval) = NFInterpolation.BuildResistivityGrid_IDW(
                        modelsList,
                        layerIndex,
                        nx,
                        ny,
                        power,
                        searchRadiusMeters,
                        minNeighbors,
                        desiredResMeters,
                        useLogData);
                    double min = double.MaxValue, max = double.MinValue;

                    if (gridrho == null || gridrho.Length == 0) return null;

                    for (int ii = 0; ii < gridrho.GetLength(0); ii++)
                    for (int jj = 0; jj < gridrho.GetLength(1); jj++)
                    {
                        double v = gridrho[ii, jj];
                        if (double.IsNaN(v) || v <= 0) continue;
                        if (v < min) min = v;
                        if (v > max) max = v;
                    }

                    if (min == double.MaxValue) // no valid data
                        return null;

                    double displayMin = min, displayMax = max;
                    if (forcedDisplayMin.HasValue && forcedDisplayMax.HasValue && forcedDisplayMax.Value > forcedDisplayMin.Value)
                    {
                        displayMin = forcedDisplayMin.Value;
                        displayMax = forcedDisplayMax.Value;
                    }

                    if (zoneNumber <= 0)
                    {
                        return null;
                    }

                    var (outW, outH) = ComputeDisplayBitmapDimensions(gridrho.GetLength(0), gridrho.GetLength(1), desiredResMeters);

                    WriteableBitmap? warped = null;
                    Mapsui.MRect worldExtent = default;
                    string warpError = string.Empty;
                    var converter = new LatLngUTMConverter("WGS 84");
                    if (!TryRenderWarpedGridToWriteableBitmap(
                        gridrho,
                        palette,
                        displayMin,
                        displayMax,
                        minX,
                        minY,
                        xInterval,
                        yInterval,
                        zoneNumber,
                        zoneLetter,
                        converter,
                        outW,
                        outH,
                        out warped,
                        out worldExtent,
                        out warpError))
                    {
                        Console.WriteLine("Warp heatmap failed: " + warpError);
                        return null;
                    }

                    byte[] pngBytes;
                    using (var ms = new MemoryStream())
                    {
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(warped));
                        enc.Save(ms);
                        pngBytes = ms.ToArray();
                    }

                    var gridStats = new HeatmapScalarCacheEntry(
                        gridrho,
                        min,
                        max,
                        worldExtent,
                        minX,
                        minY,
                        xInterval,
                        yInterval,
                        zoneNumber,
                        zoneLetter,
                        outW,
                        outH);
                    return new HeatmapBuildResult(layerIndex, pngBytes, worldExtent, displayMin, displayMax, gridStats);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged to the console and turned into null, so callers cannot
                // tell a crash from a layer with no usable data.
                Console.WriteLine($"BuildHeatmapPngAndExtent failed: {ex.Message}");
                return null;
            }
        }
    }
}

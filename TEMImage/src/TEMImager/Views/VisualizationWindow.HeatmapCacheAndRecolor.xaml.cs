/*
 * Builds one heatmap image per model layer in parallel, caches it, swaps cached images onto the
 * Mapsui map with or without a fade, and recolors the cached grids when colormap settings change.
 * Full generation and recoloring both hold _heatmapGenerationGate, so they never run at once. The
 * two caches are dictionaries locked on themselves: _heatmapCache holds map-ready layers and
 * _heatmapScalarCache holds the per-layer data that recoloring re-renders. Generation reads UI
 * values on the dispatcher, sizes the grid, builds PNG bytes on pool threads, then creates layers
 * and shows the selected one. Recoloring cancels older requests and does the visible layer first.
 */
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using MapsuiShapeFileLayer.MapsuiShapeFileLayer;
using Microsoft.Win32;
using Mapsui.Nts;
using Mapsui.Utilities;
using NetTopologySuite.Geometries;
using Ookii.Dialogs.Wpf;
using System.Collections.Generic;
using System.Collections.Concurrent;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.SkiaSharp;
using OxyPlot.Series;
using OxyPlot.Wpf;
using SkiaSharp;
using ProjNet;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace TEMImager.Views
{
    /// <summary>
    /// Interaction logic for VisualizationWindow.xaml
    /// </summary>
    public partial class VisualizationWindow : Window
    {
        // Precompute all heatmap layers into cache to speed layer switching
        private async Task GenerateAndCacheAllLayers(int initialLayer, int pixelSize, double power, double searchRadiusMeters, int minNeighbors, int kMax, double eps)
        {
            // The gate is held until the outer finally releases it; recoloring waits on the same
            // gate, so it cannot snapshot the caches while they are being cleared and refilled.
            await _heatmapGenerationGate.WaitAsync();
            // Set only inside the dispatcher block, after controls are actually disabled, so the
            // finally restores controls and hides progress only then; an early return before the
            // UI setup skips that restore.
            bool controlsDisabled = false;
            try
            {
                var modelsFiltered = GetModelsForGridding();
                if (modelsFiltered == null || modelsFiltered.Count == 0) return;

                // The layer count is the longest resistivity or thickness array over all models,
                // with null arrays counted as zero; e.g. models with 5 and 7 resistivities and 6
                // thicknesses give 7 layers.
                int maxLayers = modelsFiltered.Max(m => Math.Max(m.Resistivity?.Length ?? 0, m.Thickness?.Length ?? 0));
                if (maxLayers == 0) return;

                // Both caches are emptied before any build, so layers from earlier gridding
                // settings never mix with new ones; until the final loop, readers see empty
                // caches.
                lock (_heatmapCache)
                {
                    _heatmapCache.Clear();
                }

                lock (_heatmapScalarCache)
                {
                    _heatmapScalarCache.Clear();
                }

                try
                {
                    // Progress Maximum is the layer count, so each finished layer advances the bar
                    // by exactly one; a failure here is swallowed and generation continues without
                    // the progress UI.
                    Dispatcher.Invoke(() =>
                    {
                        SetLayerControlsEnabled(false);
                        controlsDisabled = true;

                        if (HeatmapProgressBar != null)
                        {
                            HeatmapProgressBar.Visibility = Visibility.Visible;
                            HeatmapProgressBar.Minimum = 0;
                            HeatmapProgressBar.Maximum = maxLayers;
                            HeatmapProgressBar.Value = 0;
                        }

                        if (HeatmapProgressText != null)
                        {
                            HeatmapProgressText.Visibility = Visibility.Visible;
                            HeatmapProgressText.Text = $"0/{maxLayers} grids";
                        }
                    });
                }
                catch { }

                // Capture UI control state on the UI thread (TextBox.Text is not accessible from a background thread)
                bool useKriging = false;
                // Defaults used when reading a control fails; each setting sits in its own try
                // inside the dispatcher block, so one failure leaves the others read.
                double krigRange = 50.0;
                int krigMinNeighbors = 2;
                int krigKmax = 48;
                double krigRadius = 0.0;
                bool useLogLocal = _useLogData;
                double desiredResM = 0.0;
                // The grid is never smaller than 16 by 16, even when pixelSize is lower.
                int gridNx = Math.Max(16, pixelSize);
                int gridNy = Math.Max(16, pixelSize);
                var palette = OxyPlot.OxyPalettes.Jet(256);
                double? forcedDisplayMin = null;
                double? forcedDisplayMax = null;

                try
                {
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var kparams = ParseKrigingParameters(searchRadiusMeters);
                            useKriging = kparams.useKriging;
                            krigRange = kparams.range;
                            krigMinNeighbors = kparams.minNeighbors;
                            krigKmax = kparams.kmax;
                            krigRadius = kparams.radius;
                        }
                        catch { }

                        try
                        {
                            // The checkbox overrides _useLogData; an indeterminate (null) state
                            // turns the log transform on.
                            useLogLocal = this.UseLogTransformCheck?.IsChecked ?? true;
                        }
                        catch { }

                        try
                        {
                            var colorbarSettings = UserSettings.Instance;
                            palette = colorbarSettings?.ColorbarSettings?.GetSelectedColormap() ?? OxyPlot.OxyPalettes.Jet(256);
                            // A fixed colour range applies only when the minimum is positive and
                            // the maximum exceeds it, e.g. 10 and 1000; otherwise null bounds are
                            // passed to each layer build.
                            if (colorbarSettings?.ColorbarSettings != null
                                && colorbarSettings.ColorbarSettings.MinValue > 0
                                && colorbarSettings.ColorbarSettings.MaxValue > colorbarSettings.ColorbarSettings.MinValue)
                            {
                                forcedDisplayMin = colorbarSettings.ColorbarSettings.MinValue;
                                forcedDisplayMax = colorbarSettings.ColorbarSettings.MaxValue;
                            }
                        }
                        catch { }

                        try
                        {
                            // Falls back to FindName when the named field is null; only a positive
                            // number in invariant culture counts, so "2,5" fails to parse and
                            // leaves desiredResM at 0.
                            var tb = this.GridResolutionBox ?? (this.FindName("GridResolutionBox") as TextBox);
                            if (tb != null && double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double gdr) && gdr > 0)
                            {
                                desiredResM = gdr;
                            }
                        }
                        catch { }
                    });
                }
                catch { }

                // OPTIMIZATION: Compute intelligent minimum grid dimensions to avoid sub-cell resolution artifacts
                // Ensures nx/ny produce reasonable sub-cell raster resolution for smooth interpolation
                double effR = useKriging ? krigRadius : searchRadiusMeters;
                // A requested resolution replaces gridNx and gridNy before the refinement below,
                // which can still only enlarge them.
                if (desiredResM > 0.0)
                {
                    ComputeGridSizeFromResolution(desiredResM, modelsFiltered, effR, out gridNx, out gridNy);
                }
                try
                {
                    // Worked case: data spanning 1000 m in X with effR 300 gives extentX 1000 +
                    // 2*300 = 1600; with gridNx 100 the cell is 1600/99 ≈ 16.2 m.
                    if (effR > 0.0 && modelsFiltered.Count > 0)
                    {
                        double minX = modelsFiltered.Min(m => m.UTMx);
                        double maxX = modelsFiltered.Max(m => m.UTMx);
                        double minY = modelsFiltered.Min(m => m.UTMy);
                        double maxY = modelsFiltered.Max(m => m.UTMy);

                        double effectiveR = Math.Max(1.0, effR);
                        double extentX = Math.Max(1.0, (maxX - minX) + 2 * effectiveR);
                        double extentY = Math.Max(1.0, (maxY - minY) + 2 * effectiveR);

                        int nx = Math.Max(2, gridNx);
                        int ny = Math.Max(2, gridNy);
                        double cellX = extentX / Math.Max(1, nx - 1);
                        double cellY = extentY / Math.Max(1, ny - 1);

                        // Cells may not exceed a third of the radius (at least 0.5 m), nor the
                        // requested resolution; for effR 300 and desiredResM 5 the cap is min(100,
                        // 5) = 5 m.
                        double maxCell = Math.Max(0.5, effR / 3.0);
                        if (desiredResM > 0.0) maxCell = Math.Min(maxCell, desiredResM);

                        // Only grows the grid: with the numbers above, 16.2 > 5 gives nx =
                        // ceil(1600/5) + 1 = 321. Any exception in this block keeps the earlier
                        // grid size.
                        if (cellX > maxCell)
                        {
                            nx = (int)Math.Ceiling(extentX / maxCell) + 1;
                            gridNx = Math.Max(2, nx);
                        }
                        if (cellY > maxCell)
                        {
                            ny = (int)Math.Ceiling(extentY / maxCell) + 1;
                            gridNy = Math.Max(2, ny);
                        }
                    }
                }
                catch { }

                // Resolve UTM zone info from the currently loaded data so cached cells can be
                // rendered off the UI thread. This is cheap and avoids extra UI work later.
                if (!TryResolveHeatmapZone(out int zoneNumber, out string zoneLetter))
                {
                    // Without a UTM zone nothing is built; the caches stay empty after the clear
                    // above and the finally still restores the controls.
                    return;
                }

                // Leaves two cores free but uses at least one and never more than the layer count;
                // e.g. 8 processors and 20 layers give 6 parallel builds.
                int maxDegree = Math.Min(maxLayers, Math.Max(1, Environment.ProcessorCount - 2));
                int completedLayers = 0;
                // A concurrent dictionary because parallel bodies write to it at once; only PNG
                // bytes, extent and scalar data are built here, and map layer objects are created
                // after the parallel phase.
                var builtResults = new ConcurrentDictionary<int, HeatmapBuildResult>();

                await Task.Run(() =>
                {
                    var po = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = maxDegree };

                    System.Threading.Tasks.Parallel.For(0, maxLayers, po, layer =>
                    {
                        try
                        {
                            // Gets only values captured earlier, so the worker never touches WPF
                            // controls.
                            var build = BuildHeatmapPngAndExtent(
                                modelsFiltered, layer,
                                gridNx, gridNy,
                                power, searchRadiusMeters, minNeighbors, kMax, eps,
                                useLogLocal, palette, forcedDisplayMin, forcedDisplayMax,
                                zoneNumber, zoneLetter,
                                useKriging, krigRange, krigMinNeighbors, krigKmax, desiredResM, krigRadius
                            );

                            // A null build leaves that layer out of both caches; the selection
                            // logic below then falls back to another layer.
                            if (build != null)
                            {
                                builtResults[layer] = build;
                            }
                        }
                        catch (Exception layerEx)
                        {
                            // One failed layer is logged and the other layers keep building.
                            Console.WriteLine($"Cache generation error for layer {layer}: {layerEx.Message}");
                        }
                        finally
                        {
                            // Counting in finally lets progress reach maxLayers even when layers
                            // fail or return null; BeginInvoke at Background priority keeps
                            // workers from waiting on the UI thread.
                            int done = Interlocked.Increment(ref completedLayers);
                            try
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if (HeatmapProgressBar != null)
                                        HeatmapProgressBar.Value = done;
                                    if (HeatmapProgressText != null)
                                        HeatmapProgressText.Text = $"{done}/{maxLayers} grids";
                                }), System.Windows.Threading.DispatcherPriority.Background);
                            }
                            catch { }
                        }
                    });
                });

                // Results are handled in ascending layer order; the scalar entry goes into its
                // cache before the image entry.
                foreach (var kvp in builtResults.OrderBy(kvp => kvp.Key))
                {
                    var build = kvp.Value;
                    var dataSource = CreateHeatmapDataSource(build.PngBytes, build.Extent);
                    var imageLayer = CreateHeatmapImageLayer(dataSource);

                    // The scalar entry is what recoloring later re-renders with a new palette,
                    // without gridding again.
                    lock (_heatmapScalarCache)
                    {
                        _heatmapScalarCache[build.LayerIndex] = build.ScalarEntry;
                    }

                    lock (_heatmapCache)
                    {
                        _heatmapCache[build.LayerIndex] = new HeatmapCacheEntry(imageLayer, dataSource, build.PngBytes, build.Extent);
                    }

                    // Pre-warm Skia renderer to decode / upload the image even if the layer is hidden.
                    PrewarmHeatmapLayer(imageLayer);
                }

                // The zone fields are updated only after both caches are filled.
                _utmZoneNumber = zoneNumber;
                _utmZoneLetter = zoneLetter;

                Dispatcher.Invoke(() =>
                {
                        ComputeLayerCenterDepths();
                    try
                    {
                        // Uses the dropdown index when a dropdown exists, else initialLayer, and
                        // clamps -1 to 0. If that layer was not built, initialLayer is used when
                        // cached and the dropdown is synced; e.g. dropdown at 4 with layer 4
                        // failed and layer 0 cached selects 0.
                        int selected = Math.Max(0, LayerDropdown?.SelectedIndex ?? initialLayer);
                        bool hasSelected;
                        lock (_heatmapCache) { hasSelected = _heatmapCache.ContainsKey(selected); }
                        if (!hasSelected)
                        {
                            lock (_heatmapCache)
                            {
                                if (_heatmapCache.ContainsKey(initialLayer))
                                    selected = initialLayer;
                            }
                            if (LayerDropdown != null && LayerDropdown.SelectedIndex != selected)
                                LayerDropdown.SelectedIndex = selected;
                        }

                        lock (_heatmapCache)
                        {
                            hasSelected = _heatmapCache.ContainsKey(selected);
                        }

                        // The colorbar takes the selected layer's DisplayMin and DisplayMax; if
                        // nothing usable was cached, the heatmap is removed from the map.
                        if (hasSelected)
                        {
                            AddCachedHeatmapToMap(selected);
                            if (builtResults.TryGetValue(selected, out var build))
                            {
                                UpdateMapColorbar(build.DisplayMin, build.DisplayMax, palette);
                            }
                        }
                        else
                        {
                            ClearHeatmapFromMap();
                        }
                    }
                    catch { }
                });
            }
            finally
            {
                // Runs on every exit after the UI was disabled, including returns and exceptions,
                // so the layer controls are never left disabled.
                if (controlsDisabled)
                {
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (HeatmapProgressBar != null)
                                HeatmapProgressBar.Visibility = Visibility.Collapsed;
                            if (HeatmapProgressText != null)
                            {
                                HeatmapProgressText.Visibility = Visibility.Collapsed;
                                HeatmapProgressText.Text = string.Empty;
                            }
                            SetLayerControlsEnabled(true);
                        });
                    }
                    catch { }
                }
                // Released on every path, letting a queued recolor or the next generation proceed.
                _heatmapGenerationGate.Release();
            }
        }

        // Try to reuse cached heatmap image layer for smooth switching
        private void AddCachedHeatmapToMap(int layerIndex)
        {
            // Reads the entry under the lock and works with it outside, so map updates never hold
            // the cache lock; a missing or null entry does nothing.
            try
            {
                HeatmapCacheEntry? entry;
                lock (_heatmapCache) { if (!_heatmapCache.TryGetValue(layerIndex, out entry)) return; }
                if (entry == null) return;

                ShowCachedHeatmapLayer(entry.Layer);
                // During a recolor the controls are left as they are; recoloring enables them
                // itself once the visible layer is done.
                if (!_isHeatmapRecolorInProgress)
                {
                    try { SetLayerControlsEnabled(true); } catch { }
                }
            }
            catch (Exception ex) { Console.WriteLine("AddCachedHeatmapToMap failed: " + ex.Message); }
        }

        /// <summary>
        /// Switches instantly, with no fade, to an already built image layer.
        /// </summary>
        private void ShowCachedHeatmapLayer(ImageLayer targetLayer)
        {
            if (_mapControl?.Map == null || targetLayer == null) return;
            var mapRef = _mapControl.Map;

            ApplyHeatmapLayerVisualState(targetLayer);

            try { targetLayer.DataHasChanged(); } catch { }

            // Already the current layer and on the map: only ordering, point styling and a refresh
            // are needed.
            if (ReferenceEquals(_heatmapLayer, targetLayer) && mapRef.Layers.Contains(targetLayer))
            {
                EnsureMapOverlayOrdering(targetLayer);
                ApplyPointLayersVisualState(false, targetLayer);
                _mapControl.Refresh();
                return;
            }

            if (!mapRef.Layers.Contains(targetLayer))
            {
                // The new layer takes the old heatmap's index so it keeps its z-position; e.g. in
                // [tiles, heatmap, points] it goes in at 1, the old one shifts to 2 and is
                // removed, leaving [tiles, new, points].
                int insertIndex = mapRef.Layers.Count;
                if (_heatmapLayer != null)
                {
                    for (int i = 0; i < mapRef.Layers.Count; i++)
                    {
                        if (ReferenceEquals(mapRef.Layers[i], _heatmapLayer))
                        {
                            insertIndex = i;
                            break;
                        }
                    }
                }

                mapRef.Layers.Insert(Math.Min(insertIndex, mapRef.Layers.Count), targetLayer);
            }

            if (_heatmapLayer != null && !ReferenceEquals(_heatmapLayer, targetLayer) && mapRef.Layers.Contains(_heatmapLayer))
            {
                mapRef.Layers.Remove(_heatmapLayer);
            }

            _heatmapLayer = targetLayer;
            EnsureMapOverlayOrdering(targetLayer);
            ApplyPointLayersVisualState(false, targetLayer);
            _mapControl.Refresh();
        }

        /// <summary>
        /// The layer being faded in; if a new fade starts before this one ends, the new call
        /// removes it from the map.
        /// </summary>
        private ILayer? _heatmapFadeTargetLayer;

        private void AddHeatmapLayerSmooth(ILayer newLayer, bool useFade = true)
        {
            if (_mapControl?.Map == null) return;
            var mapRef = _mapControl.Map;

            try
            {
                // Removing first keeps the insert below from putting the same layer on the map
                // twice.
                if (mapRef.Layers.Contains(newLayer))
                {
                    mapRef.Layers.Remove(newLayer);
                }
            }
            catch { }

            var oldBase = _heatmapLayer as BaseLayer;
            var newBase = newLayer as BaseLayer;
            float targetOpacity = GetHeatmapTargetOpacity();

            // Prepare new layer starting opacity
            if (newBase != null)
            {
                // A fade starts from opacity 0; a target opacity of 0 (heatmap hidden) also
                // disables the layer.
                newBase.Opacity = useFade ? 0.0 : targetOpacity;
                newBase.Enabled = targetOpacity > 0f;
            }
            // Insert the new layer directly above the current heatmap layer
            if (_heatmapLayer != null && mapRef.Layers.Contains(_heatmapLayer))
            {
                int oldIndex = -1;
                try
                {
                    for (int i = 0; i < mapRef.Layers.Count; i++)
                    {
                        if (ReferenceEquals(mapRef.Layers[i], _heatmapLayer))
                        {
                            oldIndex = i; break;
                        }
                    }
                }
                catch { }

                // Placed directly above the old heatmap so it fades in over it while the old one
                // fades out.
                if (oldIndex >= 0)
                    mapRef.Layers.Insert(Math.Min(oldIndex + 1, mapRef.Layers.Count), newLayer);
                else
                    mapRef.Layers.Add(newLayer);
            }
            else
            {
                mapRef.Layers.Add(newLayer);
            }

            try { newBase?.DataHasChanged(); } catch { }

            EnsureMapOverlayOrdering(newLayer);
            ApplyPointLayersVisualState(false, newLayer);

            // Stops an unfinished fade; its incoming layer is removed unless it is the new or
            // current layer, and since _heatmapLayer was not yet updated, the old layer stays as
            // the fade-out source.
            if (_heatmapFadeHandler != null)
            {
                try { CompositionTarget.Rendering -= _heatmapFadeHandler; } catch { }
                _heatmapFadeHandler = null;
                try
                {
                    if (_heatmapFadeTargetLayer != null && !ReferenceEquals(_heatmapFadeTargetLayer, newLayer) && !ReferenceEquals(_heatmapFadeTargetLayer, _heatmapLayer))
                        mapRef.Layers.Remove(_heatmapFadeTargetLayer);
                }
                catch { }
            }

            // Instant path: no fade was requested or the heatmap is hidden, so the old layer is
            // removed at once.
            if (!useFade || targetOpacity <= 0f)
            {
                try
                {
                    if (_heatmapLayer != null && mapRef.Layers.Contains(_heatmapLayer))
                    {
                        mapRef.Layers.Remove(_heatmapLayer);
                    }
                }
                catch { }

                if (newBase != null)
                {
                    newBase.Opacity = Math.Max(0f, targetOpacity);
                    newBase.Enabled = targetOpacity > 0f;
                    try { newBase.DataHasChanged(); } catch { }
                }

                _heatmapLayer = newLayer;
                // Ensure newly added image layer and the point layer are in the right Z-order.
                EnsureMapOverlayOrdering();
                ApplyPointLayersVisualState(false, newLayer);
                _mapControl?.Refresh();
                return;
            }

            _heatmapFadeStart = DateTime.UtcNow;
            // The old layer fades out from its present opacity, not from the target, so a slider
            // change made before the switch is kept.
            double oldStartOpacity = oldBase != null ? oldBase.Opacity : 0.0;

            _heatmapFadeHandler = (s, e) =>
            {
                try
                {
                    // Fraction of the fade duration passed; e.g. 150 ms into a 300 ms fade gives
                    // 0.5. It can exceed 1 on the last frame and is passed to Ease as is.
                    double elapsed = (DateTime.UtcNow - _heatmapFadeStart).TotalMilliseconds / _heatmapFadeDuration.TotalMilliseconds;
                    double o = Ease(elapsed);

                    // The new layer rises to targetOpacity*o while the old one falls to
                    // oldStartOpacity*(1-o).
                    if (newBase != null)
                        newBase.Opacity = targetOpacity * o;
                    if (oldBase != null)
                        oldBase.Opacity = oldStartOpacity * (1.0 - o);

                    newBase?.DataHasChanged();
                    oldBase?.DataHasChanged();
                    _mapControl?.Refresh();

                    // When the fade ends the handler detaches, the old layer leaves the map and
                    // the new one becomes current.
                    if (elapsed >= 1.0)
                    {
                        CompositionTarget.Rendering -= _heatmapFadeHandler;
                        _heatmapFadeHandler = null;

                        try
                        {
                            if (_heatmapLayer != null && mapRef.Layers.Contains(_heatmapLayer))
                            {
                                mapRef.Layers.Remove(_heatmapLayer);
                            }
                        }
                        catch { }

                        _heatmapLayer = newLayer;
                        EnsureMapOverlayOrdering();
                        ApplyPointLayersVisualState(false, newLayer);
                    }
                }
                catch
                {
                    // Any error ends the animation and marks the new layer current, keeping the
                    // opacities last set.
                    try { CompositionTarget.Rendering -= _heatmapFadeHandler; } catch { }
                    _heatmapFadeHandler = null;
                    _heatmapLayer = newLayer;
                }
            };

            _heatmapFadeTargetLayer = newLayer;
            // The handler runs on the UI thread once per WPF render frame until it detaches.
            CompositionTarget.Rendering += _heatmapFadeHandler;
        }

        // Handle opacity slider change: update current heatmap layer opacity live
        private void HeatmapOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // We use the heatmap visible check to determine whether the current image layer should be enabled.
            try
            {
                // Slider values are percent; 75 becomes opacity 0.75, clamped to 0..1. An
                // unchecked visibility box forces opacity 0 and disables the layer.
                if (_heatmapLayer is BaseLayer bl)
                {
                    bool isVisible = HeatmapVisibleCheck?.IsChecked ?? true;
                    float o = (float)Math.Clamp(e.NewValue / 100.0, 0.0, 1.0);
                    bl.Opacity = isVisible ? o : 0f;
                    bl.Enabled = isVisible && o > 0f;
                    bl.DataHasChanged();
                    ApplyPointLayersVisualState(false);
                    _mapControl.Refresh();
                }
            }
            catch { }
        }

        /// <summary>
        /// The layer dropdown and the previous and next buttons are switched together; any missing
        /// control is skipped.
        /// </summary>
        private void SetLayerControlsEnabled(bool enabled)
        {
            try
            {
                if (LayerDropdown != null)
                    LayerDropdown.IsEnabled = enabled;
                if (PrevLayerBtn != null)
                    PrevLayerBtn.IsEnabled = enabled;
                if (NextLayerBtn != null)
                    NextLayerBtn.IsEnabled = enabled;
            }
            catch { }
        }

        /// <summary>
        /// True if either cache has an entry; each is checked under its own lock, the scalar cache
        /// first.
        /// </summary>
        private bool HasHeatmapColorDataToRecolor()
        {
            lock (_heatmapScalarCache)
            {
                if (_heatmapScalarCache.Count > 0)
                {
                    return true;
                }
            }

            lock (_heatmapCache)
            {
                return _heatmapCache.Count > 0;
            }
        }

        private void QueueHeatmapRecolorFromCurrentSettings()
        {
            try
            {
                // Cancelling the old source stops its parallel work and any wait on the gate.
                _heatmapRecolorCts?.Cancel();
                _heatmapRecolorCts?.Dispose();
                _heatmapRecolorCts = new CancellationTokenSource();

                // Each request gets a new version number; older runs compare their id with it and
                // stop applying results once superseded.
                int requestId = Interlocked.Increment(ref _heatmapRecolorRequestVersion);
                ShowHeatmapRecolorProgressWindow(requestId, "Applying new color scheme, please wait...");

                // Started without awaiting; errors inside are logged by the method itself.
                _ = ApplyHeatmapColorSchemeAsync(requestId, _heatmapRecolorCts.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine("QueueHeatmapRecolorFromCurrentSettings failed: " + ex.Message);
            }
        }

        private async Task ApplyHeatmapColorSchemeAsync(int requestId, CancellationToken cancellationToken)
        {
            // Set only after the wait succeeds, so a cancellation during the wait does not release
            // a gate this call never took.
            bool gateHeld = false;
            try
            {
                await _heatmapGenerationGate.WaitAsync(cancellationToken);
                gateHeld = true;

                // A newer request queued while this one waited makes it return without work.
                if (!IsLatestHeatmapRecolorRequest(requestId))
                {
                    return;
                }

                var snapshot = CaptureHeatmapRecolorSnapshot();
                if (snapshot == null || snapshot.WorkItems.Count == 0)
                {
                    return;
                }

                UpdateHeatmapRecolorProgress(requestId, "Applying new color scheme, please wait...", 0, snapshot.WorkItems.Count);

                // The selected layer is recolored first so the visible map updates before the
                // others.
                var visibleWorkItem = snapshot.WorkItems.FirstOrDefault(item => item.LayerIndex == snapshot.SelectedLayerIndex)
                    ?? snapshot.WorkItems[0];

                int totalLayers = snapshot.WorkItems.Count;
                int completedLayers = 0;

                var visibleResult = await Task.Run(() => CreateHeatmapRecolorResult(snapshot, visibleWorkItem), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Applied on the UI thread only if still the latest request; the layer controls
                // are enabled after the visible layer is applied.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (IsLatestHeatmapRecolorRequest(requestId) && visibleResult != null)
                    {
                        ApplyHeatmapRecolorResult(visibleResult);
                        completedLayers = 1;
                        UpdateHeatmapRecolorProgress(requestId, "Applying new color scheme, please wait...", completedLayers, totalLayers);
                        SetLayerControlsEnabled(true);
                    }
                    else
                    {
                        completedLayers = 0;
                        UpdateHeatmapRecolorProgress(requestId, "Applying new color scheme, please wait...", completedLayers, totalLayers);
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);

                var remainingItems = snapshot.WorkItems
                    .Where(item => item.LayerIndex != visibleWorkItem.LayerIndex)
                    .ToList();

                if (remainingItems.Count > 0)
                {
                    // One core is left free; e.g. 8 processors and 10 remaining layers give 7
                    // parallel recolors.
                    int maxDegree = Math.Min(remainingItems.Count, Math.Max(1, Environment.ProcessorCount - 1));
                    await Task.Run(() =>
                    {
                        var po = new System.Threading.Tasks.ParallelOptions
                        {
                            MaxDegreeOfParallelism = maxDegree,
                            CancellationToken = cancellationToken
                        };

                        Parallel.ForEach(remainingItems, po, item =>
                        {
                            try
                            {
                                var result = CreateHeatmapRecolorResult(snapshot, item);
                                // The shared counter rises before the UI update is posted, and
                                // each posted update reads it when it runs, not when posted.
                                Interlocked.Increment(ref completedLayers);
                                if (result == null)
                                    return;

                                // Posted without awaiting so the worker moves on; every result
                                // checks again that its request is still the latest.
                                _ = Dispatcher.InvokeAsync(() =>
                                {
                                    try
                                    {
                                        if (IsLatestHeatmapRecolorRequest(requestId))
                                        {
                                            ApplyHeatmapRecolorResult(result);
                                            UpdateHeatmapRecolorProgress(requestId, "Applying new color scheme, please wait...", completedLayers, totalLayers);
                                        }
                                    }
                                    catch { }
                                }, System.Windows.Threading.DispatcherPriority.Background);
                            }
                            catch (OperationCanceledException)
                            {
                                // ignore cancellation
                            }
                            catch { }
                        });
                    }, cancellationToken);

                    // A cancellation during the parallel phase skips the follow-up step below.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    // Started without awaiting, so the gate is released without waiting for this
                    // step.
                    try { _ = ApplyColorSchemeDataInBackgroundAsync(requestId, cancellationToken); } catch { }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // ignore cancellation
            }
            catch (Exception ex)
            {
                Console.WriteLine("ApplyHeatmapColorSchemeAsync failed: " + ex.Message);
            }
            finally
            {
                if (gateHeld)
                {
                    _heatmapGenerationGate.Release();
                }

                // The progress window for this request is closed on every outcome, including
                // cancellation.
                CloseHeatmapRecolorProgressWindow(requestId);
            }
        }

        /// <summary>
        /// Takes the palette, the fixed range (same positive-minimum rule as generation) and a
        /// sorted copy of the scalar cache, so later work needs no lock. Returns null when there is
        /// nothing to recolor. The selected index falls back to the first cached layer; e.g.
        /// dropdown at 3 with only layers 0 and 1 cached picks 0.
        /// </summary>
        private HeatmapRecolorSnapshot? CaptureHeatmapRecolorSnapshot()
        {
            var settings = UserSettings.Instance;
            var palette = settings?.ColorbarSettings?.GetSelectedColormap() ?? OxyPlot.OxyPalettes.Jet(256);

            double? forcedDisplayMin = null;
            double? forcedDisplayMax = null;
            if (settings?.ColorbarSettings != null
                && settings.ColorbarSettings.MinValue > 0
                && settings.ColorbarSettings.MaxValue > settings.ColorbarSettings.MinValue)
            {
                forcedDisplayMin = settings.ColorbarSettings.MinValue;
                forcedDisplayMax = settings.ColorbarSettings.MaxValue;
            }

            List<HeatmapRecolorWorkItem> items;
            lock (_heatmapScalarCache)
            {
                items = _heatmapScalarCache
                    .Select(kvp => new HeatmapRecolorWorkItem(kvp.Key, kvp.Value))
                    .OrderBy(item => item.LayerIndex)
                    .ToList();
            }

            if (items.Count == 0)
            {
                return null;
            }

            int selectedLayerIndex = Math.Max(0, LayerDropdown?.SelectedIndex ?? 0);
            if (!items.Any(item => item.LayerIndex == selectedLayerIndex))
            {
                selectedLayerIndex = items[0].LayerIndex;
            }

            return new HeatmapRecolorSnapshot(selectedLayerIndex, palette, forcedDisplayMin, forcedDisplayMax, items);
        }
    }
}

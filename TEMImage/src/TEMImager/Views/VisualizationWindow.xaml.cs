/*
 * Builds per-layer heatmap rasters from inversion models, shows them on the map, and moves
 * interpolation settings between user preferences and the toolbar controls.
 * GenerateAndAddHeatmapLayer reads the log-transform toggle, kriging parameters, colour scale, UTM
 * zone and grid resolution. It passes the models picked by the inversion dropdown to a builder,
 * stores the result per layer index in two locked caches and adds the image layer to the map.
 * TryRenderWarpedGridToWriteableBitmap turns a UTM-aligned value grid into a Web Mercator bitmap:
 * it maps each output pixel back through lat/lon to UTM, samples it with SampleGridBilinear and
 * colours it on a log scale. The settings loader raises _suppressInterpolationSettingsPersistence
 * while it writes controls and clears it in a finally block.
 */
using System;
using Mapsui;
using Mapsui.Projections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices.JavaScript;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Windows.Threading;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Styles.Thematics;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Wpf;
using MapProviders;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Web;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp.Wpf;
using ProjNET.CoordinateSystems;
using ProjNET.CoordinateSystems.Transformations;
using BruTile;
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;
using NetTopologySuite.Geometries;
using SkiaSharp;
using Mapsui.Rendering.Skia.SkiaStyles;
using Mapsui.Rendering.Skia;
using Pen = SkiaSharp.SKPaint;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SkiaSharp;

using OxyColors = OxyPlot.OxyColors;
using OxyPalette = OxyPlot.OxyPalette;
using OxyPalettes = OxyPlot.OxyPalettes;

using RectangleAnnotation = OxyPlot.Annotations.RectangleAnnotation;

using WpfImage = System.Windows.Controls.Image;
using WpfPath = System.Windows.Shapes.Path;

// Disambiguate types that exist in multiple referenced libraries.
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using Geometry = NetTopologySuite.Geometries.Geometry;
using LineString = NetTopologySuite.Geometries.LineString;
using Point2 = NetTopologySuite.Geometries.Point;
using PixelFormat = System.Windows.Media.PixelFormat;
using TEMImager.Services;
using TEMimager;
namespace TEMImager.Views
{
    /// <summary>
    /// Visualization window featuring interactive map and 2D heatmap display
    /// Integrates Mapsui for map rendering and OxyPlot for heatmap visualization
    /// </summary>
    public partial class VisualizationWindow : Window
    {
        private ILayer _heatmapLayer;
        /// <summary>
        /// Set to true only while ApplyInterpolationSettingsFromUserPreferences writes stored
        /// values into the controls, and reset in its finally block, so it marks control changes
        /// that come from loading rather than from the user.
        /// </summary>
        private bool _suppressInterpolationSettingsPersistence;
        private bool _interpolationSettingsReady;
        /// <summary>
        /// Scales the spacing between grid nodes in the display bitmap; with factor 5, a 101-node
        /// axis becomes 501 pixels (see OversampleDimension).
        /// </summary>
        private const double HeatmapDisplayOversampleFactor = 5.0;
        /// <summary>
        /// Upper bound for an oversampled bitmap side; a dimension that already reaches it is
        /// returned unchanged.
        /// </summary>
        private const int HeatmapDisplayMaxDimension = 4096;
        private readonly TEMDataBaseService _db;
        private readonly TEMProjectService _project;
        private MapControl _mapControl;
        private MapProviderManager _mapProviderManager;
        private Layer _stationsLayer;
        private WritableLayer _routeLayer;
        private Layer _inversionPointsLayer;
        private WritableLayer _liveGpsLayer;
        private bool _isDrawingRoute;
        private EventHandler _heatmapFadeHandler;
        private DateTime _heatmapFadeStart;
        private LineString _utmRouteLine;
        /// <summary>
        /// UTM zone of the most recent heatmap result; GenerateAndAddHeatmapLayer overwrites it
        /// only when the result carries a positive zone number.
        /// </summary>
        private List<double> _utmCumulativeMeters;
        private int _utmZoneNumber;
        private bool _suppressLayerDropdownEvent;
        private CancellationTokenSource _heatmapRecolorCts;
        private SimpleProgressWindow _heatmapRecolorProgressWindow;
        private int _heatmapRecolorRequestVersion;
        private bool _isHeatmapRecolorInProgress;

        /// <summary>
        /// Generate a heatmap for a specific layer and add it to the map.
        /// </summary>
        public bool GenerateAndAddHeatmapLayer(
            int layerIndex,
            int pixelSize = 400,
            double power = 2.0,
            double searchRadiusMeters = 30.0,
            int minNeighbors = 1,
            int kMax = int.MaxValue,
            double epsilon = 1e-9)
        {
            // Without models, both the cached entry for this layer and the heatmap on the map are
            // removed, so no raster from an earlier run stays visible.
            if (_inversionModels == null || _inversionModels.Count == 0)
            {
                // No models => no heatmap.
                RemoveLayerFromCache(layerIndex);
                ClearHeatmapFromMap();
                return false;
            }

            try
            {
                // A missing checkbox or an indeterminate state (IsChecked null) both fall back to
                // log-scaled data.
                _useLogData = UseLogTransformCheck?.IsChecked ?? true;
            }
            catch
            {
                // Ignore.
            }

            // Read kriging parameters; fall back to defaults when they cannot be parsed.
            bool hasKriging;
            // If ParseKrigingParameters throws, the catch block below installs fixed defaults:
            // kriging off, pixel distance 60, kMax 2, neighbour limit 48, and the caller's search
            // radius.
            double krPixelDist;
            int krKMax;
            int krNeighborLimit;
            double krSearchRadius;
            try
            {
                (hasKriging, krPixelDist, krKMax, krNeighborLimit, krSearchRadius) = ParseKrigingParameters(searchRadiusMeters);
            }
            catch
            {
                hasKriging = false;
                krPixelDist = 60.0;
                krKMax = 2;
                krNeighborLimit = 48;
                krSearchRadius = searchRadiusMeters;
            }

            // Both sides get a floor of 16 pixels, so pixelSize 8 gives 16x16; a positive grid
            // resolution below replaces these dimensions.
            int pixelWidth = Math.Max(16, pixelSize);
            int pixelHeight = Math.Max(16, pixelSize);
            // Stays 0 unless a positive grid resolution is parsed; ComputeDisplayBitmapDimensions
            // treats a value of 0 or less as no oversampling.
            double desiredGridResMeters = 0.0;
            bool useLogLog = _useLogData;

            int zoneNumber;
            string zoneLetter;

            // Falls back to a 256-entry Jet palette when the settings, the colorbar settings or
            // the selected colormap are null.
            var customColormap = UserSettings.Instance?.ColorbarSettings?.GetSelectedColormap()
                ?? OxyPalettes.Jet(256);

            double? customMin = null, customMax = null;
            try
            {
                var s = UserSettings.Instance;
                // A fixed range is used only when min is positive and max is above it, because the
                // colours use log10; min 0 or max ≤ min leaves both null.
                if (s?.ColorbarSettings != null && s.ColorbarSettings.MinValue > 0 && s.ColorbarSettings.MaxValue > s.ColorbarSettings.MinValue)
                {
                    customMin = s.ColorbarSettings.MinValue;
                    customMax = s.ColorbarSettings.MaxValue;
                }
            }
            catch
            {
                // Ignore.
            }

            // Unlike the no-model paths, a zone that cannot be resolved returns false without
            // clearing the cache or the map.
            if (!TryResolveHeatmapZone(out zoneNumber, out zoneLetter))
            {                return false;
            }

            // Derive the grid dimensions from the requested grid resolution.
            try
            {
                if (GridResolutionBox != null &&
                    double.TryParse(GridResolutionBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var gr))
                {
                    // Text that fails to parse, or a value of 0 or less, keeps the pixelSize-based
                    // dimensions; the search radius passed on matches the active method.
                    if (gr > 0)
                    {
                        desiredGridResMeters = gr;
                        var modelsForRun = GetModelsForGridding();
                        double radiusForGridSize = hasKriging ? krSearchRadius : searchRadiusMeters;
                        ComputeGridSizeFromResolution(gr, modelsForRun, radiusForGridSize, out pixelWidth, out pixelHeight);
                    }
                }
            }
            catch
            {
                // Ignore invalid input.
            }

            // Uses the same dropdown filter as the grid sizing above; an empty result, such as a
            // selected inversion with no matching models, is handled as no data.
            var models = GetModelsForGridding();
            if (models == null || models.Count == 0)
            {
                RemoveLayerFromCache(layerIndex);
                ClearHeatmapFromMap();
                // Update Layer Depth (center) to show no data for this layer
                try
                {
                    if (LayerDepthText != null)
                        LayerDepthText.Text = "Layer Depth (center): N/A (no data)";
                }
                catch { }
                return false;
            }            var build = BuildHeatmapPngAndExtent(
                models,
                layerIndex,
                pixelWidth,
                pixelHeight,
                power,
                searchRadiusMeters,
                minNeighbors,
                kMax,
                epsilon,
                useLogLog,
                customColormap,
                customMin,
                customMax,
                zoneNumber,
                zoneLetter,
                hasKriging,
                krPixelDist,
                krKMax,
                krNeighborLimit,
                desiredGridResMeters,
                krSearchRadius);

            // A null build is handled exactly like an empty model list: the cache entry and the
            // map heatmap are removed and the depth label shows N/A.
            if (build == null)
            {
                RemoveLayerFromCache(layerIndex);
                ClearHeatmapFromMap();
                // Update Layer Depth (center) to show no data for this layer
                try
                {
                    if (LayerDepthText != null)
                        LayerDepthText.Text = "Layer Depth (center): N/A (no data)";
                }
                catch { }
                return false;
            }
            var result = build;

            // Update the colorbar and legend with the values from the new layer
            try
            {
                // The colorbar takes the display range from the new result; if this fails, the
                // layer is still cached and added.
                UpdateMapColorbar(result.DisplayMin, result.DisplayMax, customColormap);
            }
            catch
            {
                // Ignore errors            
            }

            // The PNG bytes and the Web Mercator extent feed the data source; the cache entry
            // keeps the layer, source, bytes and extent together for later reuse.
            var dataSource = CreateHeatmapDataSource(result.PngBytes, result.Extent);

            var imageLayer = CreateHeatmapImageLayer(dataSource);

            var entry = new HeatmapCacheEntry(imageLayer, dataSource, result.PngBytes, result.Extent);

            // Update both caches for future queries.
            try
            {
                // Each cache has its own lock, so code that reads only one cache does not wait on
                // the other; any exception here is swallowed and the layer is still added.
                lock (_heatmapScalarCache)       {
                    _heatmapScalarCache[layerIndex] = result.ScalarEntry;
                }
            lock (_heatmapCache)
                {
                    _heatmapCache[layerIndex] = entry;
                }
            }
            catch { }

            // Track UTM zone/letter for overlay projection.
            if (result.ScalarEntry.ZoneNumber > 0)
            {
                // Zone number and letter are updated together; a result without a positive zone
                // leaves the previous overlay zone in place.
                _utmZoneNumber = result.ScalarEntry.ZoneNumber;
                _utmZoneLetter = result.ScalarEntry.ZoneLetter;
            }

            // Respect current visibility toggle state.
            try
            {
                // With the visibility box unchecked, the new layer is still cached and added but
                // is disabled and fully transparent.
                if (HeatmapVisibleCheck != null && HeatmapVisibleCheck.IsChecked == false)
                {
                    if (imageLayer != null)
                    {
                        imageLayer.Enabled = false;
                        imageLayer.Opacity = 0;
                    }
                }
            }
            catch { }

            // The layer is added with animation enabled; the return value true reports that a
            // heatmap was produced.
            AddHeatmapLayerSmooth(imageLayer, animate: true);
            return true;
        }

        /// <summary>Enlarge the rendered bitmap dimensions (oversampling) when a grid resolution is requested.</summary>
        private static (int displayW, int displayH) ComputeDisplayBitmapDimensions(int gridNx, int gridNy, double desiredResMeters)
        {
            // Without a requested resolution, the bitmap matches the grid one pixel per node.
            if (desiredResMeters <= 0)
                return (gridNx, gridNy);
            return (OversampleDimension(gridNx), OversampleDimension(gridNy));
        }

        private static int OversampleDimension(int baseDim)
        {
            // Dimensions of 0 or 1 return at least 1, so a single-node axis stays one pixel wide.
            if (baseDim <= 1)
                return Math.Max(1, baseDim);
            if (baseDim >= HeatmapDisplayMaxDimension)
                return baseDim;
            // Scales intervals, not nodes, so every grid node falls on a pixel: 101 nodes give
            // ceil(100·5)+1 = 501; 1000 nodes give 4996, which the cap below cuts to 4096.
            double dMax = Math.Ceiling((baseDim - 1) * HeatmapDisplayOversampleFactor) + 1.0;
            dMax = Math.Min(dMax, HeatmapDisplayMaxDimension);
            // The result is at least 2 pixels, so the interval arithmetic in the renderer never
            // divides by zero.
            return (int)Math.Max(2, dMax);
        }

        /// <summary>
        /// Render a bilinearly-sampled heatmap into a WriteableBitmap whose rows are
        /// linear in WebMercator and whose extent is the bitmap's WebMercator bounding box.
        /// </summary>
        /// <param name="grid">Grid values in UTM (original resolution from kriging/IDW).</param>
        /// <param name="displayNx">Desired output bitmap width. If 0, match grid size.</param>
        /// <param name="displayNy">Desired output bitmap height. If 0, match grid size.</param>
        private bool TryRenderWarpedGridToWriteableBitmap(
            double[,] grid,
            OxyPalette palette,
            double minValue,
            double maxValue,
            double minX, double minY, double maxX, double maxY,
            int zoneNumber,
            string zoneLetter,
            LatLngUTMConverter converter,
            int displayNx,
            int displayNy,
            out WriteableBitmap bitmap,
            out MRect rasterExtent,
            out string errorMessage)
        {
            // Guard: make sure raster/extent values are Web Mercator, not UTM.
            static bool LooksMercator(MRect e) =>
                e.MinX > -30_000_000.0 && e.MaxX < 30_000_000.0 &&
                e.MinY > -30_000_000.0 && e.MaxY < 30_000_000.0 &&
                e.Width > 0 && e.Height > 0;

            // Outputs are reset first, so each early false return leaves a null bitmap, an empty
            // extent and a message.
            bitmap = null;
            rasterExtent = new MRect(0.0, 0.0, 0.0, 0.0);
            errorMessage = string.Empty;

            if (grid == null || grid.Length == 0)
            {
                errorMessage = "Heatmap grid is empty.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(zoneLetter) || zoneNumber <= 0)
            {
                errorMessage = "Cannot render heatmap without a valid UTM zone.";
                return false;
            }

            int gridNx = grid.GetLength(0);
            int gridNy = grid.GetLength(1);
            if (gridNx <= 0 || gridNy <= 0)
            {
                errorMessage = "Heatmap grid has invalid dimensions.";
                return false;
            }

            // Colours are computed from log10 of the values, so the range must be positive and
            // non-empty.
            if (minValue <= 0 || maxValue <= minValue)
            {
                errorMessage = "Heatmap color scale requires positive linear min/max values.";
                return false;
            }

            // A display size of 0 or less falls back to the grid size along that axis, and neither
            // axis goes below 1.
            int nx = displayNx > 0 ? displayNx : gridNx;
            int ny = displayNy > 0 ? displayNy : gridNy;
            nx = Math.Max(1, nx);
            ny = Math.Max(1, ny);


            // ----------------------------
            // Grid → cell size helpers
            // ----------------------------
            double gridStepX = gridNx > 1 ? (maxX - minX) / (gridNx - 1) : 0.0;
            // Node spacing: 101 columns over 0..1000 m gives 10 m; a single column gives 0, which
            // SampleGridBilinear maps to index 0.
            double gridStepY = gridNy > 1 ? (maxY - minY) / (gridNy - 1) : 0.0;

            // Cell size used to expand the UTM bounding box so the WebMercator
            // extent fully covers the UTM block even after reprojecting edges.
            double cellX = gridStepX != 0 ? gridStepX : 1.0;
            // With a zero step (one node on that axis), a 1 m cell is assumed so the half-cell
            // padding below is still non-zero.
            double cellY = gridStepY != 0 ? gridStepY : 1.0;

            // ----------------------------
            // Per-corner UTM -> WebMercator
            // ----------------------------
            //
            // All four UTM corner points (SW, SE, NW, NE) are transformed to WebMercator
            // and bounded together, so the extent covers the whole warped UTM block.
            //

            // Expand by half a cell to account for bilinear warp of outermost edges.
            double utmMinX = minX - 0.5 * cellX;
            // Pads the node box by half a cell on each side; with 10 m spacing the box reaches 5 m
            // beyond the outermost nodes.
            double utmMaxX = maxX + 0.5 * cellX;
            double utmMinY = minY - 0.5 * cellY;
            double utmMaxY = maxY + 0.5 * cellY;

            try
            {
                // Transform all four corners: captures full warp extent of the UTM parallelogram.
                var swLL = converter.convertUtmToLatLng(utmMinX, utmMinY, zoneNumber, zoneLetter);
                var seLL = converter.convertUtmToLatLng(utmMaxX, utmMinY, zoneNumber, zoneLetter);
                var nwLL = converter.convertUtmToLatLng(utmMinX, utmMaxY, zoneNumber, zoneLetter);
                var neLL = converter.convertUtmToLatLng(utmMaxX, utmMaxY, zoneNumber, zoneLetter);

                // SphericalMercator.FromLonLat takes longitude first.
                var (swX, swY) = SphericalMercator.FromLonLat(swLL.Lng, swLL.Lat);
                var (seX, seY) = SphericalMercator.FromLonLat(seLL.Lng, seLL.Lat);
                var (nwX, nwY) = SphericalMercator.FromLonLat(nwLL.Lng, nwLL.Lat);
                var (neX, neY) = SphericalMercator.FromLonLat(neLL.Lng, neLL.Lat);

                // Axis-aligned bounding box encompasses the full warped UTM parallelogram.
                // The per-pixel inverse transform (mercator → LL → UTM) then
                // follows the true curvature for every pixel.
                double leftX   = Math.Min(Math.Min(swX, seX), Math.Min(nwX, neX));
                double rightX  = Math.Max(Math.Max(swX, seX), Math.Max(nwX, neX));
                double bottomY = Math.Min(Math.Min(swY, seY), Math.Min(nwY, neY));
                double topY    = Math.Max(Math.Max(swY, seY), Math.Max(nwY, neY));

                double rectW = rightX - leftX;
                double rectH = topY   - bottomY;

                // Pixel spacing in the target MERCATOR scale.
                double mercStepX = nx > 1 ? rectW / (nx - 1) : 1.0;
                double mercStepY = ny > 1 ? rectH / (ny - 1) : 1.0;
                if (Math.Abs(mercStepX) < 1e-9) mercStepX = 1.0;
                if (Math.Abs(mercStepY) < 1e-9) mercStepY = 1.0;

                // Pixel-center convention: extent stretches half a pixel beyond each edge.
                double ex0 = leftX   - 0.50 * mercStepX;
                double ex1 = rightX  + 0.50 * mercStepX;
                double ey0 = bottomY - 0.50 * mercStepY;
                double ey1 = topY    + 0.50 * mercStepY;

                rasterExtent = new MRect(ex0, ey0, ex1, ey1);
                // Rejects extents with a coordinate beyond ±30,000,000 or zero width or height,
                // which cannot be valid Web Mercator.
                if (!LooksMercator(rasterExtent))
                {
                    errorMessage = $"Bad extent after UTM->WebMercator transform: {rasterExtent}.";
                    return false;
                }

                // The palette is converted to WPF colours once, outside the pixel loop.
                var colors = palette.Colors.Select(c => Color.FromArgb(c.A, c.R, c.G, c.B)).ToArray();
                bitmap = new WriteableBitmap(nx, ny, 96, 96, PixelFormats.Bgra32, null);
                // Four bytes per pixel in Bgra32 order, written in one block after the loops.
                var pixels = new byte[nx * ny * 4];

                // With min 1 and max 1000, logMin is 0 and logRange is 3; a value of 31.6 gives t
                // ≈ 0.5, and colour index round(0.5·255) = 128 in a 256-colour palette.
                double logMin = Math.Log10(Math.Max(minValue, 1e-30));
                double logRange = Math.Abs(Math.Log10(Math.Max(maxValue, 1e-29)) - logMin);
                // A minimum span keeps the division finite when min and max are equal.
                if (logRange < 1e-9)
                    logRange = 1e-9;

                double mercWidth  = rightX - leftX;
                double mercHeight = topY - bottomY;

                for (int py = 0; py < ny; py++)
                {
                    // py 0 is the southern edge, but bitmap rows run top-down, so rowBase writes
                    // it to the last row.
                    double mercY   = ny > 1 ? bottomY + mercHeight * py / (ny - 1) : 0.5 * (bottomY + topY);
                    int    rowBase = (ny - 1 - py) * nx * 4;

                    for (int px = 0; px < nx; px++)
                    {
                        // Pixel centres span leftX to rightX inclusive, which matches the
                        // half-pixel extent above.
                        double mercX = nx > 1 ? leftX + mercWidth * px / (nx - 1) : 0.5 * (leftX + rightX);
                        // Each pixel is projected back through lon/lat into the fixed UTM zone, so
                        // the sampled grid follows the true curvature instead of a linear stretch.
                        var (lon, lat) = SphericalMercator.ToLonLat(mercX, mercY);

                        LatLngUTMConverter.UTMResult utm;
                        try
                        {
                            // A single failed reprojection aborts the whole render with a message
                            // instead of leaving a gap.
                            utm = converter.convertLatLngToUtm(lat, lon, zoneNumber, zoneLetter);
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "Failed to reproject WebMercator point back to UTM: " + ex.Message;
                            return false;
                        }

                        // Sampling uses the unpadded node origin, so padded pixels outside the
                        // node range come back NaN.
                        double val = SampleGridBilinear(grid, minX, minY, gridStepX, gridStepY, utm.Easting, utm.Northing);

                         int i = rowBase + px * 4;
                        // NaN and non-positive values become fully transparent pixels, since they
                        // have no log colour.
                        if (double.IsNaN(val) || val <= 0)
                        {
                            pixels[i + 0] = 0;
                            pixels[i + 1] = 0;
                            pixels[i + 2] = 0;
                            pixels[i + 3] = 0;
                            continue;
                        }

                        // Values outside the range are clamped to the end colours, so a custom
                        // range saturates instead of wrapping.
                        double t = (Math.Log10(Math.Max(val, 1e-30)) - logMin) / logRange;
                        t = Math.Clamp(t, 0.0, 1.0);
                        int ci = (int)Math.Round(t * (colors.Length - 1));
                        ci = Math.Clamp(ci, 0, colors.Length - 1);
                        var c = colors[ci];
                        // Bgra32 stores blue first, so the channels are written in reverse of
                        // RGBA.
                        pixels[i + 0] = c.B; // Bgra32
                        pixels[i + 1] = c.G;
                        pixels[i + 2] = c.R;
                        pixels[i + 3] = c.A;
                    }
                }

                // Stride is nx·4 bytes, with no row padding.
                bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, nx, ny), pixels, nx * 4, 0);
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bitmap.Freeze();
                return true;
            }

            catch (Exception ex)
            {
                // Any other failure resets both outputs so the caller never gets a partial bitmap.
                errorMessage = "Failed to warp heatmap grid: " + ex.Message;
                bitmap = null;
                rasterExtent = new MRect(0.0, 0.0, 0.0, 0.0);
                return false;
            }
        }

        /// <summary>
        /// Sample a UTM-aligned heatmap grid at an arbitrary point in UTM coordinates.
        /// Uses bilinear interpolation so callers can rasterize onto a different grid
        /// (e.g., a finer map-locked screen bitmap) without visible quantization.
        /// </summary>
        private static double SampleGridBilinear(
            double[,] grid,
            double minX, double minY,
            double stepX, double stepY,
            double x, double y)
        {
            int gridNx = grid.GetLength(0);
            int gridNy = grid.GetLength(1);

            // An empty grid yields NaN, which the renderer draws as transparent.
            if (gridNx == 0 || gridNy == 0)
                return double.NaN;

            // A one-node grid returns its value for every query point, including points outside
            // it.
            if (gridNx == 1 && gridNy == 1)
                return grid[0, 0];

            // Continuous grid index: 0 at minX/minY, gridNx-1 at maxX/maxY.
            double gx = stepX != 0 ? (x - minX) / stepX : 0.0;
            double gy = stepY != 0 ? (y - minY) / stepY : 0.0;

            // Outside the grid -> NaN so we fall back to transparent.
            if (gx < -1e-6 || gy < -1e-6 || gx > gridNx - 1 + 1e-6 || gy > gridNy - 1 + 1e-6)
                return double.NaN;

            gx = Math.Clamp(gx, 0.0, gridNx - 1.0);
            gy = Math.Clamp(gy, 0.0, gridNy - 1.0);

            // At the far edge (gx = gridNx−1), gx1 is clamped to gx0, which leads into the
            // degenerate cases below.
            int gx0 = (int)Math.Floor(gx);
            int gy0 = (int)Math.Floor(gy);
            int gx1 = Math.Min(gx0 + 1, gridNx - 1);
            int gy1 = Math.Min(gy0 + 1, gridNy - 1);

            // Fractional offsets inside the cell: gx 2.25 gives gx0 2, gx1 3 and fx 0.25.
            double fx = gx - gx0;
            double fy = gy - gy0;

            double v00 = grid[gx0, gy0];
            double v10 = grid[gx1, gy0];
            double v01 = grid[gx0, gy1];
            double v11 = grid[gx1, gy1];

            // Degenerate corner cells: use whatever valid corner exists.
            if (gx0 == gx1 && gy0 == gy1)
                return v00;
            // On a single column, values are interpolated along y only, and a NaN end takes the
            // other end's value.
            if (gx0 == gx1)
            {
                if (double.IsNaN(v00) && double.IsNaN(v01)) return double.NaN;
                if (double.IsNaN(v00)) return v01;
                if (double.IsNaN(v01)) return v00;
                return v00 * (1 - fy) + v01 * fy;
            }
            // On a single row, values are interpolated along x only, with the same NaN handling.
            if (gy0 == gy1)
            {
                if (double.IsNaN(v00) && double.IsNaN(v10)) return double.NaN;
                if (double.IsNaN(v00)) return v10;
                if (double.IsNaN(v10)) return v00;
                return v00 * (1 - fx) + v10 * fx;
            }

            bool any00 = !double.IsNaN(v00);
            bool any10 = !double.IsNaN(v10);
            bool any01 = !double.IsNaN(v01);
            bool any11 = !double.IsNaN(v11);

            // Common case: all corners valid → smooth bilinear blend.
            if (any00 && any10 && any01 && any11)
            {
                double vBottom = v00 * (1 - fx) + v10 * fx;
                double vTop = v01 * (1 - fx) + v11 * fx;
                return vBottom * (1 - fy) + vTop * fy;
            }

            // At least one NaN corner: use the value of the nearest valid corner.
            // This preserves data near grid boundaries instead of
            // producing NaN near every NaN corner.
            double bestVal = double.NaN;
            double bestDist = double.PositiveInfinity;

            void Consider(double val, double dx, double dy)
            {
                if (double.IsNaN(val)) return;
                double d = dx * dx + dy * dy;
                if (d < bestDist) { bestDist = d; bestVal = val; }
            }

            Consider(v00, fx, fy);
            Consider(v10, 1 - fx, fy);
            Consider(v01, fx, 1 - fy);
            Consider(v11, 1 - fx, 1 - fy);

            return bestVal;
        }

        /// <summary>
        /// Get the models to actually use for gridding
        /// </summary>
        private List<InversionModel> GetModelsForGridding()
        {
            try
            {
                // The project's model list is preferred, as a new list; the window's
                // _inversionModels field is used when the project or its list is null.
                var models = _project?.InversionModels?.ToList() ?? _inversionModels;
                // An empty project list also falls back to _inversionModels, which may itself be
                // null or empty.
                if (models == null || models.Count == 0)
                    return _inversionModels;

                // Apply inversion selection filter using InversionName.
                var selected = InversionDropDown?.SelectedItem as string;
                // No dropdown selection means every model is used.
                if (string.IsNullOrWhiteSpace(selected))
                    return models;

                // The name match ignores case; no match gives an empty list, which
                // GenerateAndAddHeatmapLayer treats as no data.
                return models.Where(m => string.Equals(m.InversionName, selected, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            catch
            {
                // Any exception in the lookup or filter falls back to the unfiltered
                // _inversionModels.
                return _inversionModels;
            }
        }

        /// <summary>
        /// Ensures <see cref="UserSettings.SpatialInterpolation"/> and UI method objects exist.
        /// </summary>
        private static void EnsureInterpolationSettingsObjects(UserSettings settings)
        {
            // Creates any missing settings objects and applies EnsureRanges to each, so the
            // loaders below never see null sections.
            settings.SpatialInterpolation ??= new SpatialInterpolationSettings();
            settings.SpatialInterpolation.EnsureRanges();
            settings.IdwSettings ??= new IdwSettings();
            settings.IdwSettings.EnsureRanges();
            settings.KrigingSettings ??= new KrigingSettings();
            settings.KrigingSettings.EnsureRanges();
        }

        /// <summary>
        /// Restores GUI state from user settings.
        /// </summary>
        private void ApplyInterpolationSettingsFromUserPreferences()
        {
            try
            {
                // The flag is raised before any control is written and cleared in finally, so it
                // also covers loads that throw.
                _suppressInterpolationSettingsPersistence = true;
                var settings = UserSettings.Instance;
                EnsureInterpolationSettingsObjects(settings);

                LoadSharedInterpolationSettingsToUi(settings.SpatialInterpolation);
                // Settings saved before schema version 1 restore only the shared fields; the IDW
                // and kriging boxes keep their current text.
                if (settings.SpatialInterpolation.InterpolationUiSchemaVersion >= 1)
                {
                    LoadIdwSettingsToUi(settings.IdwSettings);
                    LoadKrigingSettingsToUi(settings.KrigingSettings);
                }

                // Runs after the method index is restored so the enabled tab matches the loaded
                // method.
                SyncInterpolationSettingsTabs();
            }
            catch
            {
                // Ignore malformed persisted settings.
            }
            finally
            {
                _suppressInterpolationSettingsPersistence = false;
            }
        }

        private void LoadSharedInterpolationSettingsToUi(SpatialInterpolationSettings shared)
        {
            if (InterpolationMethodBox != null)
            {
                // The stored index is clamped to the available items: 5 with two items gives 1,
                // and an empty box gives 0.
                int idx = Math.Clamp(shared.LastInterpolationMethodIndex, 0, Math.Max(0, InterpolationMethodBox.Items.Count - 1));
                InterpolationMethodBox.SelectedIndex = idx;
            }

            if (GridResolutionBox != null)
                GridResolutionBox.Text = shared.GridResolutionMeters.ToString("G", CultureInfo.InvariantCulture);
            if (UseLogTransformCheck != null)
                UseLogTransformCheck.IsChecked = shared.UseLogTransform;
            if (ShowSoundingsCheck != null)
                ShowSoundingsCheck.IsChecked = shared.ShowSoundings;
            if (ShowInversionPositionsCheck != null)
                ShowInversionPositionsCheck.IsChecked = shared.ShowInversionPositions;

            // The box is found by name and written only if it is a TextBox.
            if (FindName("IdwPixelSizeBox") is TextBox pixelSizeBox)
                pixelSizeBox.Text = shared.GridPixelSize.ToString(CultureInfo.InvariantCulture);
        }

        private void LoadIdwSettingsToUi(IdwSettings idw)
        {
            if (IdwPowerBox != null)
                IdwPowerBox.Text = idw.Power.ToString("G", CultureInfo.InvariantCulture);
            if (IdwRadiusBox != null)
                IdwRadiusBox.Text = idw.Radius.ToString("G", CultureInfo.InvariantCulture);
            if (IdwMinNeighboursBox != null)
                IdwMinNeighboursBox.Text = idw.MinNeighbors.ToString(CultureInfo.InvariantCulture);
            // MaxNeighbors is written into the Kmax box.
            if (IdwKmaxBox != null)
                IdwKmaxBox.Text = idw.MaxNeighbors.ToString(CultureInfo.InvariantCulture);
        }

        private void LoadKrigingSettingsToUi(KrigingSettings kriging)
        {
            if (KrigingMinNeighboursBox != null)
                KrigingMinNeighboursBox.Text = kriging.MinNeighbors.ToString(CultureInfo.InvariantCulture);
            if (KrigingKMaxBox != null)
                KrigingKMaxBox.Text = kriging.MaxNeighbors.ToString(CultureInfo.InvariantCulture);
            // The kriging radius box is found by name and skipped when it is not a TextBox.
            if (FindName("KrigingRadiusBox") is TextBox kRadius)
                kRadius.Text = kriging.SearchRadiusMeters.ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Enables IDW tab for Nearest Inversions; Kriging tab for Kriging (RBF).
        /// </summary>
        private void SyncInterpolationSettingsTabs()
        {
            try
            {
                if (InterpolationSettingsTabControl == null)
                    return;
                // Index 1 means kriging; any other index, including 0 when the box is missing,
                // means IDW.
                bool isKriging = (InterpolationMethodBox?.SelectedIndex ?? 0) == 1;
                if (IdwSettingsTab != null)
                    IdwSettingsTab.IsEnabled = !isKriging;
                if (KrigingSettingsTab != null)
                    KrigingSettingsTab.IsEnabled = isKriging;

                // The selected tab follows the method, so the visible tab is never the disabled
                // one.
                if (isKriging)
                {
                    if (KrigingSettingsTab != null)
                        InterpolationSettingsTabControl.SelectedItem = KrigingSettingsTab;
                }
                else if (IdwSettingsTab != null)
                {
                    InterpolationSettingsTabControl.SelectedItem = IdwSettingsTab;
                }
            }
            catch
            {
                // Ignore.
            }
        }

        /// <summary>
        /// Writes shared toolbar fields only (grid resolution, pixel size, toggles).
        /// </summary>
        private void SaveSharedInterpolationSettingsFromUi(UserSettings settings)
        {
            var shared = settings.SpatialInterpolation;
            // Starts from the stored values, so unparsable or out-of-range text keeps the previous
            // setting.
            double gr = shared.GridResolutionMeters;
            int pixelSize = shared.GridPixelSize;

            try
            {
                if (GridResolutionBox != null &&
                    double.TryParse(GridResolutionBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var g) && g > 0)
                    gr = g;
            }
            catch { }

            try
            {
                // Pixel size is accepted only from 16 to 2048 and is parsed with the current
                // culture.
                if (FindName("IdwPixelSizeBox") is TextBox px &&
                    int.TryParse(px.Text, out var p) && p >= 16 && p <= 2048)
                    pixelSize = p;
            }
            catch { }

            shared.GridResolutionMeters = gr;
            shared.GridPixelSize = pixelSize;
            // UseLogTransform keeps its stored value when the box is missing or indeterminate;
            // ShowSoundings falls back to false and ShowInversionPositions to true.
            shared.UseLogTransform = UseLogTransformCheck?.IsChecked ?? shared.UseLogTransform;
            shared.ShowSoundings = ShowSoundingsCheck?.IsChecked ?? false;
            shared.ShowInversionPositions = ShowInversionPositionsCheck?.IsChecked ?? true;
            shared.LastInterpolationMethodIndex = InterpolationMethodBox?.SelectedIndex ?? shared.LastInterpolationMethodIndex;
            // The method name comes from the selected ComboBoxItem's content; if it is missing,
            // the stored name is kept.
            string? lastMethodName = (InterpolationMethodBox?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            shared.LastInterpolationMethodName = lastMethodName ?? shared.LastInterpolationMethodName;
            // Marks the schema as version 1 so the next load also restores the IDW and kriging
            // fields.
            shared.InterpolationUiSchemaVersion = 1;
            // EnsureRanges runs last, after every field has been written.
            shared.EnsureRanges();
        }
    }
}

/*
 * Map and geometry support for the main window. It builds the WPF map with its scale bar and zoom
 * widgets, swaps the base tile layer for one backed by a per-provider file cache, and keeps the
 * named overlay layers for the route draft and live GPS above the tiles by moving them to the end
 * of the layer list. It also holds static helpers for UTM positions, polyline distance, channel
 * and coordinate keys, and downsampling. FetchOnlineDemForLinesAsync flattens the stations of many
 * lines into one list, queries elevations in fixed-size batches with retries, then regroups the
 * results per line by their recorded indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using Mapsui.Rendering.Skia.Extensions;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Wpf;
using Mapsui.Widgets;
using Mapsui.Widgets.ScaleBar;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using OxyPlot;
using TEMImager.Helper;
using TEMImager.Models;
using TEMImager.Services;
using TEMImager.Views;
using Color = Mapsui.Styles.Color;
using OxyColor = OxyPlot.OxyColor;
using Polygon = NetTopologySuite.Geometries.Polygon;
using MColor = Mapsui.Styles.Color;
using MBrush = Mapsui.Styles.Brush;
using MPen = Mapsui.Styles.Pen;
using MPoint = Mapsui.MPoint;
using SymbolStyle = Mapsui.Styles.SymbolStyle;
using VectorStyle = Mapsui.Styles.VectorStyle;

namespace TEMImager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Prefers the stored UTM pair when both values are finite and not both zero, so (0,0)
        /// counts as unset. Otherwise it converts latitude and longitude through ToUtm. It returns
        /// false with a default position only when neither source is usable.
        /// </summary>
        private static bool TryGetRawCloneProjectedPosition(RawStackData raw, LatLngUTMConverter converter, out (double x, double y) position)
        {
            if (double.IsFinite(raw.UtmX) && double.IsFinite(raw.UtmY) && (raw.UtmX != 0 || raw.UtmY != 0))
            {
                position = (raw.UtmX, raw.UtmY);
                return true;
            }

            if (raw.Latitude.HasValue && raw.Longitude.HasValue)
            {
                position = ToUtm(converter, raw.Latitude.Value, raw.Longitude.Value);
                return true;
            }

            position = default;
            return false;
        }

        /// <summary>
        /// A null raw or a blank StationId gives false. Otherwise the marker is matched as a
        /// case-insensitive substring anywhere in the id.
        /// </summary>
        private static bool IsManualDerivedRaw(RawStackData raw)
        {
            return raw != null
                && !string.IsNullOrWhiteSpace(raw.StationId)
                && raw.StationId.IndexOf(ManualStationIdMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Normalizes channels for comparison, so " z " and "Z" both become "Z". Null or whitespace
        /// maps to an empty string rather than null.
        /// </summary>
        private static string NormalizeRawChannel(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
                return string.Empty;
            return channel.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Only easting and northing are kept. Any zone the converter returns is dropped, so
        /// callers must compare only points that share a zone.
        /// </summary>
        private static (double x, double y) ToUtm(LatLngUTMConverter conv, double lat, double lon)
        {
            var utm = conv.convertLatLngToUtm(lat, lon);
            return (utm.Easting, utm.Northing);
        }

        /// <summary>
        /// Shortest distance from a point to a polyline; also returns the distance along the polyline to the closest point.
        /// </summary>
        private static double DistanceToPolylineMeters(double x, double y, List<(double x, double y)> poly, out double along)
        {
            // Each segment is tested in turn. The point is projected onto the segment's line and t
            // is clamped to [0,1] so the foot stays between the endpoints. For a segment
            // (0,0)-(10,0) and point (4,3), t is 0.4, the foot is (4,0), dist is 3 and along is 4
            // plus the lengths of earlier segments. With fewer than two vertices the loop never
            // runs, so the result is double.MaxValue and along is 0. Units follow the input
            // coordinates.
            double best = double.MaxValue;
            along = 0;
            double cumulative = 0;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                var (ax, ay) = poly[i];
                var (bx, by) = poly[i + 1];
                double dx = bx - ax;
                double dy = by - ay;
                double lenSq = dx * dx + dy * dy;
                // A zero-length segment gives lenSq 0, so t is forced to 0 to avoid dividing by
                // zero, and the distance falls back to that vertex.
                double t = lenSq > 0 ? ((x - ax) * dx + (y - ay) * dy) / lenSq : 0;
                t = Math.Max(0, Math.Min(1, t));
                double px = ax + t * dx;
                double py = ay + t * dy;
                double ex = x - px;
                double ey = y - py;
                double dist = Math.Sqrt(ex * ex + ey * ey);
                if (dist < best)
                {
                    best = dist;
                    along = cumulative + Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
                }
                // Grows only after the comparison, so along counts the full lengths of the
                // segments before the closest one.
                cumulative += Math.Sqrt(dx * dx + dy * dy);
            }
            return best;
        }

        private void ReFocusMap_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before the call and passed by ref, so PlotAllMarkers receives
            // false and any value it sets is written back to the field.
            zoomlevelset = false;
            if (_temProjectService != null)
            {
                MapHelper.PlotAllMarkers(Map_window, ref zoomlevelset, _temProjectService);
            }
        }

        /// <summary>
        /// Start line selection to create a line
        /// </summary>
        public void CreateNewLine_Click(object sender, RoutedEventArgs e)
        {
            if (!routeHelper.IsCreatingNewLine)
            {
                // The dialog opens with 25 as the suggested search radius in meters. Cancelling it
                // does nothing.
                var radiusInput = new CustomInputDialog("25");
                if (radiusInput.ShowDialog() == true)
                {
                    // Parsing uses the current culture. Zero, negatives and NaN fail the check and
                    // reach the warning branch.
                    if (double.TryParse(radiusInput.InputValue, out double radius) && radius > 0)
                    {
                        routeHelper.StartNewLine(radius);
                        // A failure while setting the cursor is swallowed so it cannot stop line
                        // creation, which has already started.
                        try { ((FrameworkElement)Map_window).Cursor = System.Windows.Input.Cursors.Cross; } catch { }
                        MessageBox.Show($"Started creating a new line with a search radius of {radius} meters. " +
                            "Left-click to add points, double-click to finish, or press ESC to cancel.",
                            "Line Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Invalid search radius. Please enter a positive number.", "Invalid Input",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                MessageBox.Show("Line creation is already in progress. Continue adding points with left-click, or double-click to finish.",
                    "Line Creation", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private static List<RawStackData> DownsampleRawDataForOnlineDem(List<RawStackData> source, int maxPoints)
        {
            // Lists already within the limit are returned as the same instance, not copied.
            if (source.Count <= maxPoints)
                return source;

            var result = new List<RawStackData>(maxPoints);
            // Picks evenly spaced indices that include the first and last item. With 10 items and
            // maxPoints 4, step is 9/3 = 3, giving indices 0, 3, 6 and 9. Math.Max keeps maxPoints
            // 1 from dividing by zero, and then only index 0 is taken.
            double step = (double)(source.Count - 1) / Math.Max(1, (maxPoints - 1));
            for (int i = 0; i < maxPoints; i++)
            {
                int idx = (int)Math.Round(i * step);
                // Guards against rounding pushing the index one past the end.
                if (idx >= source.Count) idx = source.Count - 1;
                result.Add(source[idx]);
            }
            return result;
        }

        private static List<MainWindow.AuxOnlineDemSample> BuildOnlineDemSamples(IReadOnlyList<RawStackData> rawData, IReadOnlyList<double> elevations)
        {
            var samples = new List<MainWindow.AuxOnlineDemSample>(Math.Min(rawData.Count, elevations.Count));
            // Pairs the lists by position and stops at the shorter one. Entries with a non-finite
            // elevation or profile distance are dropped, so the output can be shorter than either
            // input.
            for (int i = 0; i < rawData.Count && i < elevations.Count; i++)
            {
                var elevation = elevations[i];
                if (!double.IsFinite(elevation))
                    continue;
                var r = rawData[i];
                if (!double.IsFinite(r.ProfileDistance))
                    continue;
                DateTime ts = r.Timestamp;
                // A default timestamp is replaced by the current UTC time. Any other kind is only
                // relabeled as UTC; its clock value is not converted.
                if (ts == default)
                    ts = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
                else if (ts.Kind != DateTimeKind.Utc)
                    ts = DateTime.SpecifyKind(ts, DateTimeKind.Utc);
                samples.Add(new MainWindow.AuxOnlineDemSample(r.ProfileDistance, ts, elevation));
            }

            return samples;
        }

        private static string BuildCoordKey(double lat, double lon, int decimals = 6)
        {
            // Rounds and formats with the invariant culture, so the separator is always '.'. For
            // example, (51.1234567, 7.5) with 6 decimals gives "51.123457,7.500000", which makes a
            // stable text key.
            var latR = Math.Round(lat, decimals).ToString($"F{decimals}", System.Globalization.CultureInfo.InvariantCulture);
            var lonR = Math.Round(lon, decimals).ToString($"F{decimals}", System.Globalization.CultureInfo.InvariantCulture);
            return latR + "," + lonR;
        }

        /// <summary>
        /// Batch-fetches DEM elevations for the given lines along their station paths.
        /// </summary>
        private async Task<(Dictionary<int, List<AuxOnlineDemSample>> result, List<int> skipped, List<int> failed)> FetchOnlineDemForLinesAsync(IEnumerable<int> lineNumbers)
        {
            var result = new Dictionary<int, List<AuxOnlineDemSample>>();
            var skipped = new List<int>();
            var failed = new List<int>();

            // Without a loaded project service, all three lists come back empty.
            if (_temProjectService == null)
                return (result, skipped, failed);

            // 1. Collect coordinates per line in profile order; track which global indices belong to which line
            var coordEntries = new List<(int lineNum, int idxInLine, double lat, double lon, StationStackData source)>();
            var lineToIndices = new Dictionary<int, List<int>>();

            foreach (var lineNum in lineNumbers)
            {
                // Stations lacking either coordinate are dropped before sorting. A line whose data
                // is null or ends up empty is reported as skipped, not failed.
                var stations = _temProjectService.GetStationStackData(lineNum)?
                    .Where(r => r.Latitude.HasValue && r.Longitude.HasValue)
                    .OrderBy(r => r.ProfileDistance)
                    .ToList();
                if (stations == null || stations.Count == 0)
                {
                    skipped.Add(lineNum);
                    continue;
                }

                var indices = new List<int>();
                for (int i = 0; i < stations.Count; i++)
                {
                    coordEntries.Add((lineNum, i, stations[i].Latitude.Value, stations[i].Longitude.Value, stations[i]));
                    // Records the station's position in the flat coordEntries list, so its
                    // elevation can be mapped back to this line after batching across line
                    // boundaries.
                    indices.Add(coordEntries.Count - 1);
                }
                lineToIndices[lineNum] = indices;
            }

            if (coordEntries.Count == 0)
                return (result, skipped, failed);

            // Map global index -> elevation (null if failed/unavailable)
            var elevationsByGlobalIndex = new double?[coordEntries.Count];
            var partialFailedLines = new HashSet<int>();

            // 2. Batch fetch per slice
            for (int start = 0; start < coordEntries.Count; start += OnlineDemBatchSize)
            {
                // A slice can span several lines, so one line may get elevations from some batches
                // and not others and end up with partial samples.
                var slice = coordEntries.Skip(start).Take(OnlineDemBatchSize).ToList();
                var coords = slice.Select(s => (s.lat, s.lon));

                bool sliceSuccess = false;
                List<double> elevations = new();
                // Each slice gets up to three attempts with a 200 ms pause after each failure,
                // including the last one. The call passes no cancellation, so the loop cannot be
                // cancelled.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    var (elevs, success) = await _onlineElevationService.GetElevationsAsync(coords, false, CancellationToken.None);
                    if (success)
                    {
                        elevations = elevs;
                        sliceSuccess = true;
                        break;
                    }
                    await Task.Delay(200);
                }

                if (!sliceSuccess)
                {
                    foreach (var lineNum in slice.Select(s => s.lineNum).Distinct())
                        partialFailedLines.Add(lineNum);
                    continue;
                }

                // Values are written by position within the slice. start + i recovers the global
                // index used by lineToIndices.
                for (int i = 0; i < slice.Count && i < elevations.Count; i++)
                {
                    double elev = elevations[i];
                    elevationsByGlobalIndex[start + i] = elev;
                }
            }

            // 3. Build samples per line; failed if no valid samples
            foreach (var (lineNum, indices) in lineToIndices)
            {
                var samples = new List<AuxOnlineDemSample>();
                foreach (int gi in indices)
                {
                    double? elev = elevationsByGlobalIndex[gi];
                    // Positions with no elevation or a non-finite one are left out of the line's
                    // samples instead of being filled in.
                    if (!elev.HasValue || !double.IsFinite(elev.Value))
                        continue;
                    var src = coordEntries[gi].source;
                    var ts = src.Timestamp;
                    // Uses the same timestamp handling as BuildOnlineDemSamples: default becomes
                    // the current UTC time, and any other kind is relabeled UTC without
                    // conversion.
                    if (ts == default)
                        ts = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
                    else if (ts.Kind != DateTimeKind.Utc)
                        ts = DateTime.SpecifyKind(ts, DateTimeKind.Utc);
                    samples.Add(new AuxOnlineDemSample(src.ProfileDistance, ts, elev.Value));
                }

                // A line that had stations but received no usable elevation is reported as failed
                // and gets no entry in result.
                if (samples.Count == 0)
                {
                    if (!failed.Contains(lineNum))
                        failed.Add(lineNum);
                }
                else
                {
                    result[lineNum] = samples;
                }
            }

            return (result, skipped, failed);
        }

        private void InitializeMapsuiMap()
        {
            // Creates the map only if none exists, so calling this again keeps existing layers.
            if (Map_window.Map == null)
            {
                Map_window.Map = new Mapsui.Map();
            }

            EnsureSelectedMapProviderIsValid();

            // Add scale bar widget (bottom-left by default)
            try
            {
                // Widgets are added only when one of the same kind is missing, which keeps
                // repeated initialization from stacking duplicates.
                bool hasScale = Map_window.Map.Widgets.OfType<ScaleBarWidget>().Any();
                if (!hasScale)
                {
                    var scaleBar = new ScaleBarWidget(Map_window.Map)
                    {
                        HorizontalAlignment = Mapsui.Widgets.HorizontalAlignment.Left,
                        VerticalAlignment = Mapsui.Widgets.VerticalAlignment.Bottom,
                        MarginX = 16,
                        MarginY = 16
                    };
                    Map_window.Map.Widgets.Enqueue(scaleBar);
                }

                // Zoom in/out controls at bottom-right
                try
                {
                    // The zoom widget is detected by its type name string rather than by type.
                    bool hasZoomWidget = Map_window.Map.Widgets.Any(w => w?.GetType()?.Name == "ZoomInOutWidget");
                    if (!hasZoomWidget)
                    {
                        var zoomWidget = new Mapsui.Widgets.Zoom.ZoomInOutWidget
                        {
                            HorizontalAlignment = Mapsui.Widgets.HorizontalAlignment.Right,
                            VerticalAlignment = Mapsui.Widgets.VerticalAlignment.Bottom,
                            MarginX = 16,
                            MarginY = 16,
                            BackColor = Mapsui.Styles.Color.White,
                            Opacity = 0.8f,
                            TextColor = Mapsui.Styles.Color.Black
                        };
                        Map_window.Map.Widgets.Enqueue(zoomWidget);
                    }
                }
                catch { }
            }
            catch { }
        }

        private void TrySetMapsuiProvider(string name, string urlTemplate, bool suppressBroadcast = false)
        {
            var url = urlTemplate;

            // Create a tile source with a persistent file cache so downloaded tiles are stored
            // under the app LocalApplicationData folder (separate per provider).
            var provider = CreateCachedTileSource(name, url);

            var tileLayer = new TileLayer(provider)
            {
                Name = name
            };

            // Ensure the new tile layer is at the bottom (first) of the layer stack
            var m = Map_window.Map;
            // Layer 0 is treated as the current base map. Skip(1) drops it, the new tile layer
            // goes to index 0 so it draws first, underneath everything, and every other layer
            // keeps its order above it.
            if (m.Layers.Count > 0)
            {
                var rest = m.Layers.Skip(1).ToList();
                m.Layers.Clear();
                m.Layers.Add(tileLayer);
                foreach (var l in rest) m.Layers.Add(l);
            }
            else
            {
                m.Layers.Add(tileLayer);
            }

            Map_window.Refresh();

            // Broadcast the applied change unless suppressed
            if (!suppressBroadcast)
            {
                // Passing suppressBroadcast avoids re-announcing a change that came from the bus
                // itself. Errors from the bus are ignored, so the layer swap still takes effect.
                try { MapProviderBus.Set(name, urlTemplate); } catch { }
            }
        }

        private BruTile.ITileSource CreateCachedTileSource(string name, string urlTemplate)
        {
            // The cached file extension is chosen from the URL text: any ".jpg" or ".jpeg" gives
            // jpg, anything else gives png.
            var ext = urlTemplate.Contains(".jpg", StringComparison.OrdinalIgnoreCase) || urlTemplate.Contains(".jpeg", StringComparison.OrdinalIgnoreCase) ? "jpg" : "png";
            try
            {
                var cacheRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TEMImager", "TileCache");
                Directory.CreateDirectory(cacheRoot);
                // Splits the provider name on characters that are invalid in file names and joins
                // the pieces with "_". For example, "Sat: Hybrid" becomes "Sat_ Hybrid". Names
                // that differ only in such characters share one folder.
                var safeName = string.Join("_", name.Split(System.IO.Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                var providerFolder = System.IO.Path.Combine(cacheRoot, safeName);
                Directory.CreateDirectory(providerFolder);

                var cache = new BruTile.Cache.FileCache(providerFolder, ext);
                // Uses the global spherical Mercator tile schema with the file cache attached, so
                // tiles already on disk can be served from the cache.
                return new BruTile.Web.HttpTileSource(new BruTile.Predefined.GlobalSphericalMercator(), urlTemplate, null, null, name, cache, null, null, "TEMImager/1.0");
            }
            catch
            {
                // Any failure in creating the folders or the source falls back to the stock
                // OpenStreetMap source, which has no file cache.
                return BruTile.Predefined.KnownTileSources.Create(BruTile.Predefined.KnownTileSource.OpenStreetMap);
            }
        }

        private void ClearDynamicMapLayers()
        {
            var m = Map_window.Map;
            if (m == null) return;

            // Only the named overlay layers are removed; the tile layer and any other layers
            // remain. ToList takes a snapshot first, so removing does not change the sequence
            // while it is being enumerated.
            var layersToRemove = m.Layers
                .Where(l => l.Name == "AllStations" || l.Name == "CurrentLine" || l.Name == "LiveGPS" || 
                           l.Name == "RouteDraft" || l.Name == "SelectedSoundings" || l.Name == "SelectedDataPoints")
                .ToList();

            foreach (var l in layersToRemove)
            {
                m.Layers.Remove(l);
            }

            Map_window.Refresh();
        }

        private void ClearRouteDraftPoints()
        {
            var layer = Map_window?.Map?.Layers?.FirstOrDefault(l => l.Name == "RouteDraft");
            (layer as WritableLayer)?.Clear();
            Map_window.Refresh();
        }

        private void UpdateRouteDraftLayer()
        {
            var map = Map_window?.Map;
            if (map == null)
                return;

            // Reuses the draft layer if one exists. Style is set to null so that only the styles
            // attached to each feature are drawn.
            var layer = map.Layers?.FirstOrDefault(l => l.Name == "RouteDraft") as WritableLayer;
            if (layer == null)
            {
                layer = new WritableLayer
                {
                    Name = "RouteDraft",
                    Style = null
                };
                map.Layers.Add(layer);
            }

            // The whole draft is rebuilt from routeHelper.RoutePoints on every call, so the layer
            // never keeps stale vertices.
            layer.Clear();

            var projected = new List<MPoint>();
            foreach (var pt in routeHelper.RoutePoints)
            {
                // FromLonLat takes longitude first and returns spherical Mercator x and y, which
                // match the tile schema.
                var lonLat = SphericalMercator.FromLonLat(pt.Lng, pt.Lat);
                double x = lonLat.x;
                double y = lonLat.y;
                projected.Add(new MPoint(x, y));
            }

            // Add vertex markers
            foreach (var p in projected)
            {
                var f = new PointFeature(p);
                f.Styles = new System.Collections.Generic.List<IStyle>
                {
                    new SymbolStyle
                    {
                        SymbolType = SymbolType.Ellipse,
                        SymbolScale = 0.2,
                        Fill = new MBrush(MColor.FromArgb(255, 30, 144, 255)),
                        Outline = null
                    }
                };
                layer.Add(f);
            }

            // Add polyline if at least 2 points
            if (projected.Count >= 2)
            {
                var coords = projected.Select(p => new Coordinate(p.X, p.Y)).ToArray();
                var ls = new LineString(coords);
                var f = ls.ToFeature();
                f.Styles.Add(new VectorStyle { Line = new MPen(MColor.FromArgb(255, 255, 165, 0), 2) });
                layer.Add(f);
            }

            layer.DataHasChanged();

            // Ensure draft layer renders above tiles
            try
            {
                // Removing and re-adding moves the layer to the end of the list, so it draws after
                // the tiles and the other overlays.
                if (map.Layers.Contains(layer))
                {
                    map.Layers.Remove(layer);
                    map.Layers.Add(layer);
                }
            }
            catch { }

            Map_window.Refresh();
        }

        // Live GPS marker overlay
        private void SetLiveGpsPosition(double lat, double lon)
        {
            var map = Map_window.Map;
            if (map == null) return;

            var layer = map.Layers.FirstOrDefault(l => l.Name == "LiveGPS") as WritableLayer;
            if (layer == null)
            {
                layer = new WritableLayer { Name = "LiveGPS" };
                map.Layers.Add(layer);
            }

            // Clears any layer-wide style so only the marker's own SymbolStyle is drawn.
            if (layer.Style != null) layer.Style = null;

            // The layer always holds exactly one marker, replaced on each fix.
            layer.Clear();
            var (x, y) = SphericalMercator.FromLonLat(lon, lat);
            var liveGpsCoords = new MPoint(x, y);
            var feature = new PointFeature(liveGpsCoords);
            var liveGpsColor = UserSettings.Instance.MapSettings.ColorOfLiveGPS;
            // Alpha is forced to 255, so any transparency in the configured color is ignored.
            var markerColor = Mapsui.Styles.Color.FromArgb(255, liveGpsColor.R, liveGpsColor.G, liveGpsColor.B);
            // The setting is clamped to 1 through 20 and divided by 10, giving a SymbolScale
            // between 0.1 and 2.0. A setting of 15 gives 1.5, and 0 is raised to 1, giving 0.1.
            int sizeOfLiveGPS = Math.Max(1, Math.Min(20, UserSettings.Instance.MapSettings.SizeOfLiveGPSMarker));
            double scale = sizeOfLiveGPS / 10.0;
            var liveGpsStyle = new SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = scale,
                Fill = new MBrush(markerColor)
            };
            feature.Styles.Add(liveGpsStyle);
            layer.Add(feature);

            // Ensure live GPS is on top
            if (map.Layers.Last() != layer)
            {
                map.Layers.Remove(layer);
                map.Layers.Add(layer);
            }

            layer.DataHasChanged();
            Map_window.Refresh();
        }

        private void HideLiveGpsMarker()
        {
            try
            {
                var map = Map_window?.Map;
                if (map == null) return;
                var layer = map.Layers.FirstOrDefault(l => l.Name == "LiveGPS");
                if (layer is WritableLayer wl)
                {
                    wl.Clear();
                }
                // The layer is removed, not just emptied. The next SetLiveGpsPosition call creates
                // it again at the top.
                if (layer != null)
                {
                    map.Layers.Remove(layer);
                }
                Map_window?.Refresh();
            }
            catch { }
        }

        // Scale bar handled by ScaleBarWidget automatically

        private void UpdateScaleBar()
        {
            // No-op: Mapsui ScaleBarWidget handles rendering automatically
        }
        
        /// <summary>
        /// Update live GPS marker style (called when settings change)
        /// </summary>
        public void UpdateLiveGpsMarkerStyle()
        {
            // The marker style will be updated on next SetLiveGpsPosition call
            Map_window.Refresh();
            // Legend sizes and markers are refreshed here as well, because they also depend on the
            // changed settings.
            UpdateMapLegendSizes();
            RefreshMapMarkersAfterSettingsChange();
        }
        
        /// <summary>
        /// Refresh map markers to apply new settings (colors, selection circles, etc.)
        /// </summary>
        public void RefreshMapMarkersAfterSettingsChange()
        {
            try
            {
                // Does nothing until project data is loaded and the map exists.
                if (_temProjectService != null && _temProjectService.IsDataLoaded)
                {
                    if (Map_window?.Map != null)
                    {
                        // All markers are replotted first, and the selected line is highlighted
                        // afterwards so its highlight is drawn again on top of the fresh markers.
                        // Any exception is swallowed.
                        MapHelper.PlotAllMarkers(Map_window, ref zoomlevelset, _temProjectService);
                        if (selectedLine != null)
                        {
                            MapHelper.HighlightCurrentLineMarkers(Map_window, selectedLine, ref zoomlevelset, _temProjectService, userSettings.IsAutoCentreEnabled);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        
    }
}

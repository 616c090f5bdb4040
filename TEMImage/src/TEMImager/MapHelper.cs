/*
 * Draws survey sounding positions on a Mapsui map as layers found by name. "AllStations" is a base
 * layer of every station position, or of distinct raw-data positions when no station has one.
 * "CurrentLine", "SelectedSoundings" and "SelectedDataPoints" are writable overlays that are
 * cleared, moved to the top and refilled on each call. Every plotting method projects
 * latitude/longitude through SphericalMercator.FromLonLat into ellipse point features, takes the
 * marker size from UserSettings, and ends with map.Refresh. The ref flag zoomlevelset is shared by
 * PlotAllMarkers and HighlightCurrentLineMarkers: once either one has zoomed, PlotAllMarkers stops
 * zooming.
 */
using System.Linq;
using System.Windows.Media;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using Mapsui.Providers;
using Mapsui.Projections;
using OxyPlot;
using SkiaSharp;
using System.Collections.Generic;
using System;
using System.Windows.Media;
using System.Windows;
using TEMImager.Services;

namespace TEMImager
{
    /// <summary>
    /// Layer names are the only link between plotting and clearing methods, so renaming a layer in
    /// one place breaks the matching clear or reuse.
    /// </summary>
    public static class MapHelper
    {
        /// <summary>
        /// Plots all station (or raw, if no stations) markers on the map.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="zoomlevelset"></param>
        public static void PlotAllMarkers(MapControl map, ref bool zoomlevelset, TEMProjectService temProjectService)
        {
            UserSettings userSettings = UserSettings.Instance;

            // Remove previous soundings layer (named "AllStations")
            var existingLayer = map.Map?.Layers.FirstOrDefault(l => l.Name == "AllStations");
            // Removing the old layer first means repeated calls leave one "AllStations" layer
            // instead of stacking copies; only the first layer with that name is removed.
            if (existingLayer != null)
                map.Map.Layers.Remove(existingLayer);

            // Define marker color and size from the settings.
            var settings = UserSettings.Instance;
            var oxyColor = settings.MapSettings.ColorOfSoundings;
            // OxyPlot and Mapsui use separate colour types, so the four channels are copied one by
            // one.
            var markerColor = Mapsui.Styles.Color.FromArgb(oxyColor.A, oxyColor.R, oxyColor.G, oxyColor.B);
            // The setting is clamped to 1..20 and then divided by 10, so 5 gives scale 0.5, 0
            // gives 0.1 and 30 gives 2.0.
            double markerScale = Math.Max(1, Math.Min(20, settings.MapSettings.SizeOfSoundingsMarkers)) / 10.0;

            // The layer carries the same ellipse style that each feature gets in the loop below.
            var styling = new Mapsui.Styles.SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = markerScale,
                Fill = new Mapsui.Styles.Brush(markerColor),
                Outline = null
            };

            // Use unique station GPS points (all distinct lat/long, not just per line).
            var stations = temProjectService.StationStackData
                .Where(s => s.Latitude != null && s.Longitude != null && s.Latitude != 0 && s.Longitude != 0)
                .Select(s => new GpsCoordinate { Latitude = s.Latitude.Value, Longitude = s.Longitude.Value, LineNumber = s.LineNumber })
                .ToList();

            // Use RawStackData as fallback if no station data
            if (stations.Count == 0)
            {
                // Raw rows are grouped by their exact latitude/longitude pair, and the first row
                // of each group is kept. Many raw records at one position therefore make one
                // marker, carrying the first row's line number. A latitude or longitude of exactly
                // 0 counts as missing, both here and for station rows.
                stations = temProjectService.RawStackData
                    .Where(r => r.Latitude != null && r.Longitude != null && r.Latitude != 0 && r.Longitude != 0)
                    .GroupBy(r => new { r.Latitude, r.Longitude })
                    .Select(g => g.First())
                    .Select(r => new GpsCoordinate { Latitude = r.Latitude.Value, Longitude = r.Longitude.Value, LineNumber = r.LineNumber })
                    .ToList();
            }

            // Clear if nothing to plot.
            if (stations.Count == 0)
            {
                // The old layer is already gone at this point, so this refresh shows the map with
                // no soundings.
                map.Refresh();
                return;
            }

            var mapMarkers = new List<Mapsui.IFeature>(stations.Count);

            foreach (var coord in stations)
            {
                // FromLonLat takes longitude first and returns spherical-Mercator x/y, the
                // coordinate space the map works in.
                var (x, y) = Mapsui.Projections.SphericalMercator.FromLonLat(coord.Longitude, coord.Latitude);
                var point = new Mapsui.Layers.PointFeature(new Mapsui.MPoint(x, y));
                point.Styles.Add(new Mapsui.Styles.SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = markerScale,
                    Fill = new Mapsui.Styles.Brush(markerColor),
                    Outline = null
                });
                mapMarkers.Add(point);
            }

            // The in-memory provider holds the finished feature list, so the layer shows a
            // snapshot until this method runs again.
            var provider = new MemoryProvider(mapMarkers);

            var layer = new Mapsui.Layers.Layer("AllStations")
            {
                DataSource = provider,
                Style = styling
            };

            if (map.Map != null)
            {
                var layers = map.Map.Layers;
                if (layers.Count == 0)
                {
                    layers.Add(layer);
                }
                else
                {
                    // Layers.Count is at least 1 here, so the index is always 1. The soundings go
                    // just above the first layer and below any layers that follow it, including
                    // overlays added earlier.
                    var insertIndex = Math.Min(1, layers.Count);
                    layers.Insert(insertIndex, layer);
                }
            }

            // Set zoom level (start zoomed-in to the middle 80% of points, then allow panning out)
            if (!zoomlevelset)
            {
                // Latitudes and longitudes are sorted separately, so the corners of the zoom box
                // need not be real stations.
                var latitudes = stations.Select(c => c.Latitude).OrderBy(x => x).ToList();
                var longitudes = stations.Select(c => c.Longitude).OrderBy(x => x).ToList();
                // The index picks roughly the 10th and 90th percentiles. With 25 points, idx10 =
                // (int)2.5 = 2 and idx90 = (int)22.5 = 22, so the box spans the 3rd to the 23rd
                // sorted value. A single point gives idx10 = idx90 = 0 and a zero-size box.
                int idx10 = (int)(0.10 * latitudes.Count);
                int idx90 = (int)(0.90 * latitudes.Count);

                double minLat = latitudes[idx10];
                double maxLat = latitudes[Math.Min(idx90, latitudes.Count - 1)];
                idx10 = (int)(0.10 * longitudes.Count);
                idx90 = (int)(0.90 * longitudes.Count);
                double minLong = longitudes[idx10];
                double maxLong = longitudes[Math.Min(idx90, longitudes.Count - 1)];

                var (minX, minY) = SphericalMercator.FromLonLat(minLong, minLat);
                var (maxX, maxY) = SphericalMercator.FromLonLat(maxLong, maxLat);
                var extent = new Mapsui.MRect(
                    Math.Min(minX, maxX),
                    Math.Min(minY, maxY),
                    Math.Max(minX, maxX),
                    Math.Max(minY, maxY));

                map.Map?.Navigator?.ZoomToBox(extent);
                // Setting the flag through the ref parameter stops later calls from snapping the
                // view back while the user pans or zooms.
                zoomlevelset = true;
            }

            map.Refresh();
        }

        /// <summary>
        /// Highlights the selected survey line on the map.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="line"></param>
        /// <param name="zoomlevelset"></param>
        /// <param name="isAutoCentreEnabled">If true, will auto-center the map on the selected line's soundings.</param>
        public static void HighlightCurrentLineMarkers(MapControl map, SurveyLine line, ref bool zoomlevelset, TEMProjectService temProjectService, bool isAutoCentreEnabled = true)
        {
            UserSettings userSettings = UserSettings.Instance;

            // Use a writable layer for current line markers.
            var writableLayer = GetOrCreateWritableLayer(map, "CurrentLine");

            // Clear stale markers
            writableLayer.Clear();

            // Define marker color and size from the settings.
            var settings = UserSettings.Instance;
            // This colour is used only for the layer-level style. Each feature's own fill uses
            // color_temp below, which has the red fallback.
            var oxyColor = settings.MapSettings.ColorOfCurrentLine;
            var markerColor = Mapsui.Styles.Color.FromArgb(oxyColor.A, oxyColor.R, oxyColor.G, oxyColor.B);

            // ---- Ensure 'CurrentLine' layer is always top-most ----
            if (map.Map != null)
            {
                var layers = map.Map.Layers;
                var topLayer = layers.LastOrDefault();

                // The last layer in the collection is drawn on top, so the layer is removed and
                // appended again unless it is already last.
                if (topLayer != writableLayer)
                {
                    layers.Remove(writableLayer);
                    layers.Add(writableLayer);
                }
            }

            // --- COLOR ---
            var color_temp = userSettings.MapSettings.ColorOfCurrentLine;
            // An alpha of 0 would make the markers invisible, so the feature markers fall back to
            // opaque red.
            if (color_temp.A == 0)
            {
                color_temp = OxyColors.Red;
            }
            // --- SIZE (safe) ---
            double size_temp = (Math.Max(1, Math.Min(20, userSettings.MapSettings.SizeOfCurrentLineMarkers)) / 10.0);

            // Set the style of the layer
            writableLayer.Style = new Mapsui.Styles.SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = size_temp,
                Fill = new Mapsui.Styles.Brush(markerColor),
                Outline = null
            };

            // Use only station GPS coordinates (StationStackData)
            var stations = temProjectService.StationStackData
                .Where(s => s.LineNumber == line.LineNumber && s.Latitude != null && s.Longitude != null && s.Latitude != 0 && s.Longitude != 0)
                .Select(s => new { s.Latitude, s.Longitude })
                .ToList();

            foreach (var coord in stations)
            {
                var (x, y) = Mapsui.Projections.SphericalMercator.FromLonLat(coord.Longitude.Value, coord.Latitude.Value);

                var point = new Mapsui.Layers.PointFeature(new Mapsui.MPoint(x, y));
                point.Styles.Add(new Mapsui.Styles.SymbolStyle
                {
                    SymbolScale = size_temp,
                    SymbolType = SymbolType.Ellipse,
                    Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(
                        color_temp.A, color_temp.R, color_temp.G, color_temp.B))
                });
                writableLayer.Add(point);
            }

            // Auto-center if enabled.
            if (isAutoCentreEnabled && stations.Count > 0)
            {
                // The box uses the full min/max extent of the line, not the percentile trim used
                // in PlotAllMarkers.
                var latitudes = stations.Select(c => c.Latitude.Value).ToList();
                var longitudes = stations.Select(c => c.Longitude.Value).ToList();
                double minLat = latitudes.Min();
                double maxLat = latitudes.Max();
                double minLong = longitudes.Min();
                double maxLong = longitudes.Max();

                // Add a buffer on each side equal to the full span (in degrees)
                double bufferPercent = 1.0;
                // Each side grows by the full span. A latitude span of 0.02° becomes 0.06° in
                // total, three times the span. A line with one station has a zero span and gets a
                // zero-size box.
                double latBuffer = (maxLat - minLat) * bufferPercent;
                double longBuffer = (maxLong - minLong) * bufferPercent;

                minLat -= latBuffer;
                maxLat += latBuffer;
                minLong -= longBuffer;
                maxLong += longBuffer;

                var (minX, minY) = SphericalMercator.FromLonLat(minLong, minLat);
                var (maxX, maxY) = SphericalMercator.FromLonLat(maxLong, maxLat);
                var extent = new Mapsui.MRect(
                    Math.Min(minX, maxX),
                    Math.Min(minY, maxY),
                    Math.Max(minX, maxX),
                    Math.Max(minY, maxY));

                map.Map?.Navigator?.ZoomToBox(extent);
                // This zoom runs whenever auto-centre is on, even if the flag is already set.
                // Setting the flag stops PlotAllMarkers from zooming back out to every station.
                zoomlevelset = true;
            }

            map.Refresh();
        }

        /// <summary>
        /// Builds a WPF brush from an OxyPlot colour by copying the channels directly, alpha
        /// included.
        /// </summary>
        public static System.Windows.Media.Brush ConvertOxyColorToBrush(OxyPlot.OxyColor oxyColor)
        {
            return new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(
                    oxyColor.A,
                    oxyColor.R,
                    oxyColor.G,
                    oxyColor.B
                )
            );
        }

        /// <summary>
        /// Plots the selected soundings in blue.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="selectedStations">The selected stations to plot. If empty, all selected stations are cleared from the map.</param>
        public static void PlotSelectedSoundingMarkers(MapControl map, IEnumerable<StationStackData> selectedStations)
        {
            // Remove the live GPS layer
            var allStationsLayer = map.Map?.Layers.FirstOrDefault(l => l.Name == "LiveGPS");
            // The live GPS layer is dropped whenever the selection is plotted. Nothing in this
            // method adds it back.
            if (allStationsLayer != null)
            {
                map.Map.Layers.Remove(allStationsLayer);
            }

            // Use a writable layer for selected soundings.
            var writableLayer = GetOrCreateWritableLayer(map, "SelectedSoundings");

            // Clear stale markers
            writableLayer.Clear();

            // ---- Ensure 'SelectedSoundings' layer is always top-most ----
            if (map.Map != null)
            {
                var layers = map.Map.Layers;
                var topLayer = layers.LastOrDefault();

                if (topLayer != writableLayer)
                {
                    layers.Remove(writableLayer);
                    layers.Add(writableLayer);
                }
            }

            // Selected soundings are a fixed opaque blue, but their size comes from the live-GPS
            // marker setting.
            var color_temp = Mapsui.Styles.Color.FromArgb(255, 0, 0, 255);
            var userSettings = UserSettings.Instance;
            double size_temp = (Math.Max(1, Math.Min(20, userSettings.MapSettings.SizeOfLiveGPSMarker)) / 10.0);

            // Set the layer's style.
            writableLayer.Style = new Mapsui.Styles.SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = size_temp,
                Fill = new Mapsui.Styles.Brush(color_temp),
                Outline = null
            };

            // Add markers for selected stations.
            foreach (var station in selectedStations.Where(s => s.Latitude != null && s.Longitude != null && s.Latitude != 0 && s.Longitude != 0))
            {
                var (x, y) = Mapsui.Projections.SphericalMercator.FromLonLat(station.Longitude.Value, station.Latitude.Value);

                var point = new Mapsui.Layers.PointFeature(new Mapsui.MPoint(x, y));
                point.Styles.Add(new Mapsui.Styles.SymbolStyle
                {
                    SymbolScale = size_temp,
                    SymbolType = SymbolType.Ellipse,
                    Fill = new Mapsui.Styles.Brush(color_temp)
                });
                writableLayer.Add(point);
            }
            map.Refresh();
        }

        /// <summary>
        /// Clears all selected sounding markers from the map.
        /// </summary>
        /// <param name="map"></param>
        public static void ClearSelectedSoundingMarkers(MapControl map)
        {
            var layer = map.Map?.Layers.FirstOrDefault(l => l.Name == "SelectedSoundings");
            // If the layer was never created, nothing is cleared and no refresh happens. Otherwise
            // the layer stays in the map, empty.
            if (layer is WritableLayer writableLayer)
            {
                writableLayer.Clear();
                map.Refresh();
            }
        }

        /// <summary>
        /// Plots specifically selected data points on the map with a cyan color.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="points"></param>
        public static void PlotSelectedDataPointMarkers(MapControl map, IEnumerable<GpsCoordinate> points)
        {
            // This method returns early when there is no Map, unlike the other overlay methods, so
            // the layer lookup and the reordering below always run against a real layer list.
            if (map.Map == null) return;

            var writableLayer = GetOrCreateWritableLayer(map, "SelectedDataPoints");
            writableLayer.Clear();

            // Keep on top
            var layers = map.Map.Layers;
            var topLayer = layers.LastOrDefault();
            if (topLayer != writableLayer)
            {
                layers.Remove(writableLayer);
                layers.Add(writableLayer);
            }

            // The cyan markers use the soundings size setting, so they match the size of the
            // "AllStations" markers.
            var color = Mapsui.Styles.Color.FromArgb(255, 0, 255, 255); // Cyan
            var userSettings = UserSettings.Instance;
            double size = (Math.Max(1, Math.Min(20, userSettings.MapSettings.SizeOfSoundingsMarkers)) / 10.0);

            writableLayer.Style = new Mapsui.Styles.SymbolStyle
            {
                SymbolType = SymbolType.Ellipse,
                SymbolScale = size,
                Fill = new Mapsui.Styles.Brush(color),
                Outline = null
            };

            foreach (var point in points)
            {
                // NaN and infinite coordinates are skipped. Unlike the other methods, a coordinate
                // of 0 is kept and plotted.
                if (!double.IsFinite(point.Latitude) || !double.IsFinite(point.Longitude)) continue;

                var (x, y) = Mapsui.Projections.SphericalMercator.FromLonLat(point.Longitude, point.Latitude);
                var mapPoint = new Mapsui.Layers.PointFeature(new Mapsui.MPoint(x, y));
                mapPoint.Styles.Add(new Mapsui.Styles.SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = size,
                    Fill = new Mapsui.Styles.Brush(color)
                });

                writableLayer.Add(mapPoint);
            }
            map.Refresh();
        }

        /// <summary>
        /// Clears all selected data point markers from the map.
        /// </summary>
        /// <param name="map"></param>
        public static void ClearSelectedDataPointMarkers(MapControl map)
        {
            var layer = map.Map?.Layers.FirstOrDefault(l => l.Name == "SelectedDataPoints");
            if (layer is WritableLayer writableLayer)
            {
                writableLayer.Clear();
                map.Refresh();
            }
        }

        private static WritableLayer GetOrCreateWritableLayer(MapControl map, string name)
        {
            // The "as" cast gives null when a layer with this name exists but is not writable. In
            // that case a second, writable layer with the same name is added, and name lookups
            // elsewhere find whichever one comes first.
            var existing = map.Map?.Layers.FirstOrDefault(l => l.Name == name) as WritableLayer;
            if (existing != null)
            {
                return existing;
            }

            var newLayer = new WritableLayer { Name = name };
            // When map.Map is null, the new layer is still returned but is not attached to any
            // map, so markers added to it are not drawn.
            map.Map?.Layers.Add(newLayer);
            return newLayer;
        }
    }

    /// <summary>
    /// Holds plain degree coordinates plus a line number; PlotAllMarkers builds these from station
    /// or raw rows before projecting them.
    /// </summary>
    public class GpsCoordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int LineNumber { get; set; }
    }
}

/*
 * Builds a multi-page PDF report with one page per inversion model that has resistivity values.
 * Each page holds a header, a 1D resistivity-versus-depth step plot, a text block of model
 * details, and a map thumbnail built from web map tiles. The plot is rendered with OxyPlot to a
 * temporary PNG and decoded into a SkiaSharp bitmap. ExportInversionReport validates the input,
 * sorts the models, and computes the layout, station lookup, shared map center and zoom once. It
 * then loops over the pages, reporting progress before each one. A tile cache keyed by URL is
 * shared by all pages and disposed only after the document is closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using OxyPlot.SkiaSharp;
using SkiaSharp;
using TEMImager.Services;

namespace TEMImager.Helper
{
    public static class PdfReportExporter
    {
        /// <summary>
        /// Pairs a model with its matching station, which may be null. It precomputes the labels
        /// and the cumulative interface depths that the plot bounds, the step series and the depth
        /// bound all read.
        /// </summary>
        private sealed class ModelEntry
        {
            public ModelEntry(InversionModel model, StationStackData station)
            {
                Model = model;
                Station = station;
                // With no matching station, the label falls back to the sounding id, for example
                // "Avg #42".
                StationLabel = station?.StationId ?? $"Avg #{model.AverageDataID}";
                LegendLabel = StationLabel + " (" + model.InversionName + ")";
                // A null thickness array is treated as empty, which yields no interfaces.
                InterfaceDepths = CalculateInterfaceDepths(model.Resistivity?.Length ?? 0, model.Thickness ?? Array.Empty<double>());
            }

            public InversionModel Model { get; }
            public StationStackData Station { get; }
            public string StationLabel { get; }
            public string LegendLabel { get; }
            public IReadOnlyList<double> InterfaceDepths { get; }

            /// <summary>
            /// Returns one cumulative depth per interface. The count is capped by both the number
            /// of resistivity layers minus one and the number of thicknesses. Example: 3 layers
            /// with thickness {5, NaN, 10} gives maxInterfaces 2 and depths {5, 5}.
            /// </summary>
            private static IReadOnlyList<double> CalculateInterfaceDepths(int resistivityLayers, double[] thickness)
            {
                var depths = new List<double>();
                if (resistivityLayers <= 1 || thickness.Length == 0)
                {
                    return depths;
                }

                var maxInterfaces = Math.Min(thickness.Length, Math.Max(0, resistivityLayers - 1));
                double cumulative = 0;
                for (var i = 0; i < maxInterfaces; i++)
                {
                    var t = thickness[i];
                    // A NaN, infinite or non-positive thickness adds nothing but still emits an
                    // interface. This keeps the interface count aligned with the layer indexes, so
                    // such a layer shows up as a repeated depth.
                    if (!double.IsNaN(t) && !double.IsInfinity(t) && t > 0)
                    {
                        cumulative += t;
                    }
                    depths.Add(cumulative);
                }

                return depths;
            }
        }

        /// <summary>
        /// Throws on a blank path, on null models or service, or when no model has resistivity
        /// values. Otherwise it writes one page per remaining model to filePath. Tile downloads run
        /// synchronously inside the loop, so the call blocks until every page's map is fetched.
        /// </summary>
        public static void ExportInversionReport(
            string filePath,
            string projectName,
            string inversionName,
            IReadOnlyList<InversionModel> models,
            TEMProjectService projectService,
            IProgress<(int Current, int Total)> progress = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("PDF path is required.", nameof(filePath));
            }
            if (models is null)
            {
                throw new ArgumentNullException(nameof(models));
            }
            if (projectService is null)
            {
                throw new ArgumentNullException(nameof(projectService));
            }

            // Drops null models and models without resistivity. The sort by sounding id, then
            // line, then profile distance fixes the page order and numbering.
            var sortedModels = models
                .Where(m => m != null && (m.Resistivity?.Length ?? 0) > 0)
                .OrderBy(m => m.AverageDataID)
                .ThenBy(m => m.LineNumber)
                .ThenBy(m => m.ProfileLocalDistance)
                .ToList();

            if (sortedModels.Count == 0)
            {
                throw new InvalidOperationException("No inversion models with resistivity data were found.");
            }

            var safeProjectName = string.IsNullOrWhiteSpace(projectName) ? "Project" : projectName;
            // Everything from the map URL to the center is computed once. Every page's map
            // therefore shares the midpoint of all located models and one zoom, and only the
            // highlighted marker differs between pages.
            var mapUrlTemplate = ResolveMapUrlTemplate();
            var stationLookup = BuildStationLookup(projectService);
            var modelLocations = BuildModelLocations(sortedModels, stationLookup);
            var mapBounds = TryGetMapBounds(modelLocations, out var bounds) ? bounds : (MapBounds?)null;
            var mapCenter = mapBounds.HasValue
                ? new MapPoint((bounds.MinLat + bounds.MaxLat) / 2, (bounds.MinLon + bounds.MaxLon) / 2)
                : (MapPoint?)null;
            // Caching by full tile URL, compared case-insensitively, means a tile shared by
            // several pages is downloaded once. These bitmaps must outlive every page, so they are
            // disposed only after the document closes.
            var tileCache = new Dictionary<string, SKBitmap>(StringComparer.OrdinalIgnoreCase);

            // Layout is in PDF points on a 595 x 842 page. With the constants, contentWidth is
            // 515, contentTop is 96, contentHeight is 706, the top section is 465.96 and the
            // bottom section is 224.04.
            const float headerHeight = 56;
            var contentWidth = PageWidth - (2 * Margin);
            var contentTop = Margin + headerHeight;
            var contentHeight = PageHeight - contentTop - Margin;
            var topSectionHeight = contentHeight * TopSectionRatio;
            var bottomSectionHeight = contentHeight - topSectionHeight - Gutter;
            const float minBottomHeight = 200;
            // The top-section minimum is checked last, so it wins if both minimums can't be met.
            // With the current constants neither adjustment fires.
            if (bottomSectionHeight < minBottomHeight)
            {
                bottomSectionHeight = minBottomHeight;
                topSectionHeight = contentHeight - bottomSectionHeight - Gutter;
            }
            if (topSectionHeight < 180)
            {
                topSectionHeight = 180;
                bottomSectionHeight = contentHeight - topSectionHeight - Gutter;
            }

            var leftColumnWidth = contentWidth * 0.68f;
            var rightColumnWidth = contentWidth - leftColumnWidth - Gutter;
            const float minRightWidth = 150;
            // This clamp fires with the current constants. 515 × 0.68 = 350.2 leaves a right
            // column of 148.8, which is raised to 150, and the left column becomes 349.
            if (rightColumnWidth < minRightWidth)
            {
                rightColumnWidth = minRightWidth;
                leftColumnWidth = contentWidth - rightColumnWidth - Gutter;
            }

            var plotWidth = leftColumnWidth;
            var plotHeight = topSectionHeight;
            var infoX = Margin + leftColumnWidth + Gutter;
            var mapX = Margin;
            var mapY = contentTop + topSectionHeight + Gutter;

            // Rasters use twice the point size for sharpness. The plot comes out at 698 x 932 px
            // and the map at 1030 x 448 px.
            var plotPixelWidth = (int)Math.Max(1, Math.Round(plotWidth * PixelScale));
            var plotPixelHeight = (int)Math.Max(1, Math.Round(plotHeight * PixelScale));
            var mapPixelWidth = (int)Math.Max(1, Math.Round(contentWidth * PixelScale));
            var mapPixelHeight = (int)Math.Max(1, Math.Round(bottomSectionHeight * PixelScale));

            var mapZoomFallback = ResolveMapZoomFallback();
            // The zoom fitted to the shared bounds is used when any model has a location.
            // Otherwise the user's clamped zoom level is used.
            var mapZoom = mapBounds.HasValue
                ? ResolveMapZoom(bounds, mapPixelWidth, mapPixelHeight, mapZoomFallback)
                : mapZoomFallback;
            var totalPages = sortedModels.Count;
            var currentPage = 0;

        // A null document is turned into an exception before any page is written.
        using var document = SKDocument.CreatePdf(filePath);
            if (document is null)
            {
                throw new InvalidOperationException("Failed to create the PDF document.");
            }

        foreach (var model in sortedModels)
            {
                currentPage++;
                // Progress is reported before the page is rendered, so (1, n) arrives as the first
                // page starts.
                progress?.Report((currentPage, totalPages));

                // The station stays null when no station shares the model's sounding id; labels
                // and location then rely on the model alone.
                stationLookup.TryGetValue(model.AverageDataID, out var station);
                var entry = new ModelEntry(model, station);
                var plotModel = BuildPlotModel(entry);
                using var plotBitmap = RenderPlotToBitmap(plotModel, plotPixelWidth, plotPixelHeight, dpi: 192);

                // When this returns false, lat and lon still hold whatever was tried. They are
                // only read below when hasLocation is true or a shared center exists.
                var hasLocation = TryResolveLatLon(model, station, out var lat, out var lon);
                var infoLines = BuildInfoLines(entry, hasLocation, lat, lon);

                var infoTop = contentTop;

                SKBitmap mapBitmap = null;
                // A map is drawn only with a URL template and a center. A located model is always
                // among modelLocations, so hasLocation implies mapCenter and the shared center is
                // what's used.
                if ((mapCenter.HasValue || hasLocation) && !string.IsNullOrWhiteSpace(mapUrlTemplate))
                {
                    var centerLat = mapCenter.HasValue ? mapCenter.Value.Lat : lat;
                    var centerLon = mapCenter.HasValue ? mapCenter.Value.Lon : lon;
                    // Null marker coordinates make the thumbnail show only the yellow dots of the
                    // other models.
                    var markerLat = hasLocation ? (double?)lat : null;
                    var markerLon = hasLocation ? (double?)lon : null;
                    mapBitmap = RenderMapThumbnail(
                        centerLat,
                        centerLon,
                        markerLat,
                        markerLon,
                        mapZoom,
                        mapPixelWidth,
                        mapPixelHeight,
                        mapUrlTemplate,
                        tileCache,
                        modelLocations);
                }

                // The page canvas is disposed at the end of the loop body, after EndPage.
                using var canvas = document.BeginPage(PageWidth, PageHeight);
                DrawHeader(canvas, safeProjectName, inversionName, currentPage, totalPages);

                // The plot bitmap is null when the size check fails or the PNG can't be decoded;
                // the page then simply has no plot.
                if (plotBitmap is not null)
                {
                    var plotDestRect = new SKRect(Margin, contentTop, Margin + plotWidth, contentTop + plotHeight);
                    canvas.DrawBitmap(plotBitmap, plotDestRect);
                    DrawBorder(canvas, plotDestRect);
                }

                DrawInfoLines(canvas, infoX, infoTop, infoLines);

                var mapDestRect = new SKRect(mapX, mapY, mapX + contentWidth, mapY + bottomSectionHeight);
                if (mapBitmap is not null)
                {
                    canvas.DrawBitmap(mapBitmap, mapDestRect);
                }
                else
                {
                    // Without a map bitmap, a grey box is drawn, with a "No location data" message
                    // only when this model has no coordinates.
                    DrawMapPlaceholder(canvas, mapDestRect, hasLocation);
                }

                DrawBorder(canvas, mapDestRect);
                // The page is ended before the map bitmap is disposed, so the bitmap is still
                // valid while the page is finalized.
                document.EndPage();

                mapBitmap?.Dispose();
            }

            // Closing finalizes the PDF file. The cached tiles are released only after that, since
            // every page may have drawn them.
            document.Close();
            foreach (var bitmap in tileCache.Values)
            {
                bitmap.Dispose();
            }
        }

        #region Plot Rendering

        /// <summary>
        /// Wraps the single entry in a list so the bounds helpers, which take any number of
        /// entries, can be reused. The title therefore always reads "(1 selected)".
        /// </summary>
        private static PlotModel BuildPlotModel(ModelEntry entry)
        {
            var entries = new List<ModelEntry> { entry };
            var (bottom, right) = CalculateResistivityBounds(entries);
            var axisBottom = CalculateDepthBound(entries);

            var plot = new PlotModel
            {
                Background = OxyColors.White,
                Title = $"1D Resistivity ({entries.Count} selected)"
            };

            plot.Axes.Add(new LogarithmicAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Resistivity (Ohm-m)",
                Minimum = bottom,
                Maximum = right,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            });

            // A start of 1 and an end of 0 reverse the axis, putting depth 0 at the top and deeper
            // values lower down.
            plot.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Depth (m)",
                Minimum = 0,
                Maximum = axisBottom,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                StartPosition = 1.0,
                EndPosition = 0.0
            });

            // At least three hue-distinct colors are requested and the first is used. The series
            // and its DOI line share that color.
            var colors = OxyPalettes.HueDistinct(Math.Max(3, entries.Count)).Colors;
            var color = colors[0];
            var series = new LineSeries
            {
                Title = entry.LegendLabel,
                Color = color,
                StrokeThickness = 2
            };

            PlotEntrySeries(series, entry, axisBottom);
            plot.Series.Add(series);

            // The DOI line appears only for a positive DOI, matching the depth bound, which
            // ignores non-positive DOI values too.
            if (entry.Model.DOI.HasValue && entry.Model.DOI.Value > 0)
            {
                plot.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal,
                    Y = entry.Model.DOI.Value,
                    Color = color,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1.5,
                    Text = entry.StationLabel + " DOI"
                });
            }

            plot.IsLegendVisible = true;
            return plot;
        }

        /// <summary>
        /// Uses only positive resistivities and rounds outward to whole decades for the log axis.
        /// Example: values 35 to 420 give (10, 1000). A single value of 100 gives bottom 100 and
        /// roundedMax 100, which is bumped to 1000. With no positive values the range is (0.001,
        /// 1000).
        /// </summary>
        private static (double bottom, double right) CalculateResistivityBounds(IEnumerable<ModelEntry> entries)
        {
            var minValue = double.PositiveInfinity;
            var maxValue = double.NegativeInfinity;

            foreach (var entry in entries)
            {
                var values = (entry.Model.Resistivity ?? Array.Empty<double>())
                    .Where(v => v > 0)
                    .ToList();

                if (values.Count == 0)
                {
                    continue;
                }

                minValue = Math.Min(minValue, values.Min());
                maxValue = Math.Max(maxValue, values.Max());
            }

            if (!double.IsFinite(minValue) || !double.IsFinite(maxValue) || minValue <= 0)
            {
                return (0.001, 1000);
            }

            var bottom = Math.Pow(10, Math.Floor(Math.Log10(minValue)));
            var roundedMax = Math.Pow(10, Math.Ceiling(Math.Log10(maxValue)));
            if (roundedMax <= bottom)
            {
                roundedMax = bottom * 10;
            }

            return (bottom, roundedMax);
        }

        /// <summary>
        /// Takes the deepest interface or positive DOI, defaulting to 10, and adds 20% headroom.
        /// Example: a last interface at 80 and DOI 120 give 144.
        /// </summary>
        private static double CalculateDepthBound(IEnumerable<ModelEntry> entries)
        {
            double maxDepth = 0;
            foreach (var entry in entries)
            {
                if (entry.InterfaceDepths.Count > 0)
                {
                    maxDepth = Math.Max(maxDepth, entry.InterfaceDepths.Last());
                }

                if (entry.Model.DOI.HasValue && entry.Model.DOI.Value > 0)
                {
                    maxDepth = Math.Max(maxDepth, entry.Model.DOI.Value);
                }
            }

            if (maxDepth <= 0)
            {
                maxDepth = 10;
            }

            return maxDepth * 1.2;
        }

        /// <summary>
        /// Builds a stepped profile. Each layer is a vertical segment at constant resistivity, and
        /// each interface adds a horizontal jump at its depth. Example: resistivity {100, 10,
        /// 1000}, depths {5, 25} and axisBottom 30 give (100,0), (100,5), (10,5), (10,25),
        /// (1000,25), (1000,30).
        /// </summary>
        private static void PlotEntrySeries(LineSeries series, ModelEntry entry, double axisBottom)
        {
            var resistivity = entry.Model.Resistivity ?? Array.Empty<double>();

            if (resistivity.Length == 0)
            {
                return;
            }

            var interfaces = entry.InterfaceDepths;
            // Values are floored at 1e-6 so the logarithmic axis never receives zero or negative
            // points.
            var initialValue = Math.Max(resistivity[0], 1e-6);
            series.Points.Add(new DataPoint(initialValue, 0));

            for (var i = 0; i < interfaces.Count; i++)
            {
                var depth = interfaces[i];
                // Both indexes are clamped to the last layer so an interface never reads past the
                // resistivity array.
                var value = Math.Max(resistivity[Math.Min(i, resistivity.Length - 1)], 1e-6);
                var nextValue = Math.Max(resistivity[Math.Min(i + 1, resistivity.Length - 1)], 1e-6);
                series.Points.Add(new DataPoint(value, depth));
                series.Points.Add(new DataPoint(nextValue, depth));
            }

            var finalValue = Math.Max(resistivity.Last(), 1e-6);
            // The last layer is extended to the bottom of the depth axis so it fills the plot.
            series.Points.Add(new DataPoint(finalValue, axisBottom));
        }

        /// <summary>
        /// Exports the plot as a PNG to a temp file with a unique GUID name, decodes it and then
        /// deletes the file. It returns null for a null model or a non-positive size. Errors from
        /// the export or decode propagate after the cleanup runs.
        /// </summary>
        private static SKBitmap RenderPlotToBitmap(PlotModel plotModel, int width, int height, double dpi)
        {
            if (plotModel is null || width <= 0 || height <= 0)
            {
                return null;
            }

            var tempPath = Path.Combine(Path.GetTempPath(), $"tem-plot-{Guid.NewGuid():N}.png");
            try
            {
                PngExporter.Export(plotModel, tempPath, width, height, (float)dpi);
                using var file = File.OpenRead(tempPath);
                return SKBitmap.Decode(file);
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // Best-effort cleanup only.
                }
            }
        }

        #endregion

        #region Model + Map Data

        /// <summary>
        /// Indexes stations by averaged-data id. When several stations share an id, the first one
        /// in the service's order wins.
        /// </summary>
        private static Dictionary<long, StationStackData> BuildStationLookup(TEMProjectService projectService)
        {
            var lookup = new Dictionary<long, StationStackData>();
            foreach (var station in projectService.StationStackData)
            {
                if (!lookup.ContainsKey(station.AveragedDataId))
                {
                    lookup.Add(station.AveragedDataId, station);
                }
            }
            return lookup;
        }

        /// <summary>
        /// Collects one point per located model. Models sharing a sounding id each add their own
        /// point, so duplicates are possible.
        /// </summary>
        private static List<MapPoint> BuildModelLocations(
            IEnumerable<InversionModel> models,
            Dictionary<long, StationStackData> stationLookup)
        {
            var points = new List<MapPoint>();
            foreach (var model in models)
            {
                stationLookup.TryGetValue(model.AverageDataID, out var station);
                if (TryResolveLatLon(model, station, out var lat, out var lon))
                {
                    points.Add(new MapPoint(lat, lon));
                }
            }
            return points;
        }

        /// <summary>
        /// Returns a plain min/max box of latitudes and longitudes, or false when there are no
        /// points.
        /// </summary>
        private static bool TryGetMapBounds(IReadOnlyList<MapPoint> points, out MapBounds bounds)
        {
            bounds = default;
            if (points == null || points.Count == 0)
            {
                return false;
            }

            var minLat = points.Min(p => p.Lat);
            var maxLat = points.Max(p => p.Lat);
            var minLon = points.Min(p => p.Lon);
            var maxLon = points.Max(p => p.Lon);

            bounds = new MapBounds(minLat, maxLat, minLon, maxLon);
            return true;
        }

        /// <summary>
        /// Priority order: the user's selected provider URL, then the second item of
        /// MapProviderBus.Current, then the default provider from a new MapProviderManager.
        /// </summary>
        private static string ResolveMapUrlTemplate()
        {
            var settings = UserSettings.Instance;
            if (!string.IsNullOrWhiteSpace(settings.SelectedMapProviderUrl))
            {
                return settings.SelectedMapProviderUrl;
            }

            if (MapProviderBus.Current.HasValue)
            {
                return MapProviderBus.Current.Value.Item2;
            }

            var manager = new MapProviders.MapProviderManager();
            return MapProviders.GetDefaultProvider(manager).Url;
        }

        /// <summary>
        /// Keeps the user's zoom within 1..19, the range the fitted zoom is also clamped to.
        /// </summary>
        private static int ResolveMapZoomFallback()
        {
            var zoom = UserSettings.Instance.MapSettings.ZoomLevel;
            if (zoom < 1)
            {
                zoom = 1;
            }
            if (zoom > 19)
            {
                zoom = 19;
            }
            return zoom;
        }

        /// <summary>
        /// Finds the world size in pixels at which the bounds fill 85% of the map in both
        /// directions, then takes floor(log2(size / 256)). Example near the equator: a 1030 x 448
        /// map spanning 0.1° longitude and 0.05° latitude gives about 3.15M by longitude and 2.74M
        /// by latitude; 2.74M / 256 ≈ 10711, giving zoom 13.
        /// </summary>
        private static int ResolveMapZoom(MapBounds bounds, int mapWidthPx, int mapHeightPx, int fallbackZoom)
        {
            if (mapWidthPx <= 0 || mapHeightPx <= 0)
            {
                return fallbackZoom;
            }

            var lonSpan = Math.Abs(bounds.MaxLon - bounds.MinLon);
            // Zero spans, as with a single located model, are replaced by a tiny span. The
            // resulting huge scale then clamps to zoom 19.
            if (lonSpan <= 0)
            {
                lonSpan = 0.000001;
            }

            var minLat = ClampLatitude(bounds.MinLat);
            var maxLat = ClampLatitude(bounds.MaxLat);
            var minMerc = LatToMercatorNormalized(minLat);
            var maxMerc = LatToMercatorNormalized(maxLat);
            var mercSpan = Math.Abs(maxMerc - minMerc);
            if (mercSpan <= 0)
            {
                mercSpan = 0.000001;
            }

            var widthFraction = mapWidthPx * MapPaddingFraction;
            var heightFraction = mapHeightPx * MapPaddingFraction;

            // World width in pixels needed so that lonSpan degrees cover widthFraction pixels of
            // the 360° world.
            var zoomByLon = (widthFraction * 360.0) / lonSpan;
            var zoomByLat = heightFraction / mercSpan;
            var zoomScale = Math.Min(zoomByLon, zoomByLat);

            if (zoomScale <= 0 || double.IsNaN(zoomScale) || double.IsInfinity(zoomScale))
            {
                return fallbackZoom;
            }

            var zoom = (int)Math.Floor(Math.Log(zoomScale / TileSize, 2));
            if (zoom < 1)
            {
                zoom = 1;
            }
            if (zoom > 19)
            {
                zoom = 19;
            }

            return zoom;
        }

        /// <summary>
        /// 85.05112878° is the Web Mercator latitude limit; beyond it the projection's y goes
        /// outside the square world.
        /// </summary>
        private static double ClampLatitude(double lat)
        {
            const double maxLat = 85.05112878;
            return Math.Max(-maxLat, Math.Min(maxLat, lat));
        }

        /// <summary>
        /// Normalized Web Mercator y runs from 0 at the northern limit to 1 at the southern limit,
        /// matching ToWorldPixel before the tile scaling.
        /// </summary>
        private static double LatToMercatorNormalized(double lat)
        {
            var clamped = ClampLatitude(lat);
            var rad = clamped * Math.PI / 180.0;
            return (1 - Math.Log(Math.Tan(rad) + 1 / Math.Cos(rad)) / Math.PI) / 2.0;
        }

        /// <summary>
        /// Tries the model's own coordinates first, then the station's, validating each pair. The
        /// out values keep the last pair tried even when false is returned.
        /// </summary>
        private static bool TryResolveLatLon(InversionModel model, StationStackData station, out double lat, out double lon)
        {
            lat = model.Latitude;
            lon = model.Longitude;
            if (IsValidLatLon(lat, lon))
            {
                return true;
            }

            if (station != null
                && station.Latitude.HasValue
                && station.Longitude.HasValue)
            {
                lat = station.Latitude.Value;
                lon = station.Longitude.Value;
                return IsValidLatLon(lat, lon);
            }

            return false;
        }

        /// <summary>
        /// Rejects non-finite or out-of-range values. The exact pair (0, 0) is also treated as
        /// missing rather than as a real location.
        /// </summary>
        private static bool IsValidLatLon(double lat, double lon)
        {
            if (!double.IsFinite(lat) || !double.IsFinite(lon))
            {
                return false;
            }
            if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            {
                return false;
            }
            if (lat == 0 && lon == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always emits the line, station, sounding and inversion lines, then adds fit and DOI when
        /// present and the coordinates to six decimals or "n/a". Unlike the plot, this lists a DOI
        /// even when it is zero or negative.
        /// </summary>
        private static List<string> BuildInfoLines(ModelEntry entry, bool hasLocation, double lat, double lon)
        {
            var lines = new List<string>
            {
                $"Line: {entry.Model.LineNumber}",
                $"Station ID: {entry.StationLabel}",
                $"Sounding ID: {entry.Model.AverageDataID}",
                $"Inversion: {entry.Model.InversionName}"
            };

            if (entry.Model.DataFit.HasValue)
            {
                lines.Add($"Data Fit: {entry.Model.DataFit.Value:F2}");
            }
            if (entry.Model.DOI.HasValue)
            {
                lines.Add($"DOI: {entry.Model.DOI.Value:F1} m");
            }

            if (hasLocation)
            {
                lines.Add($"Lattitude: {lat:F6}");
                lines.Add($"Longitude: {lon:F6}");
            }
            else
            {
                lines.Add("Lat: n/a");
                lines.Add("Lon: n/a");
            }

            return lines;
        }

        /// <summary>
        /// Each line takes 12 × 1.4 = 16.8 units, with at least one line's height even for an empty
        /// list.
        /// </summary>
        private static float MeasureInfoHeight(IEnumerable<string> lines)
        {
            using var paint = new SKPaint
            {
                TextSize = 12f,
                IsAntialias = true
            };

            var lineHeight = paint.TextSize * 1.4f;
            var count = lines.Count();
            return Math.Max(lineHeight, count * lineHeight);
        }

        #endregion

        /// <summary>
        /// TileSize is the 256 px web map tile edge. Page sizes, margins and gutters are in PDF
        /// points, and PixelScale multiplies points into raster pixels.
        /// </summary>
        private const int TileSize = 256;
        private const float PageWidth = 595f;
        private const float PageHeight = 842f;
        private const float Margin = 40f;
        private const float HeaderHeight = 48f;
        private const float Gutter = 16f;
        private const float PixelScale = 2f;
        private const float MarkerScale = 1.5f;
        private const float TopSectionRatio = 0.66f;
        private const float MapPaddingFraction = 0.85f;

        /// <summary>
        /// One shared client serves every tile request across all pages and exports.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// The first baseline sits one text size below y, and each later line is 16.8 lower. Eight
        /// lines put the last baseline at y + 129.6.
        /// </summary>
        private static void DrawInfoLines(SKCanvas canvas, float x, float y, IEnumerable<string> lines)
        {
            using var paint = new SKPaint
            {
                TextSize = 12f,
                IsAntialias = true,
                Color = SKColors.Black
            };

            var lineHeight = paint.TextSize * 1.4f;
            var textY = y + paint.TextSize;
            foreach (var line in lines)
            {
                canvas.DrawText(line, x, textY, paint);
                textY += lineHeight;
            }
        }

        /// <summary>
        /// The title baseline is at 58 (margin 40 plus size 18) and the inversion line sits 18
        /// below it. The page counter shares the title baseline and is right-aligned to the right
        /// margin at 555 by measuring its width.
        /// </summary>
        private static void DrawHeader(SKCanvas canvas, string projectName, string inversionName, int pageIndex, int totalPages)
        {
            using var titlePaint = new SKPaint
            {
                TextSize = 18f,
                IsAntialias = true,
                Color = SKColors.Black,
                Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
            };

            using var infoPaint = new SKPaint
            {
                TextSize = 12f,
                IsAntialias = true,
                Color = SKColors.Black
            };

            var titleY = Margin + titlePaint.TextSize;
            canvas.DrawText(projectName, Margin, titleY, titlePaint);
            canvas.DrawText($"Inversion: {inversionName}", Margin, titleY + 18f, infoPaint);

            var pageText = $"Page {pageIndex} of {totalPages}";
            var pageTextWidth = infoPaint.MeasureText(pageText);
            canvas.DrawText(pageText, PageWidth - Margin - pageTextWidth, titleY, infoPaint);
        }

        private static void DrawBorder(SKCanvas canvas, SKRect rect)
        {
            using var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                Color = new SKColor(200, 200, 200)
            };
            canvas.DrawRect(rect, paint);
        }

        /// <summary>
        /// Fills the rect with the same grey as an empty thumbnail. The centered message is drawn
        /// only when the model has no location, so a located model without a map gets a blank box.
        /// </summary>
        private static void DrawMapPlaceholder(SKCanvas canvas, SKRect rect, bool hasLocation)
        {
            using var backgroundPaint = new SKPaint
            {
                Color = new SKColor(245, 245, 245)
            };
            canvas.DrawRect(rect, backgroundPaint);

            if (!hasLocation)
            {
                using var textPaint = new SKPaint
                {
                    TextSize = 12f,
                    IsAntialias = true,
                    Color = new SKColor(120, 120, 120)
                };
                var message = "No location data";
                var textWidth = textPaint.MeasureText(message);
                var textX = rect.MidX - (textWidth / 2);
                var textY = rect.MidY + (textPaint.TextSize / 2);
                canvas.DrawText(message, textX, textY, textPaint);
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller must dispose. It finds the world pixel at the
        /// thumbnail's top-left, draws every tile overlapping the view, then the yellow dots and
        /// finally the red current marker so that marker stays on top. An invalid center or failed
        /// tiles leave the grey background showing.
        /// </summary>
        private static SKBitmap RenderMapThumbnail(
            double centerLat,
            double centerLon,
            double? currentLat,
            double? currentLon,
            int zoom,
            int width,
            int height,
            string urlTemplate,
            Dictionary<string, SKBitmap> tileCache,
            IReadOnlyList<MapPoint> modelLocations)
        {
            var bitmap = new SKBitmap(width, height, false);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(new SKColor(245, 245, 245));

            if (!IsValidLatLon(centerLat, centerLon))
            {
                return bitmap;
            }

            var scale = Math.Pow(2, zoom);
            // worldSize is the full map width in pixels at this zoom. The marker code uses it to
            // wrap longitudes.
            var worldSize = TileSize * scale;
            var (centerPixelX, centerPixelY) = ToWorldPixel(centerLat, centerLon, zoom);
            var topLeftX = centerPixelX - (width / 2.0);
            var topLeftY = centerPixelY - (height / 2.0);

            // Example: with topLeftX 1000 and width 1030, tiles 3 through floor(2030 / 256) = 7
            // are drawn, which is five columns.
            var tileStartX = (int)Math.Floor(topLeftX / TileSize);
            var tileStartY = (int)Math.Floor(topLeftY / TileSize);
            var tileEndX = (int)Math.Floor((topLeftX + width) / TileSize);
            var tileEndY = (int)Math.Floor((topLeftY + height) / TileSize);

            for (var tileX = tileStartX; tileX <= tileEndX; tileX++)
            {
                // Wrapping repeats the world horizontally. At zoom 3 (8 columns), tile -1 fetches
                // column 7.
                var wrappedX = WrapTileIndex(tileX, (int)scale);
                for (var tileY = tileStartY; tileY <= tileEndY; tileY++)
                {
                    // Rows above or below the world have no tiles and stay grey.
                    if (tileY < 0 || tileY >= scale)
                    {
                        continue;
                    }

                    var url = FormatTileUrl(urlTemplate, zoom, wrappedX, tileY);
                    if (!TryGetTile(url, tileCache, out var tile))
                    {
                        continue;
                    }

                    // Placement uses the unwrapped tileX, so a wrapped tile still lands at its
                    // screen position next to its neighbours.
                    var destX = (float)((tileX * TileSize) - topLeftX);
                    var destY = (float)((tileY * TileSize) - topLeftY);
                    var destRect = new SKRect(destX, destY, destX + TileSize, destY + TileSize);
                    canvas.DrawBitmap(tile, destRect);
                }
            }

            DrawMapMarkers(
                canvas,
                modelLocations,
                zoom,
                width,
                height,
                centerPixelX,
                centerPixelY,
                topLeftX,
                topLeftY,
                worldSize);

            if (currentLat.HasValue && currentLon.HasValue)
            {
                DrawMapMarker(
                    canvas,
                    currentLat.Value,
                    currentLon.Value,
                    zoom,
                    width,
                    height,
                    centerPixelX,
                    centerPixelY,
                    topLeftX,
                    topLeftY,
                    worldSize);
            }

            return bitmap;
        }

        /// <summary>
        /// Draws a small yellow dot with a white outline (radii 3.75 and 6) for each valid point.
        /// Points more than 10 px outside the thumbnail are skipped.
        /// </summary>
        private static void DrawMapMarkers(
            SKCanvas canvas,
            IReadOnlyList<MapPoint> points,
            int zoom,
            int width,
            int height,
            double centerPixelX,
            double centerPixelY,
            double topLeftPixelX,
            double topLeftPixelY,
            double worldSize)
        {
            if (points is null || points.Count == 0)
            {
                return;
            }

            using var outlinePaint = new SKPaint
            {
                Color = SKColors.White,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            using var dotPaint = new SKPaint
            {
                Color = SKColors.Yellow,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            foreach (var point in points)
            {
                if (!TryProjectToMap(
                        point.Lat,
                        point.Lon,
                        zoom,
                        centerPixelX,
                        centerPixelY,
                        topLeftPixelX,
                        topLeftPixelY,
                        worldSize,
                        out var px,
                        out var py))
                {
                    continue;
                }

                if (px < -10 || px > width + 10 || py < -10 || py > height + 10)
                {
                    continue;
                }

                var outlineRadius = 4f * MarkerScale;
                var dotRadius = 2.5f * MarkerScale;
                DrawMarker(canvas, px, py, outlinePaint, dotPaint, outlineRadius, dotRadius);
            }
        }

        /// <summary>
        /// Draws the larger red marker (radii 6.75 and 10.5) for the current model, without the
        /// off-map skip used for the dots.
        /// </summary>
        private static void DrawMapMarker(
            SKCanvas canvas,
            double lat,
            double lon,
            int zoom,
            int width,
            int height,
            double centerPixelX,
            double centerPixelY,
            double topLeftPixelX,
            double topLeftPixelY,
            double worldSize)
        {
            if (!TryProjectToMap(lat, lon, zoom, centerPixelX, centerPixelY, topLeftPixelX, topLeftPixelY, worldSize, out var px, out var py))
            {
                return;
            }

            using var markerBorder = new SKPaint
            {
                Color = SKColors.White,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            using var markerDot = new SKPaint
            {
                Color = SKColors.Red,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            var outlineRadius = 7f * MarkerScale;
            var dotRadius = 4.5f * MarkerScale;
            DrawMarker(canvas, px, py, markerBorder, markerDot, outlineRadius, dotRadius);
        }

        /// <summary>
        /// The larger outline circle is painted first, so the smaller fill on top leaves a ring.
        /// </summary>
        private static void DrawMarker(SKCanvas canvas, float x, float y, SKPaint outline, SKPaint fill, float outlineRadius, float fillRadius)
        {
            canvas.DrawCircle(x, y, outlineRadius, outline);
            canvas.DrawCircle(x, y, fillRadius, fill);
        }

        /// <summary>
        /// Converts coordinates to thumbnail pixels. The point's world X is first wrapped to the
        /// copy nearest the center, which keeps markers correct across the ±180° seam. Invalid
        /// coordinates return false with (0, 0).
        /// </summary>
        private static bool TryProjectToMap(
            double lat,
            double lon,
            int zoom,
            double centerPixelX,
            double centerPixelY,
            double topLeftPixelX,
            double topLeftPixelY,
            double worldSize,
            out float px,
            out float py)
        {
            px = 0;
            py = 0;
            if (!IsValidLatLon(lat, lon))
            {
                return false;
            }

            var (worldX, worldY) = ToWorldPixel(lat, lon, zoom);
            worldX = WrapWorldPixelNearCenter(worldX, centerPixelX, worldSize);

            px = (float)(worldX - topLeftPixelX);
            py = (float)(worldY - topLeftPixelY);
            return true;
        }

        /// <summary>
        /// Example: worldSize 2048, center 100 and worldX 2000 give delta 1900, which exceeds 1024,
        /// so the result is -48.
        /// </summary>
        private static double WrapWorldPixelNearCenter(double worldX, double centerPixelX, double worldSize)
        {
            var delta = worldX - centerPixelX;
            if (delta > worldSize / 2)
            {
                return worldX - worldSize;
            }
            if (delta < -worldSize / 2)
            {
                return worldX + worldSize;
            }
            return worldX;
        }

        /// <summary>
        /// Web Mercator world pixels, where zoom z spans 256·2^z pixels. Example: lat 0, lon 0 at
        /// zoom 1 gives (256, 256), the center of a 512 px world.
        /// </summary>
        private static (double x, double y) ToWorldPixel(double lat, double lon, int zoom)
        {
            var scale = Math.Pow(2, zoom);
            var clampedLat = ClampLatitude(lat);
            var latRad = clampedLat * Math.PI / 180.0;
            var pixelX = (lon + 180.0) / 360.0 * scale;
            var pixelY = (1 - Math.Log(Math.Tan(latRad) + 1 / Math.Cos(latRad)) / Math.PI) / 2.0 * scale;
            return (pixelX * TileSize, pixelY * TileSize);
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so a negative remainder is shifted into 0..modulo-1.
        /// </summary>
        private static int WrapTileIndex(int value, int modulo)
        {
            var mod = value % modulo;
            return mod < 0 ? mod + modulo : mod;
        }

        /// <summary>
        /// Substitutes {z}, {x} and {y} case-insensitively. A {s} subdomain is chosen from a, b and
        /// c by (x + y) mod 3, so a given tile always gets the same URL and hits the cache.
        /// </summary>
        private static string FormatTileUrl(string template, int z, int x, int y)
        {
            var result = template;
            result = ReplaceToken(result, "{z}", z.ToString(CultureInfo.InvariantCulture));
            result = ReplaceToken(result, "{x}", x.ToString(CultureInfo.InvariantCulture));
            result = ReplaceToken(result, "{y}", y.ToString(CultureInfo.InvariantCulture));
            if (result.Contains("{s}", StringComparison.OrdinalIgnoreCase))
            {
                var servers = new[] { "a", "b", "c" };
                var server = servers[Math.Abs(x + y) % servers.Length];
                result = ReplaceToken(result, "{s}", server);
            }
            return result;
        }

        private static string ReplaceToken(string source, string token, string value)
        {
            return source.Replace(token, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a cached tile when possible. Otherwise it downloads synchronously, blocking the
        /// export, with the client's 5-second timeout. Any failure or undecodable data returns
        /// false and isn't cached, so a failing URL is retried each time it is needed.
        /// </summary>
        private static bool TryGetTile(string url, Dictionary<string, SKBitmap> cache, out SKBitmap bitmap)
        {
            if (cache.TryGetValue(url, out bitmap))
            {
                return true;
            }

            try
            {
                var data = HttpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
                bitmap = SKBitmap.Decode(data);
                if (bitmap is null)
                {
                    return false;
                }

                cache[url] = bitmap;
                return true;
            }
            catch
            {
                bitmap = null;
                return false;
            }
        }

        /// <summary>
        /// The 5-second timeout bounds how long one missing tile can stall a page. The user-agent
        /// is sent with every request.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TEMImager/1.0");
            return client;
        }

        private readonly struct MapPoint
        {
            public MapPoint(double lat, double lon)
            {
                Lat = lat;
                Lon = lon;
            }

            public double Lat { get; }
            public double Lon { get; }
        }

        private readonly struct MapBounds
        {
            public MapBounds(double minLat, double maxLat, double minLon, double maxLon)
            {
                MinLat = minLat;
                MaxLat = maxLat;
                MinLon = minLon;
                MaxLon = maxLon;
            }

            public double MinLat { get; }
            public double MaxLat { get; }
            public double MinLon { get; }
            public double MaxLon { get; }
        }
    }
}

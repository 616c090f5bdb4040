/*
 * Lays out one report page on a caller-supplied SkiaSharp canvas: a title header, a stepped 1D
 * resistivity or conductivity plot with station details beside it, and a tiled Web Mercator map
 * with station markers. The plot is built as an OxyPlot model, exported to PNG, decoded to a
 * bitmap and scaled into its page rectangle. The map is drawn tile by tile into an off-screen
 * bitmap, then markers are added and the result is scaled onto the page. AddHeader, AddPlotAndInfo
 * and AddMap share a vertical cursor that each advances, so blocks stack in call order and each
 * takes a fraction of the height still left. AddHeader also stores the inversion name that the
 * plot's info column prints, so it should run first.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Formatting;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.Export.Data.Types
{
    /// <summary>
    /// Owns the wrapped canvas once constructed: Dispose disposes it along with the border paint.
    /// </summary>
    public class PageCanvas : IPageCanvas, IDisposable
    {
        private readonly SKCanvas _canvas;
        public readonly SKPaint BorderColor = new() { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(200, 200, 200) };
        public readonly SKPaint TextPaint = new() { Color = SKColors.Black, IsAntialias = true };

        private const int TileSize = 256;
        private const double EarthRadius = 6378137.0;
        private const float MarkerScale = 1.5f;

        /// <summary>
        /// Page-space y where the next block starts; begins at the top margin and only grows as
        /// blocks are added.
        /// </summary>
        private float currentCursorHeight = 40;
        private string _inversionName = "";

        private const float ContentWidth = 515f;
        private const float MapPaddingFraction = 0.85f;

        public PageCanvas(SKCanvas canvas)
        {
            _canvas = canvas;
        }

        /// <summary>
        /// Creates and disposes the typeface and font on every call; draws with the shared
        /// TextPaint at a fixed size of 18.
        /// </summary>
        public void DrawText(string text, float x, float y)
        {
            using SKTypeface typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            using SKFont font = new(typeface, 18, 1f, 0f);
            _canvas.DrawText(text, x, y, font, TextPaint);
        }

        public void AddHeader(string projectName, string inversionName, int pageNumber, int totalPages)
        {
            SKFont titleFont = new SKFont(
                SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                18, 1f, 0f);

            SKPaint titlePaint = new()
            {
                IsAntialias = true,
                Color = SKColors.Black
            };

            SKFont infoFont = new SKFont(
                SKTypeface.Default,
                12, 1f, 0f);

            SKPaint infoPaint = new()
            {
                IsAntialias = true,
                Color = SKColors.Black
            };

            // The header always draws at the top margin, regardless of where the cursor currently
            // is.
            float y = 40;

            _canvas.DrawText(projectName, 40, y, titleFont, titlePaint);

            // The inversion line's baseline sits one title-font size below the title's baseline
            // (40 + 18 = 58).
            _canvas.DrawText(
                "Inversion: " + inversionName,
                40,
                y + titleFont.Size,
                infoFont,
                infoPaint);

            // Kept for BuildInfoLines in AddPlotAndInfo, which has no inversion-name parameter of
            // its own.
            _inversionName = inversionName;

            string pageText = $"Page {pageNumber} of {totalPages}";
            float textWidth = infoFont.MeasureText(pageText);
            // Right-aligns the page label so it ends at x = 555, which is the left margin 40 plus
            // ContentWidth 515.
            _canvas.DrawText(pageText, 555 - textWidth, y, infoFont, infoPaint);

            // Adds rather than sets: from the initial 40 the cursor becomes 40 + 18 + 12 + 16 =
            // 86, and a second call would push it lower again.
            currentCursorHeight += titleFont.Size + infoFont.Size + 16;
        }

        /// <summary>
        /// Draws nothing and leaves the cursor unchanged when the model has no resistivity values.
        /// heightPercent is a fraction of the space below the cursor, e.g. cursor 86 and 0.5 give
        /// (842 − 86) × 0.5 = 378 units of height.
        /// </summary>
        public void AddPlotAndInfo(ExportModel model, float heightPercent, string legendLabel, float dpi, int epsg, PdfAxisLimits? axisLimits, TEMImage.Shared.Types.ModelUnit modelUnit)
        {
            PlotModel? plotModel = CreateModelPlot(model, legendLabel, axisLimits, modelUnit);
            if (plotModel is null) return;

            MemoryStream pngStream = new();

            float requestedHeight = (842 - currentCursorHeight) * heightPercent;
            int plotHeight = PdfDocument.ToPixels(requestedHeight);

            // With these constants the info column works out to 515 − 350.2 − 16 = 148.8, which is
            // below 150. The branch therefore widens it to 150 and shrinks the plot to 349.
            float plotWidth = 350.2f;
            float infoWidth = ContentWidth - plotWidth - 16;

            if (infoWidth < 150)
            {
                infoWidth = 150;
                plotWidth = ContentWidth - infoWidth - 16;
            }

            int pixelWidth = PdfDocument.ToPixels(plotWidth);

            // The PNG is rendered at the pixel size from ToPixels, then drawn into the page-unit
            // rectangle, so the bitmap is scaled to fit.
            PngExporter.Export(plotModel, pngStream, pixelWidth, plotHeight, dpi);
            pngStream.Position = 0;

            var img = SKBitmap.Decode(pngStream);

            SKRect rect = new(40, currentCursorHeight, 40 + plotWidth, currentCursorHeight + requestedHeight);

            _canvas.DrawBitmap(img, rect);
            _canvas.DrawRect(rect, BorderColor);

            SKFont infoFont = new SKFont(SKTypeface.Default, 12, 1f, 0f);
            SKPaint infoPaint = new() { IsAntialias = true, Color = SKColors.Black };
            float infoLineStep = infoFont.Size * 1.4f;
            // The first info baseline is one font size below the block's top. Later lines step by
            // 1.4 × 12 = 16.8 units.
            float infoY = currentCursorHeight + infoFont.Size;

            foreach (string line in BuildInfoLines(model, _inversionName, epsg))
            {
                _canvas.DrawText(line, 40 + plotWidth + 16, infoY, infoFont, infoPaint);
                infoY += infoLineStep;
            }

            // Advances past the plot height plus a 16-unit gap. The info column's length does not
            // affect the cursor.
            currentCursorHeight += requestedHeight + 16;
        }

        /// <summary>
        /// Returns null when there are no resistivity values, so callers can skip the plot. Values
        /// are converted to the display unit first; entries that convert to non-positive or
        /// non-finite numbers become NaN.
        /// </summary>
        internal static PlotModel? CreateModelPlot(ExportModel model, string legendLabel, PdfAxisLimits? axisLimits, TEMImage.Shared.Types.ModelUnit modelUnit)
        {
            double[] plotValues = (model.Resistivity ?? System.Array.Empty<double>())
                .Select(resistivity => ToPlotValue(resistivity, modelUnit))
                .ToArray();
            if (plotValues.Length == 0) return null;

            // Explicit limits are converted to the display unit and rounded. Otherwise the bounds
            // snap outward to whole decades of the data.
            var (resistivityMin, resistivityMax) = axisLimits.HasValue
                ? TEMImage.Shared.Calculations.ModelUnitConversion.ToDisplayRangeRounded(axisLimits.Value.ResistivityMinimum, axisLimits.Value.ResistivityMaximum, modelUnit)
                : CalculateLogAxisBounds(plotValues, modelUnit);
            // Depth defaults to start at the surface. The bottom comes from DOI or the last depth
            // when no limits are given.
            double depthMin = axisLimits?.DepthMinimum ?? 0;
            double depthMax = axisLimits?.DepthMaximum ?? CalculateDepthBound(model);

            bool isConductivity = modelUnit == TEMImage.Shared.Types.ModelUnit.Conductivity;
            string title = isConductivity ? Resources.Export_Pdf1DTitleConductivity : Resources.Export_Pdf1DTitleResistivity;

            var plotModel = new PlotModel { Background = OxyColors.White, Title = title };

            plotModel.Axes.Add(new LogarithmicAxis
            {
                Position = AxisPosition.Bottom,
                Title = isConductivity ? TEMImage.Shared.Localization.ModelUnitLabels.AxisTitle(modelUnit) : Resources.Export_ResistivityAxis,
                Minimum = resistivityMin,
                Maximum = resistivityMax,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            });

            // StartPosition 1 and EndPosition 0 reverse the axis, so depth grows downward as in a
            // borehole log.
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = Resources.Export_DepthAxis,
                Minimum = depthMin,
                Maximum = depthMax,
                StartPosition = 1,
                EndPosition = 0,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot
            });

            // Single layer uses the first distinct palette color.
            OxyColor seriesColor = OxyPalettes.HueDistinct(Math.Max(3, 1)).Colors[0];

            LineSeries lineSeries = new()
            {
                Color = seriesColor,
                StrokeThickness = 2,
                Title = legendLabel
            };

            // Depths are treated as layer boundaries between successive values. For values [10,
            // 100, 1000] and depths [5, 20] the points are (10,0), (10,5), (100,5), (100,20),
            // (1000,20), (1000,depthMax), which draws a staircase.
            List<double> depths = model.Depths ?? new List<double>();

            lineSeries.Points.Add(new DataPoint(plotValues[0], 0));

            for (int i = 0; i < depths.Count; i++)
            {
                double d = depths[i];
                // Indices are clamped to the last value, so a model with fewer values than depths
                // + 1 repeats its final value instead of going out of range.
                double leftVal = plotValues[Math.Min(i, plotValues.Length - 1)];
                double rightVal = plotValues[Math.Min(i + 1, plotValues.Length - 1)];

                lineSeries.Points.Add(new DataPoint(leftVal, d));
                lineSeries.Points.Add(new DataPoint(rightVal, d));
            }

            // Extends the deepest layer to the axis bottom so the last step reaches the edge of
            // the plot.
            lineSeries.Points.Add(new DataPoint(plotValues[plotValues.Length - 1], depthMax));
            plotModel.Series.Add(lineSeries);

            // A zero or negative DOI draws no line. Otherwise a dashed horizontal line in the
            // series colour marks it at that depth.
            if (model.Doi > 0)
            {
                plotModel.Annotations.Add(new OxyPlot.Annotations.LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    Y = model.Doi,
                    Color = seriesColor,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1.5,
                    Text = $"Station {model.StationNumber} DOI"
                });
            }

            plotModel.IsLegendVisible = true;
            return plotModel;
        }

        /// <summary>
        /// Projects the station coordinates from the given EPSG system into Web Mercator and fits
        /// zoom and centre to all models. It fetches covering tiles from the repository and draws
        /// every model as a small yellow marker. The optional current model gets a larger red
        /// marker drawn last, so it sits on top.
        /// </summary>
        public async Task AddMap(IMapRepository mapRepo, ICollection<ExportModel> models, float heightPercent, int epsg, ExportModel? currentModel = null)
        {
            // Despite the name, this is the remaining page height below the cursor in page units,
            // not a fraction.
            float availableFraction = 842 - currentCursorHeight;
            float pdfMapWidth = ContentWidth;
            int mapWidthPx = PdfDocument.ToPixels(pdfMapWidth);

            // Reserves 40 units below the map. For example, cursor 480 and heightPercent 1 give
            // (842 − 480) − 40 = 322.
            float pdfMapHeight = availableFraction * heightPercent - 40;
            int mapHeightPx = PdfDocument.ToPixels(pdfMapHeight);

            var transformer = new CoordinateTransform(
                CoordinateTransform.EPSG(epsg),
                CoordinateTransform.WebMercator
            );

            var (centerX, centerY, zoomLevel) = CalculateCenterCoordsAndZoom(
                models, transformer, mapWidthPx, mapHeightPx);

            var mapBitmap = new SKBitmap(mapWidthPx, mapHeightPx);
            using var mapCanvas = new SKCanvas(mapBitmap);

            mapCanvas.Clear(new SKColor(245, 245, 245));

            // World size in pixels at this zoom: 256 × 2^zoom, e.g. 4096 at zoom 4.
            double numTiles = Math.Pow(2, zoomLevel);
            double worldSize = TileSize * numTiles;

            var (centerPixelX, centerPixelY) = WebMercatorToWorldPixel(centerX, centerY, zoomLevel);
            // World-pixel coordinate of the bitmap's top-left corner, found by putting the
            // bounding-box centre in the middle of the bitmap.
            double topLeftPixelX = centerPixelX - mapWidthPx / 2.0;
            double topLeftPixelY = centerPixelY - mapHeightPx / 2.0;

            // Inclusive tile range covering the bitmap. A top-left x of 300 and a width of 600
            // span x 300..900, which is tiles 1..3 at 256 px each.
            int minTileX = (int)Math.Floor(topLeftPixelX / TileSize);
            int minTileY = (int)Math.Floor(topLeftPixelY / TileSize);
            int maxTileX = (int)Math.Floor((topLeftPixelX + mapWidthPx) / TileSize);
            int maxTileY = (int)Math.Floor((topLeftPixelY + mapHeightPx) / TileSize);

            for (int tileGridX = minTileX; tileGridX <= maxTileX; tileGridX++)
            {
                // Wraps tile columns around the antimeridian so out-of-range columns fetch real
                // tiles. Drawing still uses the unwrapped column so the tile lands at the right
                // screen offset.
                int wrappedTileX = WrapTileIndex(tileGridX, (int)numTiles);

                for (int tileGridY = minTileY; tileGridY <= maxTileY; tileGridY++)
                {
                    // Rows do not wrap: anything above the top or below the bottom of the world is
                    // left as the grey background.
                    if (tileGridY < 0 || tileGridY >= numTiles) continue;

                    SKBitmap? tile = await mapRepo.GetTile(wrappedTileX, tileGridY, zoomLevel);

                    // A missing tile leaves its square as the background colour instead of failing
                    // the map.
                    if (tile is null) continue;

                    float drawX = (float)(tileGridX * TileSize - topLeftPixelX);
                    float drawY = (float)(tileGridY * TileSize - topLeftPixelY);

                    SKRect tileRect = new SKRect(
                        drawX,
                        drawY,
                        drawX + (float)TileSize,
                        drawY + (float)TileSize);

                    mapCanvas.DrawBitmap(tile, tileRect);
                }
            }

            DrawMapMarkers(
                mapCanvas,
                models,
                zoomLevel,
                mapWidthPx,
                mapHeightPx,
                centerPixelX,
                centerPixelY,
                topLeftPixelX,
                topLeftPixelY,
                worldSize,
                transformer);

            if (currentModel is not null)
            {
                var (mercX, mercY) = transformer.Transform(currentModel.UTM_X, currentModel.UTM_Y);
                DrawMapMarkerWebMercator(
                    mapCanvas,
                    mercX,
                    mercY,
                    zoomLevel,
                    mapWidthPx,
                    mapHeightPx,
                    centerPixelX,
                    centerPixelY,
                    topLeftPixelX,
                    topLeftPixelY,
                    worldSize);
            }

            SKRect mapRect = new(40, currentCursorHeight, 40 + pdfMapWidth, currentCursorHeight + pdfMapHeight);
            // Scales the pixel bitmap into the page-unit rectangle, matching the width and height
            // that were used to size it.
            _canvas.DrawBitmap(mapBitmap, mapRect, null);
            _canvas.DrawRect(mapRect, BorderColor);

            currentCursorHeight += pdfMapHeight + 16;
        }

        /// <summary>
        /// Projects a latitude/longitude point rather than Web Mercator metres. Unlike
        /// DrawMapMarkers it applies no viewport culling, so off-map points simply draw outside the
        /// bitmap bounds.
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
            if (!TryProjectToMap(
                    lat,
                    lon,
                    zoom,
                    centerPixelX,
                    centerPixelY,
                    topLeftPixelX,
                    topLeftPixelY,
                    worldSize,
                    out float px,
                    out float py))
                return;

            using SKPaint border = new()
            {
                Color = SKColors.White,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            using SKPaint fill = new()
            {
                Color = SKColors.Red,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            DrawMarker(canvas, px, py, border, fill, 10.5f, 6.75f);
        }

        /// <summary>
        /// Draws the large red current-station marker from Web Mercator metres. It uses the same
        /// projection as DrawMapMarkers so both marker kinds line up.
        /// </summary>
        private static void DrawMapMarkerWebMercator(
            SKCanvas canvas,
            double mercatorX,
            double mercatorY,
            int zoom,
            int width,
            int height,
            double centerPixelX,
            double centerPixelY,
            double topLeftPixelX,
            double topLeftPixelY,
            double worldSize)
        {
            if (!TryProjectWebMercatorToMap(
                    mercatorX,
                    mercatorY,
                    zoom,
                    centerPixelX,
                    centerPixelY,
                    topLeftPixelX,
                    topLeftPixelY,
                    worldSize,
                    out float px,
                    out float py))
                return;

            using SKPaint border = new()
            {
                Color = SKColors.White,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            using SKPaint fill = new()
            {
                Color = SKColors.Red,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            DrawMarker(canvas, px, py, border, fill, 10.5f, 6.75f);
        }

        private static void DrawMapMarkers(
            SKCanvas canvas,
            ICollection<ExportModel> models,
            int zoom,
            int width,
            int height,
            double centerPixelX,
            double centerPixelY,
            double topLeftPixelX,
            double topLeftPixelY,
            double worldSize,
            CoordinateTransform transformer)
        {
            // Skips paint creation and the loop entirely when there are no models.
            if (models.Count == 0) return;

            using SKPaint border = new()
            {
                Color = SKColors.White,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            using SKPaint fill = new()
            {
                Color = SKColors.Yellow,
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            foreach (ExportModel model in models)
            {
                var (mercX, mercY) = transformer.Transform(model.UTM_X, model.UTM_Y);

                bool visible = TryProjectWebMercatorToMap(
                    mercX,
                    mercY,
                    zoom,
                    centerPixelX,
                    centerPixelY,
                    topLeftPixelX,
                    topLeftPixelY,
                    worldSize,
                    out float px,
                    out float py);

                // Culls points more than 10 px outside the bitmap, a margin that still lets the 6
                // px outer ring of an edge marker show.
                if (!visible || px < -10 || px > width + 10 || py < -10 || py > height + 10)
                    continue;

                DrawMarker(canvas, px, py, border, fill, 6.0f, 3.75f);
            }
        }

        /// <summary>
        /// Draws the outline circle first and the smaller fill over it, leaving a ring of width
        /// outlineRadius − fillRadius.
        /// </summary>
        private static void DrawMarker(SKCanvas canvas, float x, float y, SKPaint outline, SKPaint fill, float outlineRadius, float fillRadius)
        {
            canvas.DrawCircle(x, y, outlineRadius, outline);
            canvas.DrawCircle(x, y, fillRadius, fill);
        }

        /// <summary>
        /// Maps invalid display values to NaN so CalculateLogAxisBounds can filter them out instead
        /// of taking the log of zero or a negative number.
        /// </summary>
        private static double ToPlotValue(double resistivity, TEMImage.Shared.Types.ModelUnit modelUnit)
        {
            double plotValue = TEMImage.Shared.Calculations.ModelUnitConversion.ToDisplay(resistivity, modelUnit);
            return plotValue <= 0 || !double.IsFinite(plotValue) ? double.NaN : plotValue;
        }

        /// <summary>
        /// Snaps to whole decades. Values 3.2..450 give log10 of 0.51 and 2.65, which floor and
        /// ceil to 0 and 3, so the axis runs 1..1000. If every value is invalid, the fallback
        /// 0.001..1000 is converted to the display unit.
        /// </summary>
        private static (double Min, double Max) CalculateLogAxisBounds(IEnumerable<double> displayValues, TEMImage.Shared.Types.ModelUnit modelUnit)
        {
            List<double> valid = displayValues.Where(v => v > 0 && double.IsFinite(v)).ToList();
            if (valid.Count == 0) return TEMImage.Shared.Calculations.ModelUnitConversion.ToDisplayRange(0.001, 1000, modelUnit);

            // Power-of-10 decade bounds so log-axis tick marks read 1, 10, 100, ...
            double min = Math.Pow(10, Math.Floor(Math.Log10(valid.Min())));
            double max = Math.Pow(10, Math.Ceiling(Math.Log10(valid.Max())));

            // Equal bounds happen when every value is an exact power of ten and all are the same,
            // e.g. all 100. Widening by a decade to 100..1000 keeps the axis range non-empty.
            if (max <= min) max = min * 10;

            return (min, max);
        }

        /// <summary>
        /// Picks the plot bottom: DOI 50 gives 60 (20% headroom). Otherwise the last positive depth
        /// is used, otherwise 10.
        /// </summary>
        private static double CalculateDepthBound(ExportModel model)
        {
            if (model.Doi > 0) return model.Doi * 1.2;
            if (model.Depths is not null && model.Depths.Count > 0 && model.Depths.Last() > 0)
                return model.Depths.Last();
            return 10;
        }

        /// <summary>
        /// Needs at least one model, because Max and Min throw on an empty list. Returns the
        /// bounding-box centre in Web Mercator metres and a zoom clamped to 0..maxZoom.
        /// </summary>
        private static (double ModelX, double ModelY, int Zoom) CalculateCenterCoordsAndZoom(ICollection<ExportModel> models, CoordinateTransform transformer, int viewportWidth, int viewportHeight, int maxZoom = 19)
        {
            List<(double X, double Y)> mercatorCoords = models.Select(m => transformer.Transform(m.UTM_X, m.UTM_Y)).ToList();

            double maxX = mercatorCoords.Max(m => m.X);
            double maxY = mercatorCoords.Max(m => m.Y);
            double minX = mercatorCoords.Min(m => m.X);
            double minY = mercatorCoords.Min(m => m.Y);

            double initialResolution = 156543.03392804097;

            double widthMeters = maxX - minX;
            double heightMeters = maxY - minY;

            // Picks the largest zoom at which the span fits the viewport. A 1000 px viewport over
            // 1000 m gives log2(1000 × 156543.03 / 1000) ≈ 17.26, which floors to 17. The tighter
            // of the two axes wins.
            double zoomX = Math.Log(viewportWidth * initialResolution / widthMeters, 2);
            double zoomY = Math.Log(viewportHeight * initialResolution / heightMeters, 2);

            int calculatedZoom = (int)Math.Floor(Math.Min(zoomX, zoomY));
            calculatedZoom = Math.Max(0, Math.Min(maxZoom, calculatedZoom));

            // A zero span divides to infinity above. If either span is zero the zoom is forced to
            // maxZoom whatever the other span is; this covers a single station, where both spans
            // are zero.
            if (widthMeters == 0 || heightMeters == 0)
            {
                calculatedZoom = maxZoom;
            }

            return ((maxX + minX) / 2.0, (maxY + minY) / 2.0, calculatedZoom);
        }

        /// <summary>
        /// Standard slippy-map projection from degrees to world pixels. Longitude 0 gives xTile = n
        /// / 2, the horizontal middle of the world.
        /// </summary>
        private static (double PixelX, double PixelY) ToWorldPixel(double lat, double lon, int zoom)
        {
            double n = Math.Pow(2, zoom);
            // Clamps latitude so tan and 1/cos stay finite near the poles and y stays within the
            // square world.
            double latClamped = Math.Max(-85.05112878, Math.Min(85.05112878, lat));
            double latRad = latClamped * Math.PI / 180.0;

            double xTile = ((lon + 180.0) / 360.0) * n;
            double yTile = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n;

            return (xTile * TileSize, yTile * TileSize);
        }

        private static (double PixelX, double PixelY) WebMercatorToWorldPixel(double mercatorX, double mercatorY, int zoom)
        {
            double n = Math.Pow(2, zoom);
            // Maps x and y from the range ±20037508.34 metres onto 0..1, flipping y so north is at
            // the top. Multiplying by 2^zoom × 256 then gives world pixels.
            double xNorm = (mercatorX + 20037508.34) / 40075016.68;
            double yNorm = (20037508.34 - mercatorY) / 40075016.68;

            double pixelX = xNorm * n * TileSize;
            double pixelY = yNorm * n * TileSize;

            return (pixelX, pixelY);
        }

        /// <summary>
        /// Gives a non-negative remainder: C# % keeps the dividend's sign, so -1 with modulo 4
        /// yields -1, which becomes 3.
        /// </summary>
        private static int WrapTileIndex(int value, int modulo)
        {
            int result = value % modulo;
            return result < 0 ? result + modulo : result;
        }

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
                return false;

            var (markerX, markerY) = ToWorldPixel(lat, lon, zoom);

            // Moves the marker to the copy of the world nearest the centre so points across the
            // antimeridian draw beside the view and not a world-width away.
            markerX = WrapWorldPixelNearCenter(markerX, centerPixelX, worldSize);

            px = (float)(markerX - topLeftPixelX);
            py = (float)(markerY - topLeftPixelY);

            return true;
        }

        private static bool TryProjectWebMercatorToMap(
            double mercatorX,
            double mercatorY,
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

            // Rejects non-finite input, which is what a failed coordinate transform would give
            // here. Finite points are always reported as projected, even if they land off the
            // bitmap.
            if (!double.IsFinite(mercatorX) || !double.IsFinite(mercatorY))
                return false;

            var (markerX, markerY) = WebMercatorToWorldPixel(mercatorX, mercatorY, zoom);

            markerX = WrapWorldPixelNearCenter(markerX, centerPixelX, worldSize);

            px = (float)(markerX - topLeftPixelX);
            py = (float)(markerY - topLeftPixelY);

            return true;
        }

        /// <summary>
        /// Shifts x by one world width when it is more than half a world from the centre. With
        /// worldSize 1024 and centre 50, x = 1000 has delta 950 &gt; 512 and becomes −24.
        /// </summary>
        private static double WrapWorldPixelNearCenter(double worldX, double centerPixelX, double worldSize)
        {
            double deltaX = worldX - centerPixelX;

            if (deltaX > worldSize / 2.0)
                return worldX - worldSize;

            if (deltaX < -worldSize / 2.0)
                return worldX + worldSize;

            return worldX;
        }

        private static bool IsValidLatLon(double lat, double lon)
        {
            if (!double.IsFinite(lat) || !double.IsFinite(lon))
                return false;

            if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
                return false;

            // Treats exactly (0, 0) as unset, so a station at that point is never marked.
            if (lat == 0 && lon == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Converts the station from the EPSG system to geographic coordinates for display. The
        /// transform returns x then y, so the pair comes back as longitude then latitude.
        /// </summary>
        internal static List<string> BuildInfoLines(ExportModel model, string inversionName, int epsg)
        {
            var transformer = new CoordinateTransform(
                CoordinateTransform.EPSG(epsg),
                CoordinateTransform.LatLng);

            var (longitude, latitude) = transformer.Transform(model.UTM_X, model.UTM_Y);

            return
            [
                $"Line: {model.LineNumber}",
                $"Station ID: {model.StationNumber}",
                "Inversion: " + inversionName,
                "Data Fit: " + ExportFormatter.Double(model.Datafit, "F2"),
                "DOI: " + ExportFormatter.Double(model.Doi, "F1") + " m",
                "Latitude: " + ExportFormatter.Double(latitude, "F6"),
                "Longitude: " + ExportFormatter.Double(longitude, "F6")
            ];
        }

        /// <summary>
        /// Disposes the canvas passed to the constructor, so the caller must not use it after
        /// disposing this object.
        /// </summary>
        public void Dispose()
        {
            BorderColor.Dispose();
            _canvas.Dispose();
        }
    }
}

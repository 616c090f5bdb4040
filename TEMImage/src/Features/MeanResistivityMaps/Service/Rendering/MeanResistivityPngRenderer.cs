using Mapsui;
using Microsoft.Extensions.Logging;
using OxyPlot;
using SkiaSharp;
using ProjNetCoordinateSystem = ProjNet.CoordinateSystems.CoordinateSystem;
using ProjNetCoordinateTransform = TEMImage.Shared.Calculations.CoordinateTransform;
using TEMImage.Lang;
using TEMImage.Shared.Calculations;
using ColorPaletteFactory = TEMImage.Shared.UI.ColorScale.PaletteFactory;
using TEMImage.Shared.Types;

namespace TEMImage.Features.MeanResistivityMaps.Service.Rendering;

/// <summary>
/// Renders a 2D <c>log10(resistivity)</c> grid through the user's (possibly flipped)
/// OxyPalette, producing a PNG and the MRect the heatmap layer lands in on the map.
/// </summary>
public sealed class MeanResistivityPngRenderer
{
    private readonly ILogger<MeanResistivityPngRenderer> _logger;
    /// <summary>
    /// The heatmap bitmap is oversampled relative to the coarse grid so modest zoom / high-DPI
    /// does not need a re-render; each axis is capped at <see cref="HeatmapDisplayMaxDimension"/>.
    /// </summary>
    private const double HeatmapDisplayOversampleFactor = 5.0;
    private const int HeatmapDisplayMaxDimension = 4096;

    public MeanResistivityPngRenderer(ILogger<MeanResistivityPngRenderer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds the palette for the given min/max via the shared ColorScale palette factory.
    /// </summary>
    public OxyPalette BuildPalette(
        double min,
        double max,
        ColorMapKind selectedColorMap,
        bool isColorMapFlipped,
        bool useDiscreteColorBands)
    {
        return ColorPaletteFactory.CreateDisplayPalette(min, max, selectedColorMap, isColorMapFlipped, useDiscreteColorBands);
    }

    /// <summary>
    /// Rasterises <paramref name="grid"/> (first index runs from <paramref name="minX"/> to
    /// <paramref name="maxX"/>, second index from <paramref name="minY"/> to
    /// <paramref name="maxY"/>, in the units of <paramref name="epsg"/>) into a PNG in
    /// <paramref name="outputEpsg"/> (EPSG:3857 by default): each display pixel is
    /// inverse-transformed to its native coordinate, sampled from the grid and mapped through
    /// <paramref name="palette"/>/<paramref name="minValue"/>/<paramref name="maxValue"/>.
    /// PNG size is ~5× the native grid (with <c>4096</c> per-axis cap); a non-positive
    /// <paramref name="desiredResMeters"/> keeps the native grid size.
    /// Regions with no data (NaN, or outside the grid) are left fully transparent.
    /// The returned <paramref name="rasterExtent"/> is the box the placed image spans,
    /// ready to hand to <c>ImageryLayer</c>.
    /// </summary>
    public bool TryRenderGridToPng(
        double[,] grid,
        OxyPalette palette,
        double minValue,
        double maxValue,
        double minX,
        double minY,
        double maxX,
        double maxY,
        int epsg,
        double desiredResMeters,
        out byte[] pngBytes,
        out MRect rasterExtent,
        out string errorMessage,
        int outputEpsg = 3857,
        ModelUnit displayUnit = ModelUnit.Resistivity)
    {
        // Non-finite corners come from projections that fail outside their valid area. Zero width
        // or height comes from a collapsed transform.
        bool IsValidExtent(MRect nx) =>
            double.IsFinite(nx.MinX)
            && double.IsFinite(nx.MaxX)
            && double.IsFinite(nx.MinY)
            && double.IsFinite(nx.MaxY)
            && nx.Width > 0
            && nx.Height > 0;

        // Outputs are assigned before any early return, so every failure path hands back an empty
        // PNG and a zero rect.
        pngBytes = [];
        rasterExtent = new MRect(0, 0, 0, 0);
        errorMessage = string.Empty;

        if (grid == null || grid.Length == 0)
        {
            errorMessage = Resources.Error_HeatmapGridEmpty;
            return false;
        }
        // Zero or negative codes cannot be resolved as a source coordinate system, so they are
        // rejected before any transform is built.
        if (epsg <= 0)
        {
            errorMessage = Resources.Error_HeatmapNoEpsg;
            return false;
        }

        int gridNx = grid.GetLength(0);
        int gridNy = grid.GetLength(1);
        if (gridNx <= 0 || gridNy <= 0)
        {
            errorMessage = Resources.Error_HeatmapInvalidDimensions;
            return false;
        }

        var (displayWidth, displayHeight) = ComputeDisplayBitmapDimensions(gridNx, gridNy, desiredResMeters);
        // SKBitmap needs each axis to be at least 1.
        displayWidth = Math.Max(1, displayWidth);
        displayHeight = Math.Max(1, displayHeight);

        double stepX = gridNx > 1 ? (maxX - minX) / (gridNx - 1) : 0.0;
        double stepY = gridNy > 1 ? (maxY - minY) / (gridNy - 1) : 0.0;
        // Single-sample axes use a unit step in native units, only to give the cell a half-unit
        // margin on each side.
        double fallbackStepX = stepX != 0 ? stepX : 1.0;
        double fallbackStepY = stepY != 0 ? stepY : 1.0;

        // Native grid cell bounds in the overlay's own CRS: expand half a step past first/last samples (or a unit step when there is only one sample).
        double nativeMinX = minX - 0.5 * fallbackStepX;
        double nativeMaxX = maxX + 0.5 * fallbackStepX;
        double nativeMinY = minY - 0.5 * fallbackStepY;
        double nativeMaxY = maxY + 0.5 * fallbackStepY;

        try
        {
            // The overlay's own EPSG is the source frame; EPSG:3857 maps to Web Mercator,
            // any other output code is resolved as its own coordinate system.
            ProjNetCoordinateSystem mapCrs = outputEpsg == 3857
                ? ProjNetCoordinateTransform.WebMercator
                : ProjNetCoordinateTransform.EPSG(outputEpsg);
            // Only the four corners go forward; each pixel goes through the inverse, so pixels
            // with no native counterpart come out transparent instead of leaving holes.
            var forward = new ProjNetCoordinateTransform(ProjNetCoordinateTransform.EPSG(epsg), mapCrs);
            var inverse = new ProjNetCoordinateTransform(mapCrs, ProjNetCoordinateTransform.EPSG(epsg));

            // Project the 4 corners, take min/max in map CRS.
            (double x0, double y0) = forward.Transform(nativeMinX, nativeMinY);
            (double x1, double y1) = forward.Transform(nativeMaxX, nativeMinY);
            (double x2, double y2) = forward.Transform(nativeMinX, nativeMaxY);
            (double x3, double y3) = forward.Transform(nativeMaxX, nativeMaxY);

            // Taking min/max over all four corners gives the bounding box of a footprint that may
            // be rotated or curved after reprojection.
            double outMinX = Math.Min(Math.Min(x0, x1), Math.Min(x2, x3));
            double outMaxX = Math.Max(Math.Max(x0, x1), Math.Max(x2, x3));
            double outMinY = Math.Min(Math.Min(y0, y1), Math.Min(y2, y3));
            double outMaxY = Math.Max(Math.Max(y0, y1), Math.Max(y2, y3));

            double extentW = outMaxX - outMinX;
            double extentH = outMaxY - outMinY;

            // Pixel centres are spread evenly from outMin to outMax inclusive. For example, an
            // extent 1000 wide at 101 pixels gives a step of 10.
            double outStepX = displayWidth > 1 ? extentW / (displayWidth - 1) : 1.0;
            double outStepY = displayHeight > 1 ? extentH / (displayHeight - 1) : 1.0;
            // A collapsed extent would give a zero step and a zero-width rect. Falling back to 1
            // map unit keeps the rect non-empty.
            if (Math.Abs(outStepX) < 1e-9)
            {
                outStepX = 1.0;
            }

            if (Math.Abs(outStepY) < 1e-9)
            {
                outStepY = 1.0;
            }

            // Widen by half a pixel so the image edges sit on pixel borders and the centres land
            // on outMin/outMax. In the same example the image spans −5 to 1005.
            double finalMinX = outMinX - 0.5 * outStepX;
            double finalMaxX = outMaxX + 0.5 * outStepX;
            double finalMinY = outMinY - 0.5 * outStepY;
            double finalMaxY = outMaxY + 0.5 * outStepY;

            rasterExtent = new MRect(finalMinX, finalMinY, finalMaxX, finalMaxY);

            // Defensive guard: a transformed corner that is non-finite or a non-positive span
            // would hand a degenerate rect to the imagery layer, so fail with a specific message.
            if (!IsValidExtent(rasterExtent))
            {
                errorMessage =
                    $"Bad extent after EPSG:{epsg}->EPSG:{outputEpsg} transform: {rasterExtent}.";
                return false;
            }

            // For each output pixel center, inverse-transform into native CRS and sample the source grid.
            var colors = palette.Colors.Select(c => new SKColor(c.R, c.G, c.B, c.A)).ToArray();

            // Bgra8888 fixes the byte order written below: blue, green, red, alpha at offsets 0 to
            // 3.
            using var bitmap = new SKBitmap(new SKImageInfo(displayWidth, displayHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            var pixelSpan = bitmap.GetPixelSpan();
            // A zero or tiny range would divide by zero. With the floor applied, every value falls
            // at or beyond an end and clamps to the first or last colour.
            double norm = Math.Abs(maxValue - minValue);
            if (norm < 1e-9) { norm = 1e-9; }

            // Sampling uses the unwidened out* span so pixel centres line up with the step used
            // for rasterExtent.
            double mapSpanX = outMaxX - outMinX;
            double mapSpanY = outMaxY - outMinY;
            int rowStride = displayWidth * 4;
            for (int py = 0; py < displayHeight; py++)
            {
                double my = displayHeight > 1
                    ? outMinY + mapSpanY * py / (displayHeight - 1)
                    : 0.5 * (outMinY + outMaxY);
                // Pixel row py = 0 holds outMinY, but bitmap rows run top-down, so rows are
                // written bottom-up to keep north at the top of the PNG.
                int rowStart = (displayHeight - 1 - py) * rowStride;

                for (int px = 0; px < displayWidth; px++)
                {
                    double mx = displayWidth > 1
                        ? outMinX + mapSpanX * px / (displayWidth - 1)
                        : 0.5 * (outMinX + outMaxX);

                    (double nativeX, double nativeY) = inverse.Transform(mx, my);

                    double value = SampleGridBilinear(grid, minX, minY, stepX, stepY, nativeX, nativeY);

                    int idx = rowStart + px * 4; // BGRA byte order on SkiaSharp output.
                    if (double.IsNaN(value))
                    {
                        // All four bytes are zeroed so the pixel is fully transparent under
                        // premultiplied alpha.
                        pixelSpan[idx] = 0;
                        pixelSpan[idx + 1] = 0;
                        pixelSpan[idx + 2] = 0;
                        pixelSpan[idx + 3] = 0;
                        continue;
                    }

                    // minValue/maxValue are in display units while the grid holds raw log10 values,
                    // so each sample is converted to the display unit before normalization.
                    double displayValue = ModelUnitConversion.Log10ToDisplay(value, displayUnit);
                    // The range is taken as |max − min|, so swapped bounds do not flip the
                    // direction of t.
                    double t = (displayValue - minValue) / norm;
                    t = Math.Clamp(t, 0.0, 1.0);
                    // Colours are picked by nearest palette entry, not blended. For example, 256
                    // colours at t = 0.5 give Math.Round(127.5) = 128.
                    int paletteIdx = (int)Math.Round(t * (colors.Length - 1));
                    paletteIdx = Math.Clamp(paletteIdx, 0, colors.Length - 1);

                    SKColor styleColor = colors[paletteIdx];
                    pixelSpan[idx] = styleColor.Blue;
                    pixelSpan[idx + 1] = styleColor.Green;
                    pixelSpan[idx + 2] = styleColor.Red;
                    pixelSpan[idx + 3] = styleColor.Alpha;
                }
            }

            using var skImage = SKImage.FromBitmap(bitmap);
            using var data = skImage.Encode(SKEncodedImageFormat.Png, 100);

            pngBytes = data.ToArray();
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(
                exception,
                "Rendering a {Nx}x{Ny} resistivity grid from EPSG {Epsg} to EPSG {OutputEpsg} failed",
                gridNx,
                gridNy,
                epsg,
                outputEpsg);
            errorMessage = string.Format(Resources.Error_HeatmapWarpFailed, exception.Message);
            pngBytes = [];
            rasterExtent = new MRect(0, 0, 0, 0);
            return false;
        }
    }

    /// <summary>
    /// Pick a bitmap size larger than the source grid (each axis) so the heatmap stays
    /// detailed at zoom / on screen. A non-positive <paramref name="desiredResMeters"/> keeps
    /// the native size; see <see cref="HeatmapDisplayOversampleFactor"/> and <see cref="HeatmapDisplayMaxDimension"/>.
    /// </summary>
    private static (int Nx, int Ny) ComputeDisplayBitmapDimensions(
        int gridNx,
        int gridNy,
        double desiredResMeters)
    {
        if (desiredResMeters <= 0.0)
        {
            return (gridNx, gridNy);
        }

        return (OversampleDimension(gridNx), OversampleDimension(gridNy));
    }

    /// <summary>
    /// For native dimension <c>N</c> (samples at indices <c>0..N-1</c>), new dimension
    /// <c>S × (N − 1) + 1</c> (capped at <see cref="HeatmapDisplayMaxDimension"/>) places
    /// ~S new columns/rows between each adjacent native pair.
    /// </summary>
    private static int OversampleDimension(int baseDim)
    {
        if (baseDim <= 1)
        {
            // An axis of 0 or 1 sample cannot be interpolated, so it stays at 1 pixel.
            return Math.Max(1, baseDim);
        }

        // Grids already at or above the cap keep their native size and are never shrunk to 4096.
        if (baseDim >= HeatmapDisplayMaxDimension)
        {
            return baseDim;
        }

        // S × (N − 1) + 1 keeps the first and last samples on pixel centres. For example, N = 11
        // with S = 5 gives ceil(10 × 5) + 1 = 51, then the 4096 cap applies.
        double raw = Math.Ceiling((baseDim - 1) * HeatmapDisplayOversampleFactor) + 1;
        raw = Math.Min(raw, HeatmapDisplayMaxDimension);
        return (int)Math.Max(2, raw);
    }

    private static double SampleGridBilinear(
        double[,] grid,
        double minX,
        double minY,
        double stepX,
        double stepY,
        double x,
        double y)
    {
        int nx = grid.GetLength(0);
        int ny = grid.GetLength(1);
        if (nx == 0 || ny == 0)
        {
            return double.NaN;
        }

        // A 1×1 grid returns its single value for every pixel, since there is no step to locate a
        // position with.
        if (nx == 1 && ny == 1)
        {
            return grid[0, 0];
        }

        // A zero step means the axis has a single sample, so every coordinate maps to index 0 on
        // that axis.
        double fx = stepX != 0 ? (x - minX) / stepX : 0.0;
        double fy = stepY != 0 ? (y - minY) / stepY : 0.0;
        const double eps = 1e-6;
        // The small eps lets pixel centres that land a rounding error past the first or last
        // sample still be sampled. Anything further outside is NaN, which renders transparent.
        if (fx < -eps || fy < -eps || fx > nx - 1 + eps || fy > ny - 1 + eps)
        {
            return double.NaN;
        }

        // Clamping after the tolerance check keeps ix0/iy0 inside the array when fx lands just
        // below 0 or just above nx − 1.
        fx = Math.Clamp(fx, 0.0, nx - 1);
        fy = Math.Clamp(fy, 0.0, ny - 1);

        int ix0 = (int)Math.Floor(fx);
        int iy0 = (int)Math.Floor(fy);
        int ix1 = Math.Min(ix0 + 1, nx - 1);
        int iy1 = Math.Min(iy0 + 1, ny - 1);
        double frac_x = fx - ix0;
        double frac_y = fy - iy0;

        double v00 = grid[ix0, iy0];
        double v10 = grid[ix1, iy0];
        double v01 = grid[ix0, iy1];
        double v11 = grid[ix1, iy1];

        // On the last row or column both neighbour indices coincide, so the blend reduces to a
        // single value or to a 1D blend along the other axis.
        if (ix0 == ix1 && iy0 == iy1)
        {
            return v00;
        }

        if (ix0 == ix1)
        {
            // The 1D blends skip a NaN end and use the other value. They return NaN only when both
            // ends are NaN.
            if (double.IsNaN(v00) && double.IsNaN(v01))
            {
                return double.NaN;
            }

            if (double.IsNaN(v00))
            {
                return v01;
            }

            if (double.IsNaN(v01))
            {
                return v00;
            }

            return v00 * (1.0 - frac_y) + v01 * frac_y;
        }

        if (iy0 == iy1)
        {
            if (double.IsNaN(v00) && double.IsNaN(v10))
            {
                return double.NaN;
            }

            if (double.IsNaN(v00))
            {
                return v10;
            }

            if (double.IsNaN(v10))
            {
                return v00;
            }

            return v00 * (1.0 - frac_x) + v10 * frac_x;
        }

        bool nan00 = double.IsNaN(v00);
        bool nan10 = double.IsNaN(v10);
        bool nan01 = double.IsNaN(v01);
        bool nan11 = double.IsNaN(v11);

        if (!nan00 && !nan10 && !nan01 && !nan11)
        {
            double r0 = v00 * (1.0 - frac_x) + v10 * frac_x;
            double r1 = v01 * (1.0 - frac_x) + v11 * frac_x;
            return r0 * (1.0 - frac_y) + r1 * frac_y;
        }

        // Fallback when any of the four corners is NaN: take the nearest non-NaN corner by squared
        // distance, not a blend, so a no-data cell never pulls neighbouring values toward NaN. It
        // returns NaN only when all four corners are NaN.
        double bestVal = double.NaN;
        double bestDist = double.PositiveInfinity;
        void Consider(double val, double dx, double dy)
        {
            if (double.IsNaN(val))
            {
                return;
            }

            double d = dx * dx + dy * dy;
            if (d < bestDist)
            {
                bestDist = d;
                bestVal = val;
            }
        }

        Consider(v00, frac_x, frac_y);
        Consider(v10, 1.0 - frac_x, frac_y);
        Consider(v01, frac_x, 1.0 - frac_y);
        Consider(v11, 1.0 - frac_x, 1.0 - frac_y);
        return bestVal;
    }
}

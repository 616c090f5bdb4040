using OSGeo.GDAL;
using System.IO;

namespace TEMImager.Services;

/// <summary>Loads DEM rasters through GDAL and samples elevations from them.</summary>
public sealed class DemService : IDemService
{
    private static readonly object _initLock = new();
    private static readonly object _bandReadLock = new();
    private static bool _gdalConfigured;

    /// <summary>
    /// Ensures GDAL native drivers are registered for this process.
    /// </summary>
    private static void EnsureGdalInit()
    {
        // Double-checked flag: the unlocked read skips the lock once registration is done, and the
        // second check inside the lock stops a racing thread from registering twice.
        if (_gdalConfigured) return;
        lock (_initLock)
        {
            if (_gdalConfigured) return;
            Gdal.AllRegister();
            _gdalConfigured = true;
        }
    }

    /// <summary>
    /// Opens a DEM via <see cref="Gdal.Open(string, Access)"/> read-only and inspects raster metadata and band statistics.
    /// </summary>
    public async Task<DemHandle> LoadAsync(string filePath, IProgress<DemLoadProgress>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Path required", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("DEM file not found", filePath);

        EnsureGdalInit();

        progress?.Report(new DemLoadProgress("Opening DEM"));

        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            Dataset? ds = Gdal.Open(filePath, Access.GA_ReadOnly)
                          ?? throw new InvalidOperationException("Failed to open DEM");

            Band? band = ds.GetRasterBand(1) ?? throw new InvalidOperationException("DEM first band missing");

            // NoData handling: value is taken from the band when it declares one.
            band.GetNoDataValue(out double noData, out int hasNoData);
            // A band without a declared NoData value leaves this null, and then no sample is ever
            // treated as missing.
            double? noDataVal = hasNoData == 1 ? noData : null;

            band.GetStatistics(0, 1, out double min, out double max, out double mean, out double stdDev);
            // When the first statistics call yields NaN bounds it is repeated once with the same
            // arguments; NaN that remains becomes a null statistic on the handle.
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                band.GetStatistics(0, 1, out min, out max, out mean, out stdDev);
            }

            band.GetScale(out double scale, out int hasScale);
            // A missing scale or offset is normalised to identity (scale 1, offset 0), so an
            // absent and a neutral value are stored the same way, as null.
            if (hasScale == 0) scale = 1.0;
            band.GetOffset(out double dbOffset, out int hasOffset);
            if (hasOffset == 0) dbOffset = 0.0;

            var geot = new double[6];
            ds.GetGeoTransform(geot);

            int width = ds.RasterXSize;
            int height = ds.RasterYSize;

            progress?.Report(new DemLoadProgress($"Size {width}x{height}"));

            // Large DEMs are sampled per query via GDAL.ReadRaster to avoid loading the whole grid.
            const long maxInMemorySamples = 50L * 1000 * 1000;
            long samples = (long)width * height;

            float[]? raster = null;
            DemHandle handle;
            // Grids up to 50,000,000 cells are copied into memory, about 200 MB of floats; for
            // example 8000x6000 = 48,000,000 cells is loaded, while 8000x7000 stays on disk.
            if (samples <= maxInMemorySamples)
            {
                progress?.Report(new DemLoadProgress("Reading raster into memory", 0));
                raster = new float[samples];
                band.ReadRaster(0, 0, width, height, raster, width, height, 0, 0);
                progress?.Report(new DemLoadProgress("Raster loaded", 100));
                handle = new DemHandle
                {
                    Width = width,
                    Height = height,
                    OriginX = geot[0],
                    OriginY = geot[3],
                    PixelWidth = geot[1],
                    PixelHeight = geot[5],
                    NoDataValue = noDataVal,
                    SpatialRefWkt = ds.GetProjectionRef(),
                    GeoTransform = (double[])geot.Clone(),
                    RasterData = raster,
                    Dataset = null,
                    Min = double.IsNaN(min) ? null : min,
                    Max = double.IsNaN(max) ? null : max,
                    Mean = double.IsNaN(mean) ? null : mean,
                    StdDev = double.IsNaN(stdDev) ? null : stdDev,
                    Scale = Math.Abs(scale - 1) > 1e-12 ? scale : null,
                    Offset = Math.Abs(dbOffset) > 1e-12 ? dbOffset : null
                };
            }
            else
            {
                // Large-grid-safe handle: raster stays on disk; interpolation uses ReadRaster per query.
                progress?.Report(new DemLoadProgress("Large DEM – on-demand sampling"));
                // In this branch the handle owns the open dataset, and disposing the handle closes
                // it.
                handle = new DemHandle
                {
                    Width = width,
                    Height = height,
                    OriginX = geot[0],
                    OriginY = geot[3],
                    PixelWidth = geot[1],
                    PixelHeight = geot[5],
                    NoDataValue = noDataVal,
                    SpatialRefWkt = ds.GetProjectionRef(),
                    GeoTransform = (double[])geot.Clone(),
                    RasterData = null,
                    Dataset = ds,
                    Min = double.IsNaN(min) ? null : min,
                    Max = double.IsNaN(max) ? null : max,
                    Mean = double.IsNaN(mean) ? null : mean,
                    StdDev = double.IsNaN(stdDev) ? null : stdDev,
                    Scale = Math.Abs(scale - 1) > 1e-12 ? scale : null,
                    Offset = Math.Abs(dbOffset) > 1e-12 ? dbOffset : null
                };
            }

            // The in-memory copy no longer needs the GDAL dataset.
            if (samples <= maxInMemorySamples)
            {
                // Disposed only in the in-memory branch; the large-grid handle still reads through
                // this dataset.
                ds.Dispose();
            }

            return handle;
        }, ct);
    }

    /// <summary>
    /// Samples elevation at a UTM coordinate using the dataset geotransform and bilinear interpolation.
    /// </summary>
    public double? SampleElevation(DemHandle h, double utmX, double utmY)
    {
        double gx;
        double gy;

        // Inverts the affine geotransform, including rotation terms, to get fractional pixel
        // coordinates. For a north-up grid with origin (500000, 4200000), 10 m pixels and gt[5] =
        // -10, the point (500025, 4199985) maps to gx = 2.5, gy = 1.5.
        if (h.GeoTransform is { Length: 6 } gt)
        {
            var forward = h.GeoTransform!;
            double det = forward[1] * forward[5] - forward[2] * forward[4];
            // A singular transform has no inverse, so no pixel position can be found.
            if (Math.Abs(det) < 1e-15) return null;

            double invDet = 1.0 / det;
            double tx = utmX - forward[0];
            double ty = utmY - forward[3];

            gx = (forward[5] * tx - forward[2] * ty) * invDet;
            gy = (-forward[4] * tx + forward[1] * ty) * invDet;
        }
        else
        {
            // Axis-aligned fallback when no full geotransform is available.
            gx = (utmX - h.OriginX) / h.PixelWidth;
            gy = (utmY - h.OriginY) / h.PixelHeight;
        }

        if (double.IsNaN(gx) || double.IsNaN(gy)) return null;
        // Upper bounds are Width-1 and Height-1 because interpolation also reads the x0+1 and y0+1
        // neighbours; points in the last row or column therefore return null.
        if (gx < 0 || gy < 0 || gx >= h.Width - 1 || gy >= h.Height - 1) return null;

        int x0 = (int)Math.Floor(gx);
        int y0 = (int)Math.Floor(gy);
        int x1 = x0 + 1;
        int y1 = y0 + 1;

        double fx = gx - x0;
        double fy = gy - y0;

        float v00 = ReadValue(h, x0, y0);
        float v10 = ReadValue(h, x1, y0);
        float v01 = ReadValue(h, x0, y1);
        float v11 = ReadValue(h, x1, y1);

        bool nd00 = IsNoData(h, v00);
        bool nd10 = IsNoData(h, v10);
        bool nd01 = IsNoData(h, v01);
        bool nd11 = IsNoData(h, v11);

        int ndCount = (nd00 ? 1 : 0) + (nd10 ? 1 : 0) + (nd01 ? 1 : 0) + (nd11 ? 1 : 0);

        // Returns null only when all four neighbours are NoData.
        if (ndCount == 4) return null;

        if (ndCount > 0)
        {
            // Missing corners are filled before interpolating: with a single valid corner its
            // value is used; otherwise the mean of the valid corners is used. For example, valid
            // corners of 100 and 110 fill the other two with 105.
            float fill = ndCount == 3
                ? (nd00 ? (nd10 ? (nd01 ? v11 : v01) : v10) : v00)
                : (float)(
                    ((nd00 ? 0.0 : v00) +
                     (nd10 ? 0.0 : v10) +
                     (nd01 ? 0.0 : v01) +
                     (nd11 ? 0.0 : v11)) /
                    (4 - ndCount));

            if (nd00) v00 = fill;
            if (nd10) v10 = fill;
            if (nd01) v01 = fill;
            if (nd11) v11 = fill;
        }

        // Bilinear interpolation: first along x on both rows, then along y between the two row
        // results.
        double a = v00 + fx * (v10 - v00);
        double b = v01 + fx * (v11 - v01);
        return a + fy * (b - a);
    }

    /// <summary>
    /// Tests whether a sample matches the dataset NoData tag within a small tolerance.
    /// </summary>
    private static bool IsNoData(DemHandle h, float v)
    {
        if (h.NoDataValue is not { } nd) return false;
        // The tolerance is absolute, so it assumes the raw and NoData values are of similar
        // magnitude. The NoData tag is scaled and offset the same way as the value ReadValue
        // returns before the two are compared.
        return Math.Abs(v - ApplyScaleOffset(h, (float)nd)) < 1e-6;
    }

    /// <summary>
    /// Reads one value from the in-memory buffer or from GDAL when the DEM is handle-backed.
    /// </summary>
    private static float ReadValue(DemHandle h, int x, int y)
    {
        float raw;
        if (h.RasterData is not null)
        {
            raw = h.RasterData[(y * h.Width) + x];
        }
        else if (h.Dataset is not null)
        {
            // A shared lock serialises single-pixel reads across all handles that read from a GDAL
            // dataset.
            lock (_bandReadLock)
            {
                Band band = h.Dataset.GetRasterBand(1);
                var buf = new float[1];
                band.ReadRaster(x, y, 1, 1, buf, 1, 1, 0, 0);
                raw = buf[0];
            }
        }
        else
        {
            // A handle holding neither a buffer nor a dataset yields NaN, and that NaN passes
            // through the interpolation.
            return float.NaN;
        }

        return ApplyScaleOffset(h, raw);
    }

    /// <summary>
    /// Applies optional GDAL scale and offset so stored digits match physical elevation.
    /// </summary>
    private static float ApplyScaleOffset(DemHandle h, float raw)
    {
        if (float.IsNaN(raw)) return raw;
        double v = raw;
        if (h.Scale is { } scale) v *= scale;
        if (h.Offset is { } offset) v += offset;
        return (float)v;
    }
}

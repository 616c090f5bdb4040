using Microsoft.Extensions.Logging;
using OSGeo.GDAL;
using OSGeo.OSR;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Exceptions;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Shared.Geospatial;

namespace TEMImage.Features.DigitalElevationModel.Data.Adapters;

/// <summary>
/// A single DEM file opened through GDAL.
///
/// Lifetime. The native library is started by <see cref="GdalStartup"/>; GdalDemRaster
/// disposes its own handles. Every native call on a raster runs under one lock, so a
/// dataset is never used by two threads at once.
/// </summary>
internal sealed class GdalDemRaster : IDemRaster
{
    /// <summary>Rock this far above sea level cannot be the ground.</summary>
    private const double MaxPlausibleElevation = 20000.0;
    /// <summary>
    /// Power of two by which sample positions are grouped into blocks, so that they are read
    /// in pixel order.
    /// </summary>
    private const int InterpolationBlockShift = 6;
    /// <summary>
    /// Rasters that may keep their sampling dataset open at the same time; beyond this a
    /// dataset is closed after each sample.
    /// </summary>
    private const int MaxDemsHeldOpen = 64;
    private static int _demsHeldOpen;

    private readonly ILogger _logger;
    private readonly string _openName;
    private readonly int _width;
    private readonly int _height;
    private readonly double[] _geoTransform;
    private readonly double[] _inverse;

    /// <summary>
    /// The horizontal part of the file's coordinate system, set once when the file is
    /// opened; it belongs to the file, so SetCoordinateSystem never disposes it.
    /// </summary>
    private SpatialReference? _fileSrs;

    /// <summary>
    /// The coordinate system positions are reprojected into while sampling: the file's own,
    /// unless a user's answer replaced it.
    /// </summary>
    private SpatialReference? _srs;

    private Dataset? _heldDataset;
    private Band? _heldBand;
    private bool _disposed;

    private volatile DemRasterInfo _info;

    private readonly object _gdalLock = new();
    private readonly Dictionary<int, CoordinateExtent> _extentByEpsg = new();

    private GdalDemRaster(string filePath, string gdalPath, string? subdataset, Dataset dataset, ILogger logger)
    {
        _logger = logger;
        _openName = subdataset ?? gdalPath;

        if (!TryReadGeoTransform(dataset, out var geoTransform))
        {
            throw dataset.GetGCPCount() > 0
                ? new DemFileException($"{filePath} is georeferenced only by ground control points.",
                    DemFileFailure.OnlyGroundControlPoints)
                : new DemFileException($"{filePath} has no geotransform.", DemFileFailure.NotGeoreferenced);
        }
        _geoTransform = geoTransform;
        var determinant = geoTransform[1] * geoTransform[5] - geoTransform[2] * geoTransform[4];
        _inverse = new[]
        {
            geoTransform[5] / determinant, -geoTransform[2] / determinant,
            -geoTransform[4] / determinant, geoTransform[1] / determinant,
        };

        _width = dataset.RasterXSize;
        _height = dataset.RasterYSize;
        if (_width < 1 || _height < 1)
        {
            throw new DemFileException($"{filePath} has no cells.", DemFileFailure.Empty);
        }

        string format, formatName;
        using (var driver = dataset.GetDriver())
        {
            format = driver.ShortName;
            formatName = driver.LongName;
        }

        using var band = dataset.GetRasterBand(1)
            ?? throw new DemFileException($"{filePath} has no raster band.", DemFileFailure.NoRasterBand);

        var colourInterpretation = band.GetColorInterpretation();
        if (colourInterpretation is not (ColorInterp.GCI_Undefined or ColorInterp.GCI_GrayIndex))
        {
            throw new DemFileException(
                $"{filePath} is a colour image ({colourInterpretation}), not a grid of heights.",
                DemFileFailure.ColourImage);
        }

        band.GetNoDataValue(out var noDataValue, out var noDataDefined);
        double? noData = noDataDefined == 0 ? null : noDataValue;
        double scale = 1.0, offset = 0.0;
        band.GetScale(out scale, out var scaleDefined);
        if (scaleDefined == 0 || !double.IsFinite(scale) || scale == 0.0)
        {
            scale = 1.0;
        }
        band.GetOffset(out offset, out var offsetDefined);
        if (offsetDefined == 0 || !double.IsFinite(offset))
        {
            offset = 0.0;
        }

        var corners = new[]
        {
            geoTransform[0], geoTransform[0] + _width * geoTransform[1],
            geoTransform[0] + _height * geoTransform[2],
            geoTransform[0] + _width * geoTransform[1] + _height * geoTransform[2],
        };
        var corners2 = new[]
        {
            geoTransform[3], geoTransform[3] + _width * geoTransform[4],
            geoTransform[3] + _height * geoTransform[5],
            geoTransform[3] + _width * geoTransform[4] + _height * geoTransform[5],
        };

        var rawUnit = (band.GetUnitType() ?? string.Empty).Trim();
        var (heightUnit, heightToMetres) = ResolveHeightUnit(rawUnit);
        var heightUnitName = heightUnit == DemHeightUnit.Unrecognised ? rawUnit : null;
        string? verticalCrsName = null;

        string? crsDescription = null;
        var fileSrs = ReadSpatialRef(dataset, filePath);
        if (fileSrs != null)
        {
            using (fileSrs)
            {
                crsDescription = GdalCrs.Describe(fileSrs);

                // A DEM that states no height unit is in the units of its vertical
                // coordinate system, and the CRS alone gives the factor.
                if (fileSrs.IsCompound() != 0)
                {
                    verticalCrsName = TryGetAttribute(fileSrs, "VERT_CS");
                    var factor = fileSrs.GetTargetLinearUnits("VERT_CS");
                    if (heightUnit == DemHeightUnit.NotStated && double.IsFinite(factor) && factor > 0.0)
                    {
                        heightToMetres = factor;
                        heightUnit = Math.Abs(factor - 1.0) < 1e-12 ? DemHeightUnit.Metres : DemHeightUnit.VerticalCrsUnit;
                        heightUnitName = heightUnit == DemHeightUnit.VerticalCrsUnit
                            ? TryGetAttribute(fileSrs, "VERT_CS|UNIT")
                            : null;
                    }
                }

                _fileSrs = GdalCrs.Horizontal(fileSrs);
            }
        }

        var (minHeight, maxHeight, undeclaredVoid) = ReadValueRange(
            band, filePath, format, noData, raw => (raw * scale + offset) * heightToMetres);

        _info = new DemRasterInfo
        {
            FilePath = filePath,
            Format = format,
            FormatName = formatName,
            Subdataset = subdataset?.Replace(gdalPath, filePath, StringComparison.Ordinal),
            Width = _width,
            Height = _height,
            BandCount = dataset.RasterCount,
            DataTypeName = Gdal.GetDataTypeName(band.DataType),
            PixelSizeX = Math.Sqrt(geoTransform[1] * geoTransform[1] + geoTransform[4] * geoTransform[4]),
            PixelSizeY = Math.Sqrt(geoTransform[2] * geoTransform[2] + geoTransform[5] * geoTransform[5]),
            IsRotated = geoTransform[2] != 0.0 || geoTransform[4] != 0.0,
            Extent = new CoordinateExtent { XMin = corners.Min(), XMax = corners.Max(), YMin = corners2.Min(), YMax = corners2.Max() },
            NoDataValue = noData,
            UndeclaredVoidValue = undeclaredVoid,
            Scale = scale,
            Offset = offset,
            HeightUnit = heightUnit,
            HeightToMetres = heightToMetres,
            HeightUnitName = heightUnitName,
            VerticalCrsName = verticalCrsName,
            MinHeight = minHeight,
            MaxHeight = maxHeight,
            HasFileCrs = _fileSrs != null,
            FileCrsDescription = crsDescription,
        };

        _srs = _fileSrs == null ? null : GdalCrs.Horizontal(_fileSrs);
        _info = WithCrs(_info, _srs, _srs == null ? DemCrsOrigin.Missing : DemCrsOrigin.File, null);
    }

    public DemRasterInfo Info => _info;

    /// <summary>
    /// Opens one file. An HDF5-based file (such as netCDF-4) is handed to GDAL under the path
    /// <see cref="GdalFilePath.ForGdal"/> gives for it.
    /// </summary>
    public static GdalDemRaster Open(string filePath, ILogger logger)
    {
        GdalStartup.EnsureStarted();
        var gdalPath = GdalFilePath.IsHdf5(filePath) ? GdalFilePath.ForGdal(filePath) : filePath;
        try
        {
            return Open(filePath, gdalPath, logger);
        }
        // On Windows the netCDF library cannot open such a file under a non-ASCII path.
        catch (DemFileException ex) when (OperatingSystem.IsWindows()
            && !GdalFilePath.IsAscii(gdalPath) && GdalFilePath.IsHdf5(filePath))
        {
            throw new DemFileException(
                $"{filePath} is a netCDF-4 file in a folder the netCDF library cannot open: {ex.Message}",
                DemFileFailure.NonAsciiPath, ex);
        }
    }

    private static GdalDemRaster Open(string filePath, string gdalPath, ILogger logger)
    {
        var dataset = OpenDataset(gdalPath);
        try
        {
            // A container without bands of its own is opened at its elevation sub-dataset.
            string? subdataset = null;
            if (dataset.RasterCount == 0)
            {
                subdataset = PickElevationSubdataset(dataset)
                    ?? throw new DemFileException($"{filePath} contains no raster band.", DemFileFailure.NoRasterBand);
                dataset.Dispose();
                dataset = OpenDataset(subdataset);
                if (dataset.RasterCount == 0)
                {
                    throw new DemFileException($"Sub-dataset {subdataset} contains no raster band.",
                        DemFileFailure.NoRasterBand);
                }
            }
            return new GdalDemRaster(filePath, gdalPath, subdataset, dataset, logger);
        }
        finally
        {
            dataset.Dispose();
        }
    }

    /// <summary>
    /// Sets the coordinate system positions are reprojected into. <paramref name="definition"/> is anything GDAL understands: "EPSG:27700",
    /// a WKT string, "+proj=utm ... +towgs84=...". A null or blank definition restores the file's own system.
    /// <paramref name="assumed"/> marks a definition that was assumed rather than chosen.
    /// </summary>
    public void SetCoordinateSystem(string? definition, bool assumed = false)
    {
        var subject = string.IsNullOrWhiteSpace(definition) ? null : definition.Trim();
        SpatialReference? srs = null;
        if (subject != null)
        {
            using var parsed = GdalCrs.FromUserInput(subject);
            srs = GdalCrs.Horizontal(parsed);
        }
        lock (_gdalLock)
        {
            if (_disposed)
            {
                srs?.Dispose();
                throw new ObjectDisposedException(nameof(GdalDemRaster));
            }
            if (subject == null && _fileSrs != null)
            {
                // Restoring the file's own system.
                srs = GdalCrs.Horizontal(_fileSrs);
            }
            var origin = srs == null ? DemCrsOrigin.Missing
                : subject == null ? DemCrsOrigin.File
                : assumed ? DemCrsOrigin.AssumedProjectZone : DemCrsOrigin.SetByUser;
            DemRasterInfo updated;
            try { updated = WithCrs(_info, srs, origin, subject); }
            catch { srs?.Dispose(); throw; }
            _srs?.Dispose();
            _srs = srs;
            _extentByEpsg.Clear();
            _info = updated;
        }
    }

    /// <summary>Extent of this file in the world lookups use; null when none exists.</summary>
    public CoordinateExtent? ExtentIn(int epsg)
    {
        lock (_gdalLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_extentByEpsg.TryGetValue(epsg, out var extent))
            {
                _extentByEpsg[epsg] = extent = ComputeExtentIn(epsg);
            }
            return extent;
        }
    }

    /// <inheritdoc />
    public DemRasterSample Sample(IReadOnlyList<DemPosition> positions, CancellationToken ct = default)
    {
        // GDAL handles must not be used by two threads at once, so sampling runs under the
        // same lock as this raster's other members.
        lock (_gdalLock)
        {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var count = positions.Count;
        var sample = new DemRasterSample(count);
        var xs = new double[count];
        var ys = new double[count];
        for (var i = 0; i < count; i++)
        {
            xs[i] = positions[i].X;
            ys[i] = positions[i].Y;
            if (!positions[i].HasPosition)
            {
                sample.Status[i] = DemSampleStatus.NoPosition;
            }
        }

        ReprojectIntoDem(positions, xs, ys);

        var columns = new double[count];
        var rows = new double[count];
        var worklist = new List<int>(count);
        var xMin = double.PositiveInfinity;
        var yMin = double.PositiveInfinity;
        var xMax = double.NegativeInfinity;
        var yMax = double.NegativeInfinity;
        for (var i = 0; i < count; i++)
        {
            if (!positions[i].HasPosition)
            {
                continue;
            }
            if (!double.IsFinite(xs[i]) || !double.IsFinite(ys[i]))
            {
                // A non-finite position means the transformation failed.
                sample.TransformFailed++;
                continue;
            }
            xMin = Math.Min(xMin, xs[i]);
            xMax = Math.Max(xMax, xs[i]);
            yMin = Math.Min(yMin, ys[i]);
            yMax = Math.Max(yMax, ys[i]);
            if (TryGetPixel(xs[i], ys[i], out columns[i], out rows[i]))
            {
                worklist.Add(i);
            }
        }
        if (xMin <= xMax)
        {
            sample.PositionBounds = new CoordinateExtent { XMin = xMin, XMax = xMax, YMin = yMin, YMax = yMax };
        }

        if (worklist.Count == 0)
        {
            return sample;
        }

        // A dataset kept open by an earlier sample is reused; otherwise the file is opened again.
        Dataset? ownedDataset = null;
        var band = _heldBand;
        if (band == null)
        {
            ownedDataset = TryOpenForSampling();
            band = ownedDataset?.GetRasterBand(1);
        }
        try
        {
            if (band == null)
            {
                foreach (var i in worklist)
                {
                    sample.Status[i] = DemSampleStatus.NoData;
                }
                sample.ReadFailures += worklist.Count;
                return sample;
            }

            // Positions are read block by block, so neighbouring reads share GDAL's block cache.
            worklist.Sort((a, b) => BlockKey(columns[a], rows[a]).CompareTo(BlockKey(columns[b], rows[b])));
            for (var k = 0; k < worklist.Count; k++)
            {
                if ((k & 1023) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                var i = worklist[k];
                (sample.Elevations[i], sample.Status[i]) = SampleAt(band, columns[i], rows[i], sample);
            }
            return sample;
        }
        finally
        {
            if (ownedDataset != null)
            {
                KeepOpenOrClose(ownedDataset, band);
            }
        }
        }
    }

    public void Dispose()
    {
        // Under the native-calls lock, as Sample is: a worker still inside Sample must not
        // find the dataset gone under it.
        lock (_gdalLock)
        {
            _disposed = true;
            if (_heldDataset != null)
            {
                _heldBand?.Dispose();
                _heldDataset.Dispose();
                _heldBand = null;
                _heldDataset = null;
                Interlocked.Decrement(ref _demsHeldOpen);
            }
            _srs?.Dispose();
            _srs = null;
            _fileSrs?.Dispose();
            _fileSrs = null;
        }
    }

    /// <summary>Opens this file again for sampling; null when that fails.</summary>
    private Dataset? TryOpenForSampling()
    {
        try
        {
            return OpenDataset(_openName);
        }
        catch (DemFileException ex)
        {
            _logger.LogWarning("DEM {FilePath} could not be opened again to sample it: {ErrorMessage}",
                _info.FilePath, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Keeps the opened dataset for later samples while fewer than <see cref="MaxDemsHeldOpen"/>
    /// rasters hold one; closes it otherwise.
    /// </summary>
    private void KeepOpenOrClose(Dataset dataset, Band? band)
    {
        if (band != null)
        {
            if (Interlocked.Increment(ref _demsHeldOpen) <= MaxDemsHeldOpen)
            {
                _heldDataset = dataset;
                _heldBand = band;
                return;
            }
            Interlocked.Decrement(ref _demsHeldOpen);
            band.Dispose();
        }
        dataset.Dispose();
    }

    /// <summary>
    /// Reprojects every position's x,y into this file's coordinate system, projecting only
    /// where a position says what it is in. Positions that cannot be transformed become NaN.
    /// </summary>
    private void ReprojectIntoDem(IReadOnlyList<DemPosition> positions, double[] xs, double[] ys)
    {
        var toProject = Enumerable.Range(0, positions.Count)
            .Where(i => positions[i].HasPosition && positions[i].Epsg != 0);

        foreach (var group in toProject.GroupBy(i => positions[i].Epsg))
        {
            var indices = group.ToArray();
            var gx = indices.Select(i => xs[i]).ToArray();
            var gy = indices.Select(i => ys[i]).ToArray();
            if (_srs == null)
            {
                Array.Fill(gx, double.NaN);
                Array.Fill(gy, double.NaN);
            }
            else
            {
                try
                {
                    using var source = GdalCrs.FromEpsg(group.Key);
                    using var transform = new CoordinateTransformation(source, _srs);
                    GdalCrs.TransformInPlace(transform, gx, gy);
                }
                catch (Exception ex) when (ex is ApplicationException or DemFileException)
                {
                    _logger.LogWarning("Positions in EPSG:{Epsg} cannot be transformed into the coordinate system of DEM {FilePath}: {ErrorMessage}",
                        group.Key, _info.FilePath, ex.Message);
                    Array.Fill(gx, double.NaN);
                    Array.Fill(gy, double.NaN);
                }
            }
            for (var k = 0; k < indices.Length; k++)
            {
                xs[indices[k]] = gx[k];
                ys[indices[k]] = gy[k];
            }
        }
    }

    /// <summary>
    /// The height at a file position. Bilinear where all four surrounding cells hold heights;
    /// otherwise the nearest cell, if it holds one. Returns NaN for a void or implausible
    /// elevation, and counts read failures.
    /// </summary>
    private (double Elevation, DemSampleStatus Status) SampleAt(Band band, double column, double row, DemRasterSample sample)
    {
        try
        {
            if (WindowHasHeights(band, column, row)
                && TryInterpolate(band, column, row, RIOResampleAlg.GRIORA_Bilinear, out var bilinear))
            {
                return (ToMetres(bilinear), DemSampleStatus.Sampled);
            }
            if (TryInterpolate(band, column, row, RIOResampleAlg.GRIORA_NearestNeighbour, out var nearest)
                && IsHeight(nearest))
            {
                return (ToMetres(nearest), DemSampleStatus.Sampled);
            }
            return (double.NaN, DemSampleStatus.NoData);
        }
        catch (ApplicationException ex)
        {
            if (sample.ReadFailures++ == 0)
            {
                _logger.LogWarning("Could not read the cells of DEM {FilePath} around pixel ({Column}, {Row}): {ErrorMessage}",
                    _info.FilePath, column, row, ex.Message);
            }
            return (double.NaN, DemSampleStatus.NoData);
        }
    }

    /// <summary>
    /// Whether the four cells around a point are all measured heights; a bilinear
    /// interpolation is taken only then.
    /// </summary>
    private bool WindowHasHeights(Band band, double column, double row)
    {
        var left = (int)Math.Floor(column - 0.5);
        var top = (int)Math.Floor(row - 0.5);
        return CellHasHeight(band, left, top) && CellHasHeight(band, left + 1, top)
            && CellHasHeight(band, left, top + 1) && CellHasHeight(band, left + 1, top + 1);
    }

    private bool CellHasHeight(Band band, int cellColumn, int cellRow)
    {
        // A 1x1 window at a clamped cell centre is that cell's own value, edges included,
        // so no separate window-edge case is needed.
        var c = Math.Clamp(cellColumn, 0, _width - 1);
        var r = Math.Clamp(cellRow, 0, _height - 1);
        return TryInterpolate(band, c + 0.5, r + 0.5, RIOResampleAlg.GRIORA_NearestNeighbour, out var value)
            && IsHeight(value);
    }

    /// <summary>True for a stored value that is neither a known void nor an implausible height.</summary>
    private bool IsHeight(double raw) =>
        Array.IndexOf(VoidValues, raw) < 0 && Math.Abs(ToMetres(raw)) <= MaxPlausibleElevation;

    private double ToMetres(double raw) => (raw * _info.Scale + _info.Offset) * _info.HeightToMetres;

    /// <summary>False for a window off the file or one containing a non-finite value.</summary>
    private static bool TryInterpolate(Band band, double column, double row, RIOResampleAlg algorithm, out double value) =>
        band.InterpolateAtPoint(column, row, algorithm, out value, out _) == CPLErr.CE_None
        && double.IsFinite(value);

    /// <summary>Positions grouped by which file block they read, for reads made in pixel order.</summary>
    private static long BlockKey(double column, double row) =>
        ((long)((int)row >> InterpolationBlockShift) << 32) | (uint)((int)column >> InterpolationBlockShift);

    /// <summary>
    /// A position's pixel, where the file has one for it: in a geographic file a position on
    /// the other side of the antimeridian is also tried shifted by a full turn.
    /// </summary>
    private bool TryGetPixel(double x, double y, out double column, out double row)
    {
        if (TryGetPixelCore(x, y, out column, out row))
        {
            return true;
        }
        return _info.IsGeographic
            && (TryGetPixelCore(x + 360.0, y, out column, out row)
                || TryGetPixelCore(x - 360.0, y, out column, out row));
    }

    private bool TryGetPixelCore(double x, double y, out double column, out double row)
    {
        var dx = x - _geoTransform[0];
        var dy = y - _geoTransform[3];
        column = _inverse[0] * dx + _inverse[1] * dy;
        row = _inverse[2] * dx + _inverse[3] * dy;
        return column >= 0 && row >= 0 && column <= _width && row <= _height;
    }

    private DemRasterInfo WithCrs(DemRasterInfo info, SpatialReference? srs, DemCrsOrigin origin, string? definition)
    {
        if (srs == null)
        {
            return info with
            {
                CrsOrigin = DemCrsOrigin.Missing, CrsDefinition = null, CrsDescription = null,
                IsGeographic = false, LinearUnitsToMetres = 1.0, LinearUnitName = null,
                Wgs84Bounds = null, GroundResolutionMetres = double.NaN,
            };
        }
        var geographic = srs.IsGeographic() != 0;
        var linearUnits = geographic ? 1.0 : srs.GetLinearUnits();
        if (!double.IsFinite(linearUnits) || linearUnits <= 0.0)
        {
            linearUnits = 1.0;
        }
        double groundMetres;
        if (geographic)
        {
            // One pixel in degrees, measured along a meridian (110.574 kilometres a degree)
            // and at the file's middle latitude east-west (111.320 × cos latitude).
            var angular = srs.GetAngularUnits() * 180.0 / Math.PI;
            if (!double.IsFinite(angular) || angular <= 0.0)
            {
                angular = 1.0;
            }
            var latitude = (info.Extent.YMin + info.Extent.YMax) / 2.0 * angular * Math.PI / 180.0;
            var groundX = info.PixelSizeX * angular * 111320.0 * Math.Cos(latitude);
            var groundY = info.PixelSizeY * angular * 110574.0;
            groundMetres = Math.Sqrt(Math.Abs(groundX * groundY));
        }
        else
        {
            groundMetres = Math.Sqrt(info.PixelSizeX * info.PixelSizeY) * linearUnits;
        }

        return info with
        {
            CrsOrigin = origin,
            CrsDefinition = definition,
            CrsDescription = GdalCrs.Describe(srs),
            IsGeographic = geographic,
            LinearUnitsToMetres = linearUnits,
            LinearUnitName = geographic ? null : srs.GetLinearUnitsName(),
            Wgs84Bounds = TryGetWgs84Bounds(srs, info),
            GroundResolutionMetres = groundMetres,
        };
    }

    private CoordinateExtent? TryGetWgs84Bounds(SpatialReference srs, DemRasterInfo info)
    {
        try
        {
            using var wgs84 = GdalCrs.FromEpsg(4326);
            using var transform = new CoordinateTransformation(srs, wgs84);
            var bounds = new double[4];
            var extent = info.Extent;
            // 21 points along each edge: a straight line between corners need not stay
            // straight once transformed.
            transform.TransformBounds(bounds, extent.XMin, extent.YMin, extent.XMax, extent.YMax, 21);
            return bounds.All(double.IsFinite)
                ? new CoordinateExtent { XMin = bounds[0], YMin = bounds[1], XMax = bounds[2], YMax = bounds[3] }
                : null;
        }
        catch (Exception ex) when (ex is ApplicationException or DemFileException)
        {
            _logger.LogDebug("The coordinate system of DEM {FilePath} cannot be related to WGS 84: {ErrorMessage}",
                info.FilePath, ex.Message);
            return null;
        }
    }

    private CoordinateExtent? ComputeExtentIn(int epsg)
    {
        var info = _info;
        var extent = info.Extent;

        // WGS 84 longitudes run -180..180, the antimeridian being the seam.
        if (info.IsGeographic && (epsg == 0 || extent.XMin < -180 || extent.XMax > 180))
        {
            return null;
        }
        if (epsg == 0)
        {
            return new CoordinateExtent { XMin = extent.XMin, YMin = extent.YMin, XMax = extent.XMax, YMax = extent.YMax };
        }
        if (_srs == null || SpansQuarterOfGlobe(info))
        {
            return null;
        }
        try
        {
            using var target = GdalCrs.FromEpsg(epsg);
            if (target.IsGeographic() != 0)
            {
                return null;
            }
            using var transform = new CoordinateTransformation(_srs, target);
            var bounds = new double[4];
            transform.TransformBounds(bounds, extent.XMin, extent.YMin, extent.XMax, extent.YMax, 21);
            if (!bounds.All(double.IsFinite) || bounds[0] > bounds[2] || bounds[1] > bounds[3])
            {
                return null;
            }
            // One hundredth of the span: a position exactly on the boundary can project a
            // fraction of a metre outside it.
            var margin = Math.Max(bounds[2] - bounds[0], bounds[3] - bounds[1]) / 100.0;
            return new CoordinateExtent
            {
                XMin = bounds[0] - margin, YMin = bounds[1] - margin,
                XMax = bounds[2] + margin, YMax = bounds[3] + margin,
            };
        }
        catch (Exception ex) when (ex is ApplicationException or DemFileException)
        {
            // A system with no route from this file's: it cannot be usefully compared.
            return null;
        }
    }

    /// <summary>
    /// Whether the file spans more than a quarter of the globe east-west, too wide for its
    /// corners to be transformed into another projected system meaningfully.
    /// </summary>
    private static bool SpansQuarterOfGlobe(DemRasterInfo info)
    {
        if (info.IsGeographic && info.Extent.XMax - info.Extent.XMin > 90.0)
        {
            return true;
        }
        var bounds = info.Wgs84Bounds;
        if (bounds == null)
        {
            return true; // No relation to WGS 84, so it cannot be transformed either.
        }
        var span = bounds.XMax - bounds.XMin;
        span = span < 0.0 ? span + 360.0 : span;
        return span > 90.0;
    }

    /// <summary>
    /// Minimum and maximum elevation in metres, from the band's stored range or else from
    /// GDAL's computation of it. A value is a void if it is one of <see cref="VoidValues"/>
    /// or an implausible height; a file that declares no NoData but whose range ends at such
    /// a value reports it as an undeclared void, and no range.
    /// </summary>
    private (double? MinHeight, double? MaxHeight, double? UndeclaredVoidValue) ReadValueRange(
        Band band, string filePath, string format, double? noData, Func<double, double> toMetres)
    {
        bool IsFill(double raw) =>
            double.IsFinite(raw) && (Array.IndexOf(VoidValues, raw) >= 0 || Math.Abs(toMetres(raw)) > MaxPlausibleElevation);

        var range = new double[2];
        band.GetMinimum(out range[0], out var gotMin);
        band.GetMaximum(out range[1], out var gotMax);
        if (gotMin == 0 || gotMax == 0)
        {
            // Virtual or remote format: a scan would read the whole source.
            if (UncomputedRangeFormats.Contains(format))
            {
                return (null, null, null);
            }
            try
            {
                // An approximate range is enough except for the formats that need a full scan.
                band.ComputeRasterMinMax(range,
                    approx_ok: !FullRangeFormats.Contains(format) ? 1 : 0);
            }
            catch (ApplicationException ex)
            {
                _logger.LogWarning("Could not estimate the height range of DEM {FilePath}: {ErrorMessage}",
                    filePath, ex.Message);
                return (null, null, null);
            }
        }

        // A file that declares no NoData value may still use a fill value for its voids.
        double? undeclaredVoid = null;
        if (noData == null)
        {
            if (IsFill(range[0]))
            {
                undeclaredVoid = range[0];
            }
            else
            {
                if (IsFill(range[1]))
                {
                    undeclaredVoid = range[1];
                }
            }
            if (undeclaredVoid is { } found)
            {
                _logger.LogDebug("DEM {FilePath} uses {Fill} for voids without declaring it as NoData",
                    filePath, found);
            }
        }

        if (undeclaredVoid != null || !double.IsFinite(range[0]) || !double.IsFinite(range[1])
            || IsFill(range[0]) || IsFill(range[1]))
        {
            return (null, null, undeclaredVoid);
        }
        var elevations = new[] { toMetres(range[0]), toMetres(range[1]) };
        return (elevations.Min(), elevations.Max(), undeclaredVoid);
    }

    private SpatialReference? ReadSpatialRef(Dataset dataset, string filePath)
    {
        try
        {
            return dataset.GetSpatialRef();
        }
        catch (ApplicationException ex)
        {
            // Reporting is better than refusing the whole analysis over a bad WKT string.
            _logger.LogWarning("The coordinate system of DEM {FilePath} could not be read, so it is treated as missing: {ErrorMessage}",
                filePath, ex.Message);
            return null;
        }
    }

    private static Dataset OpenDataset(string name)
    {
        // The GDAL binding reports failures as ApplicationException.
        try
        {
            return Gdal.Open(name, Access.GA_ReadOnly)
                ?? throw new DemFileException($"GDAL could not open {name}.", DemFileFailure.Unreadable);
        }
        catch (ApplicationException ex)
        {
            throw new DemFileException($"GDAL could not open {name}: {FirstLine(ex.Message)}", DemFileFailure.Unreadable, ex);
        }
    }

    /// <returns>False for a file without a usable geotransform.</returns>
    private static bool TryReadGeoTransform(Dataset dataset, out double[] gt)
    {
        gt = new double[6];
        try
        {
            dataset.GetGeoTransform(gt);
        }
        catch (ApplicationException)
        {
            return false;
        }
        // GDAL reports the identity transform for a file that has none.
        var identity = gt[0] == 0.0 && gt[1] == 1.0 && gt[2] == 0.0
            && gt[3] == 0.0 && gt[4] == 0.0 && gt[5] == 1.0;
        var determinant = gt[1] * gt[5] - gt[2] * gt[4];
        return !identity && gt.All(double.IsFinite) && determinant != 0.0 && double.IsFinite(1.0 / determinant);
    }

    /// <summary>
    /// The height unit a band states, and its factor to metres.
    /// </summary>
    private static (DemHeightUnit Unit, double ToMetres) ResolveHeightUnit(string unit) =>
        unit.ToLowerInvariant() switch
        {
            "" => (DemHeightUnit.NotStated, 1.0),
            "m" or "metre" or "meter" or "metres" or "meters" => (DemHeightUnit.Metres, 1.0),
            "dm" or "decimetre" or "decimeter" or "decimetres" or "decimeters" => (DemHeightUnit.Decimetres, 0.1),
            "cm" or "centimetre" or "centimeter" or "centimetres" or "centimeters" => (DemHeightUnit.Centimetres, 0.01),
            "mm" or "millimetre" or "millimeter" or "millimetres" or "millimeters" => (DemHeightUnit.Millimetres, 0.001),
            "ft_int" or "ft" or "foot" or "feet" or "international foot" or "foot_int" => (DemHeightUnit.Feet, 0.3048),
            "us-ft" or "us_ft" or "ft_us" or "survey foot" or "ftus" or "us survey foot"
                or "us survey feet" or "us_survey_foot" or "foot_us" => (DemHeightUnit.UsSurveyFeet, 0.3048006096012192),
            _ => (DemHeightUnit.Unrecognised, 1.0),
        };

    /// <summary>
    /// The sub-dataset whose variable name suggests elevation, or the first one. The
    /// name is a convention, which is why it is a preference and not a requirement.
    /// </summary>
    private static string? PickElevationSubdataset(Dataset dataset)
    {
        var names = (dataset.GetMetadata("SUBDATASETS") ?? Array.Empty<string>())
            .Where(entry => entry.Contains("_NAME=", StringComparison.Ordinal))
            .Select(entry => entry[(entry.IndexOf('=') + 1)..])
            .ToList();
        if (names.Count == 0)
        {
            return null;
        }
        string[] hints = ["elev", "height", "dem", "dtm", "alt", "topo", "bathy"];
        return names.FirstOrDefault(name =>
        {
            var variable = name[(name.LastIndexOf(':') + 1)..];
            return hints.Any(hint => variable.Contains(hint, StringComparison.OrdinalIgnoreCase));
        }) ?? names[0];
    }

    private static string? TryGetAttribute(SpatialReference srs, string path)
    {
        try
        {
            var value = srs.GetAttrValue(path, 0);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (ApplicationException)
        {
            return null;
        }
    }

    private static string FirstLine(string message)
    {
        // GDAL error messages can run to many lines; the user needs the cause.
        var cut = message.IndexOfAny(new[] { '\r', '\n' });
        return cut < 0 ? message : message[..cut];
    }

    /// <summary>Values commonly stored for voids.</summary>
    private static readonly double[] VoidValues = [-9999.0, -99999.0, -32767.0, -32768.0];

    /// <summary>Virtual and remote formats whose range is not computed.</summary>
    private static readonly HashSet<string> UncomputedRangeFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "VRT", "GTI", "WMS", "WMTS", "WCS", "HTTP", "EEDAI", "PLMOSAIC", "DAAS", "OGCAPI", "STACTA", "STACIT",
    };

    /// <summary>Formats whose range is computed exactly rather than approximately.</summary>
    private static readonly HashSet<string> FullRangeFormats =
        new(StringComparer.OrdinalIgnoreCase) { "JP2OpenJPEG", "JPEG2000", "JP2KAK", "JP2ECW", "JP2MrSID" };
}

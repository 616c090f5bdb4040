// Stand-in for GDAL's OSGeo.GDAL binding (not served here): the "GTiff" driver only, reading and
// writing single- and multi-band GeoTIFF through LibTiff.NET. The georeferencing is read from and
// written to the GeoTIFF tags (pixel scale and tie point, or the model transformation; the EPSG
// code in the GeoKey directory) and the NoData value from GDAL's own tag. Band statistics, scale,
// offset and unit are not stored, as for a file that states none.
using System.Globalization;
using BitMiracle.LibTiff.Classic;

namespace OSGeo.GDAL;

public enum Access
{
    GA_ReadOnly = 0,
    GA_Update = 1,
}

public enum DataType
{
    GDT_Unknown = 0,
    GDT_Byte = 1,
    GDT_UInt16 = 2,
    GDT_Int16 = 3,
    GDT_UInt32 = 4,
    GDT_Int32 = 5,
    GDT_Float32 = 6,
    GDT_Float64 = 7,
}

public enum ColorInterp
{
    GCI_Undefined = 0,
    GCI_GrayIndex = 1,
    GCI_PaletteIndex = 2,
    GCI_RedBand = 3,
    GCI_GreenBand = 4,
    GCI_BlueBand = 5,
    GCI_AlphaBand = 6,
}

public enum CPLErr
{
    CE_None = 0,
    CE_Debug = 1,
    CE_Warning = 2,
    CE_Failure = 3,
    CE_Fatal = 4,
}

public enum RIOResampleAlg
{
    GRIORA_NearestNeighbour = 0,
    GRIORA_Bilinear = 1,
}

public static class Gdal
{
    public static void AllRegister()
    {
    }

    /// <summary>
    /// Only GTiff is known, so every other driver name gives null, unlike GDAL, which also has MEM,
    /// VRT and many others.
    /// </summary>
    public static Driver? GetDriverByName(string name) =>
        string.Equals(name, "GTiff", StringComparison.OrdinalIgnoreCase) ? new Driver() : null;

    /// <summary>Opens a GeoTIFF; throws <see cref="ApplicationException"/> for anything else, as GDAL does.</summary>
    public static Dataset Open(string path, Access access)
    {
        if (!File.Exists(path))
            throw new ApplicationException($"{path}: No such file or directory");
        Tiff.SetErrorHandler(new SilentErrors());
        using var tiff = GeoTiff.Open(path, "r")
            ?? throw new ApplicationException($"'{path}' not recognized as being in a supported file format.");
        // The access mode is ignored, because the dataset is read with no write path, so changes
        // made after opening with GA_Update are never saved, unlike GDAL, which writes them back
        // to the file.
        return GeoTiff.Read(tiff);
    }

    public static string GetDataTypeName(DataType type) => type switch
    {
        DataType.GDT_Byte => "Byte",
        DataType.GDT_UInt16 => "UInt16",
        DataType.GDT_Int16 => "Int16",
        DataType.GDT_UInt32 => "UInt32",
        DataType.GDT_Int32 => "Int32",
        DataType.GDT_Float32 => "Float32",
        DataType.GDT_Float64 => "Float64",
        _ => "Unknown",
    };

    private sealed class SilentErrors : TiffErrorHandler
    {
        public override void ErrorHandler(Tiff tif, string method, string format, params object[] args)
        {
        }

        public override void WarningHandler(Tiff tif, string method, string format, params object[] args)
        {
        }
    }
}

/// <summary>
/// Creation options such as compression or tiling are ignored, and files are always written as one
/// uncompressed strip, pixel-interleaved.
/// </summary>
public class Driver : IDisposable
{
    public string ShortName => "GTiff";

    public string LongName => "GeoTIFF";

    /// <summary>A new raster of the given size, written to <paramref name="path"/> when flushed or disposed.</summary>
    public Dataset Create(string path, int xSize, int ySize, int bands, DataType type, string[]? options) =>
        new(xSize, ySize, Enumerable.Range(0, bands).Select(_ => new Band(xSize, ySize, type)).ToArray(), path);

    public void Dispose()
    {
    }
}

public class Dataset : IDisposable
{
    private readonly Band[] _bands;
    private readonly string? _writePath;
    private double[]? _geoTransform;
    private bool _dirty;

    internal Dataset(int xSize, int ySize, Band[] bands, string? writePath)
    {
        RasterXSize = xSize;
        RasterYSize = ySize;
        _bands = bands;
        _writePath = writePath;
        _dirty = writePath != null;
        foreach (var band in bands)
            band.Owner = this;
    }

    public int RasterXSize { get; }
    public int RasterYSize { get; }
    public int RasterCount => _bands.Length;
    internal OSR.SpatialReference? SpatialRef { get; set; }
    internal int GcpCount { get; set; }

    public Driver GetDriver() => new();

    public Band GetRasterBand(int index) => _bands[index - 1];

    public void GetGeoTransform(double[] transform) =>
        (_geoTransform ?? [0, 1, 0, 0, 0, 1]).CopyTo(transform, 0);

    public CPLErr SetGeoTransform(double[] transform)
    {
        _geoTransform = (double[])transform.Clone();
        _dirty = true;
        return CPLErr.CE_None;
    }

    public OSR.SpatialReference? GetSpatialRef() => SpatialRef?.Clone();

    public CPLErr SetProjection(string wkt)
    {
        var srs = new OSR.SpatialReference(string.Empty);
        if (srs.SetFromUserInput(wkt, null) != OGR.Ogr.OGRERR_NONE)
            return CPLErr.CE_Failure;
        SpatialRef = srs;
        _dirty = true;
        return CPLErr.CE_None;
    }

    public int GetGCPCount() => GcpCount;

    /// <summary>
    /// Metadata is always empty here, in every domain, whereas GDAL returns the file's items.
    /// </summary>
    public string[] GetMetadata(string domain) => [];

    internal void MarkDirty() => _dirty = true;

    public void FlushCache()
    {
        if (!_dirty || _writePath == null)
            return;
        GeoTiff.Write(_writePath, this, _bands, _geoTransform);
        _dirty = false;
    }

    public void Dispose() => FlushCache();
}

public class Band : IDisposable
{
    private readonly double[] _values;
    private readonly int _width;
    private readonly int _height;
    private double? _noData;

    internal Band(int width, int height, DataType type)
    {
        _width = width;
        _height = height;
        DataType = type;
        _values = new double[width * height];
    }

    internal Dataset? Owner { get; set; }
    internal double[] Values => _values;
    internal double? NoData => _noData;
    public DataType DataType { get; }
    internal ColorInterp Interpretation { get; set; }

    public ColorInterp GetColorInterpretation() => Interpretation;

    public CPLErr SetColorInterpretation(ColorInterp interpretation)
    {
        Interpretation = interpretation;
        return CPLErr.CE_None;
    }

    public void GetNoDataValue(out double value, out int hasValue)
    {
        value = _noData ?? 0.0;
        hasValue = _noData.HasValue ? 1 : 0;
    }

    public CPLErr SetNoDataValue(double value)
    {
        _noData = value;
        Owner?.MarkDirty();
        return CPLErr.CE_None;
    }

    internal void SetNoData(double? value) => _noData = value;

    public void GetScale(out double value, out int hasValue)
    {
        value = 1.0;
        hasValue = 0;
    }

    public void GetOffset(out double value, out int hasValue)
    {
        value = 0.0;
        hasValue = 0;
    }

    public string GetUnitType() => string.Empty;

    public void GetMinimum(out double value, out int hasValue)
    {
        value = 0.0;
        hasValue = 0;
    }

    public void GetMaximum(out double value, out int hasValue)
    {
        value = 0.0;
        hasValue = 0;
    }

    /// <summary>Minimum and maximum of the cells that are not NoData; every cell is read either way.</summary>
    public void ComputeRasterMinMax(double[] range, int approx_ok)
    {
        var valid = _values.Where(v => !double.IsNaN(v) && v != _noData).ToArray();
        if (valid.Length == 0)
            throw new ApplicationException("Failed to compute min/max, no valid pixels found in sampling.");
        range[0] = valid.Min();
        range[1] = valid.Max();
    }

    /// <summary>
    /// The value at a pixel position (cell centres at +0.5): the nearest cell's, or bilinear
    /// between the four around it, NaN when one of them is NoData. Off the raster it fails.
    /// </summary>
    public CPLErr InterpolateAtPoint(double column, double row, RIOResampleAlg algorithm, out double real, out double imaginary)
    {
        real = double.NaN;
        imaginary = 0.0;
        if (!(column >= 0 && row >= 0 && column <= _width && row <= _height))
            return CPLErr.CE_Failure;
        if (algorithm == RIOResampleAlg.GRIORA_NearestNeighbour)
        {
            real = Cell((int)Math.Floor(column), (int)Math.Floor(row));
            return CPLErr.CE_None;
        }
        var x = column - 0.5;
        var y = row - 0.5;
        var left = (int)Math.Floor(x);
        var top = (int)Math.Floor(y);
        var fx = x - left;
        var fy = y - top;
        real = (Cell(left, top) * (1 - fx) + Cell(left + 1, top) * fx) * (1 - fy)
               + (Cell(left, top + 1) * (1 - fx) + Cell(left + 1, top + 1) * fx) * fy;
        return CPLErr.CE_None;
    }

    private double Cell(int column, int row)
    {
        var value = _values[Math.Clamp(row, 0, _height - 1) * _width + Math.Clamp(column, 0, _width - 1)];
        return value == _noData ? double.NaN : value;
    }

    public CPLErr WriteRaster(int xOff, int yOff, int xSize, int ySize, byte[] buffer, int bufXSize, int bufYSize, int pixelSpace, int lineSpace) =>
        Write(xOff, yOff, xSize, ySize, i => buffer[i], bufXSize, bufYSize);

    public CPLErr WriteRaster(int xOff, int yOff, int xSize, int ySize, float[] buffer, int bufXSize, int bufYSize, int pixelSpace, int lineSpace) =>
        Write(xOff, yOff, xSize, ySize, i => buffer[i], bufXSize, bufYSize);

    public CPLErr WriteRaster(int xOff, int yOff, int xSize, int ySize, double[] buffer, int bufXSize, int bufYSize, int pixelSpace, int lineSpace) =>
        Write(xOff, yOff, xSize, ySize, i => buffer[i], bufXSize, bufYSize);

    /// <summary>
    /// The pixel and line spacing arguments are ignored, and the buffer must match the window,
    /// whereas GDAL honours the spacing and resamples a buffer of another size.
    /// </summary>
    private CPLErr Write(int xOff, int yOff, int xSize, int ySize, Func<int, double> read, int bufXSize, int bufYSize)
    {
        // The buffer is taken at the window's own size, as every caller here passes it.
        if (bufXSize != xSize || bufYSize != ySize || xOff < 0 || yOff < 0 || xOff + xSize > _width || yOff + ySize > _height)
            return CPLErr.CE_Failure;
        for (var row = 0; row < ySize; row++)
            for (var column = 0; column < xSize; column++)
                _values[(yOff + row) * _width + xOff + column] = read(row * xSize + column);
        Owner?.MarkDirty();
        return CPLErr.CE_None;
    }

    public void Dispose()
    {
    }
}

/// <summary>GeoTIFF reading and writing on LibTiff.NET.</summary>
internal static class GeoTiff
{
    private const int GeographicTypeGeoKey = 2048;
    private const int ProjectedCsTypeGeoKey = 3072;
    private const int GtModelTypeGeoKey = 1024;
    private const int GtRasterTypeGeoKey = 1025;
    private const int RasterPixelIsPoint = 2;
    private static readonly Tiff.TiffExtendProc? ParentExtender;

    /// <summary>LibTiff knows the GeoTIFF and GDAL tags by number only; their field types are registered here.</summary>
    static GeoTiff()
    {
        ParentExtender = Tiff.SetTagExtender(tiff =>
        {
            TiffFieldInfo[] fields =
            [
                new(TiffTag.GEOTIFF_MODELPIXELSCALETAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelPixelScale"),
                new(TiffTag.GEOTIFF_MODELTIEPOINTTAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTiepoint"),
                new(TiffTag.GEOTIFF_MODELTRANSFORMATIONTAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTransformation"),
                new(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, -1, -1, TiffType.SHORT, FieldBit.Custom, false, true, "GeoKeyDirectory"),
                new(TiffTag.GDAL_NODATA, -1, -1, TiffType.ASCII, FieldBit.Custom, false, false, "GDALNoData"),
            ];
            tiff.MergeFieldInfo(fields, fields.Length);
            ParentExtender?.Invoke(tiff);
        });
    }

    /// <summary>Opens a file with the GeoTIFF tags known.</summary>
    internal static Tiff? Open(string path, string mode) => Tiff.Open(path, mode);

    internal static Dataset Read(Tiff tiff)
    {
        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        int samples = tiff.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 1;
        int bits = tiff.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 8;
        var format = (SampleFormat)(tiff.GetField(TiffTag.SAMPLEFORMAT)?[0].ToInt() ?? (int)SampleFormat.UINT);
        var photometric = (Photometric)(tiff.GetField(TiffTag.PHOTOMETRIC)?[0].ToInt() ?? (int)Photometric.MINISBLACK);
        var planar = (PlanarConfig)(tiff.GetField(TiffTag.PLANARCONFIG)?[0].ToInt() ?? (int)PlanarConfig.CONTIG);
        var type = (format, bits) switch
        {
            (SampleFormat.IEEEFP, 32) => DataType.GDT_Float32,
            (SampleFormat.IEEEFP, 64) => DataType.GDT_Float64,
            (SampleFormat.INT, 16) => DataType.GDT_Int16,
            (SampleFormat.INT, 32) => DataType.GDT_Int32,
            (_, 8) => DataType.GDT_Byte,
            (_, 16) => DataType.GDT_UInt16,
            (_, 32) => DataType.GDT_UInt32,
            _ => throw new ApplicationException($"{bits}-bit samples of format {format} are not supported."),
        };
        var bands = Enumerable.Range(0, samples).Select(_ => new Band(width, height, type)).ToArray();
        for (var b = 0; b < samples; b++)
        {
            bands[b].Interpretation = photometric switch
            {
                Photometric.RGB when b < 3 => ColorInterp.GCI_RedBand + b,
                Photometric.RGB when b == 3 => ColorInterp.GCI_AlphaBand,
                Photometric.PALETTE => ColorInterp.GCI_PaletteIndex,
                Photometric.MINISBLACK when b == 0 => ColorInterp.GCI_GrayIndex,
                _ => ColorInterp.GCI_Undefined,
            };
        }
        ReadPixels(tiff, bands, width, height, bits / 8, planar);

        var noDataText = tiff.GetField(TiffTag.GDAL_NODATA)?[0].ToString()?.Trim('\0', ' ');
        if (double.TryParse(noDataText, NumberStyles.Float, CultureInfo.InvariantCulture, out var noData))
            foreach (var band in bands)
                band.SetNoData(noData);

        var dataset = new Dataset(width, height, bands, null);
        var keys = ReadGeoKeys(tiff);
        var scale = Doubles(tiff, TiffTag.GEOTIFF_MODELPIXELSCALETAG);
        var tiePoints = Doubles(tiff, TiffTag.GEOTIFF_MODELTIEPOINTTAG);
        var matrix = Doubles(tiff, TiffTag.GEOTIFF_MODELTRANSFORMATIONTAG);
        double[]? transform = null;
        if (matrix is { Length: >= 16 })
            transform = [matrix[3], matrix[0], matrix[1], matrix[7], matrix[4], matrix[5]];
        else if (scale is { Length: >= 2 } && tiePoints is { Length: >= 6 })
            transform = [tiePoints[3] - tiePoints[0] * scale[0], scale[0], 0, tiePoints[4] + tiePoints[1] * scale[1], 0, -scale[1]];
        else if (tiePoints is { Length: >= 6 })
            dataset.GcpCount = tiePoints.Length / 6;
        if (transform != null)
        {
            if (keys.GetValueOrDefault(GtRasterTypeGeoKey) == RasterPixelIsPoint)
            {
                // The tie point names a cell's centre; the geotransform names its outer corner.
                transform[0] -= (transform[1] + transform[2]) / 2;
                transform[3] -= (transform[4] + transform[5]) / 2;
            }
            dataset.SetGeoTransform(transform);
        }
        var epsg = keys.GetValueOrDefault(ProjectedCsTypeGeoKey, keys.GetValueOrDefault(GeographicTypeGeoKey));
        var srs = new OSR.SpatialReference(string.Empty);
        if (epsg is > 0 and < 32767 && srs.ImportFromEPSG(epsg) == OGR.Ogr.OGRERR_NONE)
            dataset.SpatialRef = srs;
        return dataset;
    }

    private static void ReadPixels(Tiff tiff, Band[] bands, int width, int height, int bytes, PlanarConfig planar)
    {
        var samples = bands.Length;
        if (tiff.IsTiled())
        {
            int tileWidth = tiff.GetField(TiffTag.TILEWIDTH)[0].ToInt();
            int tileHeight = tiff.GetField(TiffTag.TILELENGTH)[0].ToInt();
            var tile = new byte[tiff.TileSize()];
            for (var y = 0; y < height; y += tileHeight)
                for (var x = 0; x < width; x += tileWidth)
                    for (short s = 0; s < (planar == PlanarConfig.SEPARATE ? samples : 1); s++)
                    {
                        tiff.ReadTile(tile, 0, x, y, 0, s);
                        for (var row = 0; row < tileHeight && y + row < height; row++)
                            for (var column = 0; column < tileWidth && x + column < width; column++)
                                if (planar == PlanarConfig.SEPARATE)
                                    bands[s].Values[(y + row) * width + x + column] = Sample(tile, (row * tileWidth + column) * bytes, bands[s].DataType);
                                else
                                    for (var b = 0; b < samples; b++)
                                        bands[b].Values[(y + row) * width + x + column] =
                                            Sample(tile, ((row * tileWidth + column) * samples + b) * bytes, bands[b].DataType);
                    }
            return;
        }
        var line = new byte[tiff.ScanlineSize()];
        for (short s = 0; s < (planar == PlanarConfig.SEPARATE ? samples : 1); s++)
            for (var row = 0; row < height; row++)
            {
                if (!tiff.ReadScanline(line, row, s))
                    throw new ApplicationException($"Could not read row {row} of the raster.");
                for (var column = 0; column < width; column++)
                    if (planar == PlanarConfig.SEPARATE)
                        bands[s].Values[row * width + column] = Sample(line, column * bytes, bands[s].DataType);
                    else
                        for (var b = 0; b < samples; b++)
                            bands[b].Values[row * width + column] = Sample(line, (column * samples + b) * bytes, bands[b].DataType);
            }
    }

    private static double Sample(byte[] data, int offset, DataType type) => type switch
    {
        DataType.GDT_Byte => data[offset],
        DataType.GDT_UInt16 => BitConverter.ToUInt16(data, offset),
        DataType.GDT_Int16 => BitConverter.ToInt16(data, offset),
        DataType.GDT_UInt32 => BitConverter.ToUInt32(data, offset),
        DataType.GDT_Int32 => BitConverter.ToInt32(data, offset),
        DataType.GDT_Float32 => BitConverter.ToSingle(data, offset),
        _ => BitConverter.ToDouble(data, offset),
    };

    private static double[]? Doubles(Tiff tiff, TiffTag tag) =>
        tiff.GetField(tag) is { Length: >= 2 } field ? field[1].ToDoubleArray() : null;

    private static Dictionary<int, int> ReadGeoKeys(Tiff tiff)
    {
        var keys = new Dictionary<int, int>();
        if (tiff.GetField(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG) is not { Length: >= 2 } field)
            return keys;
        var directory = field[1].ToShortArray().Select(v => (int)(ushort)v).ToArray();
        // Header of four, then four shorts a key: id, location (0: the value itself), count, value.
        for (var i = 4; i + 3 < directory.Length && (i - 4) / 4 < directory[3]; i += 4)
            if (directory[i + 1] == 0)
                keys[directory[i]] = directory[i + 3];
        return keys;
    }

    internal static void Write(string path, Dataset dataset, Band[] bands, double[]? transform)
    {
        var type = bands[0].DataType;
        var (bits, format) = type switch
        {
            DataType.GDT_Byte => (8, SampleFormat.UINT),
            DataType.GDT_UInt16 => (16, SampleFormat.UINT),
            DataType.GDT_Int16 => (16, SampleFormat.INT),
            DataType.GDT_UInt32 => (32, SampleFormat.UINT),
            DataType.GDT_Int32 => (32, SampleFormat.INT),
            DataType.GDT_Float32 => (32, SampleFormat.IEEEFP),
            _ => (64, SampleFormat.IEEEFP),
        };
        int width = dataset.RasterXSize, height = dataset.RasterYSize, samples = bands.Length, bytes = bits / 8;
        Tiff.SetErrorHandler(null);
        using var tiff = Open(path, "w") ?? throw new ApplicationException($"Attempt to create new tiff file '{path}' failed.");
        tiff.SetField(TiffTag.IMAGEWIDTH, width);
        tiff.SetField(TiffTag.IMAGELENGTH, height);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, samples);
        tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
        tiff.SetField(TiffTag.SAMPLEFORMAT, format);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        // Only grey or RGB is written, so a palette band's interpretation and colour table are
        // lost, which GDAL keeps.
        tiff.SetField(TiffTag.PHOTOMETRIC, samples >= 3 && bands[0].Interpretation == ColorInterp.GCI_RedBand ? Photometric.RGB : Photometric.MINISBLACK);
        if (samples == 4 && bands[3].Interpretation == ColorInterp.GCI_AlphaBand)
            tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
        tiff.SetField(TiffTag.ROWSPERSTRIP, height);
        tiff.SetField(TiffTag.COMPRESSION, Compression.NONE);
        if (transform != null)
        {
            if (transform[2] == 0 && transform[4] == 0)
            {
                tiff.SetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG, 3, new[] { transform[1], -transform[5], 0.0 });
                tiff.SetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG, 6, new[] { 0.0, 0.0, 0.0, transform[0], transform[3], 0.0 });
            }
            else
            {
                tiff.SetField(TiffTag.GEOTIFF_MODELTRANSFORMATIONTAG, 16, new[]
                {
                    transform[1], transform[2], 0, transform[0], transform[4], transform[5], 0, transform[3],
                    0, 0, 0, 0, 0, 0, 0, 1.0,
                });
            }
        }
        var epsg = dataset.SpatialRef?.IdentifyEpsg();
        if (epsg != null)
        {
            var geographic = dataset.SpatialRef!.IsGeographic() != 0;
            short[] directory =
            [
                1, 1, 0, 3,
                GtModelTypeGeoKey, 0, 1, (short)(geographic ? 2 : 1),
                GtRasterTypeGeoKey, 0, 1, 1,
                (short)(geographic ? GeographicTypeGeoKey : ProjectedCsTypeGeoKey), 0, 1, (short)(ushort)epsg.Value,
            ];
            tiff.SetField(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, directory.Length, directory);
        }
        if (bands[0].NoData is { } noData)
            tiff.SetField(TiffTag.GDAL_NODATA, noData.ToString("R", CultureInfo.InvariantCulture));

        var line = new byte[width * samples * bytes];
        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
                for (var b = 0; b < samples; b++)
                    PutSample(line, ((column * samples) + b) * bytes, type, bands[b].Values[row * width + column]);
            tiff.WriteScanline(line, row);
        }
        tiff.WriteDirectory();
    }

    private static void PutSample(byte[] data, int offset, DataType type, double value)
    {
        // Only Byte is rounded and clamped, while the other integer types are cast, so fractions
        // are truncated and out-of-range values are not saturated, whereas GDAL rounds and clamps
        // for every integer type.
        byte[] bytes = type switch
        {
            DataType.GDT_Byte => [(byte)Math.Clamp(Math.Round(value), 0, 255)],
            DataType.GDT_UInt16 => BitConverter.GetBytes((ushort)value),
            DataType.GDT_Int16 => BitConverter.GetBytes((short)value),
            DataType.GDT_UInt32 => BitConverter.GetBytes((uint)value),
            DataType.GDT_Int32 => BitConverter.GetBytes((int)value),
            DataType.GDT_Float32 => BitConverter.GetBytes((float)value),
            _ => BitConverter.GetBytes(value),
        };
        bytes.CopyTo(data, offset);
    }
}

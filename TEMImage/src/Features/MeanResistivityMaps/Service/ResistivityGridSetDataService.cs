/*
 * Serves saved mean-resistivity grid sets: it lists summaries from the repository, loads payloads
 * for display through the coordinator, exports rendered layers as georeferenced PNG or GeoTIFF
 * files, and deletes grid sets. Payloads pass through a lock-guarded in-memory cache keyed by
 * grid-set id. The cache is filled on repository loads and whenever the coordinator reports a
 * saved grid set, and it is emptied when the workspace path changes. Both exports ask the map
 * builder to render in EPSG 4326. They write one file set per layer, in layer-index order, into a
 * folder named after the chosen output file.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Models;
using TEMImage.Shared.Contracts.MeanResistivityMaps;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Geospatial;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class ResistivityGridSetDataService : IResistivityGridSetDataContract
{
    private const int GisExportEpsg = 4326;
    private readonly IResistivityGridSetRepository _repository;
    private readonly IMeanResistivityMapsCoordinator _coordinator;
    private readonly IMeanResistivityMapBuilder _mapBuilder;
    private readonly ILogger<ResistivityGridSetDataService> _logger;
    /// <summary>
    /// Written verbatim into every .prj file and set as the GeoTIFF projection, so it must describe
    /// the same system as GisExportEpsg, which is the code the layers are rendered in.
    /// </summary>
    private const string Wgs84Wkt = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433],AUTHORITY[\"EPSG\",\"4326\"]]";

    // Cache for loaded payloads (keyed by GridSetId)
    private readonly Dictionary<long, MeanResistivityGridPayload> _payloadCache = new();
    /// <summary>
    /// Guards every access to _payloadCache; each locked block is short and never spans an await.
    /// </summary>
    private readonly object _payloadCacheLock = new();

    public ResistivityGridSetDataService(
        IResistivityGridSetRepository repository,
        IMeanResistivityMapsCoordinator coordinator,
        IMeanResistivityMapBuilder mapBuilder,
        IWorkspacePathProviderContract workspacePath,
        ILogger<ResistivityGridSetDataService> logger)
    {
        _repository = repository;
        _coordinator = coordinator;
        _mapBuilder = mapBuilder;
        _logger = logger;

        // Clear the payload cache when the workspace changes.
        workspacePath.PropertyChanged += (_, e) =>
        {
            // Only CurrentPath changes clear the cache, so payloads loaded in one workspace are
            // not served after switching to another.
            if (e.PropertyName == nameof(IWorkspacePathProviderContract.CurrentPath))
            {
                ClearPayloadCache();
            }
        };

        // Forward new grid sets from the coordinator and cache freshly saved payloads.
        _coordinator.GridSetCreated += inversionRunId => GridSetCreated?.Invoke(inversionRunId);
        // A payload saved through the coordinator goes straight into the cache, so displaying or
        // exporting it next does not read the repository.
        _coordinator.GridSetSaved += CachePayload;
    }

    private void ClearPayloadCache()
    {
        lock (_payloadCacheLock)
        {
            _payloadCache.Clear();
        }
    }

    public async Task<IReadOnlyList<ResistivityGridSetSummaryDto>> GetGridSetSummariesAsync(long inversionRunId)
    {
        var summaries = await _repository.GetSummariesByInversionRunAsync(inversionRunId);
        // Each repository summary becomes a DTO carrying id, run id, name and creation time; a run
        // with no grid sets gives an empty list.
        return summaries
            .Select(s => new ResistivityGridSetSummaryDto(s.Id, s.InversionRunId, s.Name, s.CreatedUtc))
            .ToList();
    }

    /// <summary>
    /// Fails with InvalidOperationException from GetPayloadAsync if the grid set does not exist,
    /// before anything is shown.
    /// </summary>
    public async Task LoadAndDisplayGridSetAsync(
        long inversionRunId,
        long gridSetId,
        CancellationToken ct = default)
    {
        // Load payload from cache or repository
        MeanResistivityGridPayload payload = await GetPayloadAsync(gridSetId);

        // Display using coordinator
        await _coordinator.LoadSavedGridAsync(inversionRunId, gridSetId, payload, ct);
    }

    public async Task<ResistivityGridSetGisExportResultDto> ExportGridSetToGisAsync(
        long inversionRunId,
        long gridSetId,
        string outputPngPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPngPath);

        MeanResistivityGridPayload payload = await GetPayloadAsync(gridSetId);
        // The payload is rendered in EPSG 4326 with no second argument; the resulting layers
        // supply the PNG bytes and extents written below.
        IReadOnlyList<MeanResistivityMapLayer> layers = await _mapBuilder.RenderFromPayloadAsync(
            payload,
            null,
            ct,
            GisExportEpsg);
        if (layers.Count == 0)
        {
            throw new InvalidOperationException("The saved grid set contains no exportable resistivity layers.");
        }

        // The output always gets a .png name. For example, out/maps.tif becomes out/maps.png, the
        // folder out/maps is created, and layer index 0 is written as out/maps/maps_L1.png with
        // maps_L1.pgw and maps_L1.prj beside it.
        string normalizedPngPath = Path.ChangeExtension(outputPngPath, ".png");
        // A root path has no directory name, so the current directory is used instead.
        string parentFolder = Path.GetDirectoryName(normalizedPngPath) ?? Directory.GetCurrentDirectory();
        string exportDirectory = Path.Combine(parentFolder, Path.GetFileNameWithoutExtension(normalizedPngPath));
        Directory.CreateDirectory(exportDirectory);

        string baseName = Path.Combine(exportDirectory, Path.GetFileNameWithoutExtension(normalizedPngPath));
        // Each layer produces three files: the image, its world file and its projection file.
        var exportedFiles = new List<string>(layers.Count * 3);

        // Layers are written in ascending LayerIndex order, and the file suffix is one-based, so
        // index 0 becomes _L1.
        foreach (MeanResistivityMapLayer layer in layers.OrderBy(static layer => layer.LayerIndex))
        {
            // Cancellation is checked between layers; files already written for earlier layers
            // stay on disk.
            ct.ThrowIfCancellationRequested();

            string pngPath = $"{baseName}_L{layer.LayerIndex + 1}.png";
            string pgwPath = Path.ChangeExtension(pngPath, ".pgw");
            string prjPath = Path.ChangeExtension(pngPath, ".prj");

            (int width, int height) = ReadPngDimensions(layer.PngBytes);
            // Width and height come from the PNG header; (0, 0) means the bytes were not
            // recognised, and the pixel sizes below would otherwise come out infinite.
            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException($"Could not determine the image dimensions for grid layer {layer.LayerIndex + 1}.");
            }

            // Pixel size is the extent divided by the pixel count; for example, an extent 2.0 wide
            // over 400 pixels gives 0.005 per pixel.
            double pixelWidth = layer.Extent.Width / width;
            double pixelHeight = layer.Extent.Height / height;
            // The world-file lines are, in order: x pixel size, two rotation terms, negative y
            // pixel size (rows run downward), then x and y of the centre of the top-left pixel.
            // The centre explains the half-pixel shift: with MinX 10 and pixel width 0.005 the
            // fifth line is 10.0025. G17 with the invariant culture keeps full precision and a dot
            // as the decimal separator.
            string[] worldFile =
            [
                pixelWidth.ToString("G17", CultureInfo.InvariantCulture),
                "0",
                "0",
                (-pixelHeight).ToString("G17", CultureInfo.InvariantCulture),
                (layer.Extent.MinX + 0.5 * pixelWidth).ToString("G17", CultureInfo.InvariantCulture),
                (layer.Extent.MaxY - 0.5 * pixelHeight).ToString("G17", CultureInfo.InvariantCulture)
            ];

            // A failure part-way through throws and leaves files already written for this and
            // earlier layers in place.
            await File.WriteAllBytesAsync(pngPath, layer.PngBytes, ct);
            await File.WriteAllLinesAsync(pgwPath, worldFile, ct);
            await File.WriteAllTextAsync(prjPath, Wgs84Wkt, ct);

            exportedFiles.Add(pngPath);
            exportedFiles.Add(pgwPath);
            exportedFiles.Add(prjPath);
        }

        _logger.LogInformation(
            "Exported {LayerCount} layers of grid set {GridSetId} as georeferenced PNG to {Folder}",
            layers.Count,
            gridSetId,
            exportDirectory);

        // The result reports the layer count and every written path in write order.
        return new ResistivityGridSetGisExportResultDto(layers.Count, exportedFiles);
    }

    public async Task<ResistivityGridSetGisExportResultDto> ExportGridSetToGeoTiffAsync(
        long inversionRunId,
        long gridSetId,
        string outputTiffPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputTiffPath);

        MeanResistivityGridPayload payload = await GetPayloadAsync(gridSetId);
        IReadOnlyList<MeanResistivityMapLayer> layers = await _mapBuilder.RenderFromPayloadAsync(
            payload,
            null,
            ct,
            GisExportEpsg);
        if (layers.Count == 0)
        {
            throw new InvalidOperationException("The saved grid set contains no exportable resistivity layers.");
        }

        // A .tif or .tiff extension in any letter case is kept, and anything else is replaced with
        // .tif. For example, grid.TIFF produces files ending in lowercase .tiff, while grid.dat
        // becomes grid.tif.
        string normalizedBasePath = Path.GetExtension(outputTiffPath).Equals(".tif", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(outputTiffPath).Equals(".tiff", StringComparison.OrdinalIgnoreCase)
            ? outputTiffPath
            : Path.ChangeExtension(outputTiffPath, ".tif");
        string outputExtension = Path.GetExtension(normalizedBasePath).Equals(".tiff", StringComparison.OrdinalIgnoreCase)
            ? ".tiff"
            : ".tif";
        string parentFolder = Path.GetDirectoryName(normalizedBasePath) ?? Directory.GetCurrentDirectory();
        string exportDirectory = Path.Combine(parentFolder, Path.GetFileNameWithoutExtension(normalizedBasePath));
        Directory.CreateDirectory(exportDirectory);

        string baseName = Path.Combine(exportDirectory, Path.GetFileNameWithoutExtension(normalizedBasePath));
        // One GeoTIFF is written per layer, so the capacity equals the layer count.
        var exportedFiles = new List<string>(layers.Count);

        // Called once before the loop, ahead of WriteGeoTiff's lookup of the GDAL GeoTIFF driver
        // by name.
        GdalStartup.EnsureStarted();

        foreach (MeanResistivityMapLayer layer in layers.OrderBy(static layer => layer.LayerIndex))
        {
            ct.ThrowIfCancellationRequested();

            // Uses the same one-based _L suffix as the PNG export, with the extension chosen
            // above.
            string geoTiffPath = $"{baseName}_L{layer.LayerIndex + 1}{outputExtension}";
            WriteGeoTiff(geoTiffPath, layer);
            exportedFiles.Add(geoTiffPath);
        }

        _logger.LogInformation(
            "Exported {LayerCount} layers of grid set {GridSetId} as GeoTIFF to {Folder}",
            layers.Count,
            gridSetId,
            exportDirectory);

        return new ResistivityGridSetGisExportResultDto(layers.Count, exportedFiles);
    }

    public void ClearDisplay()
    {
        // Clears everything the coordinator displays, unlike the overload below, which removes a
        // single grid set.
        _coordinator.Clear();
    }

    public void ClearDisplay(long gridSetId)
    {
        // Only remove this grid set from the display; other layers stay visible.
        _coordinator.ClearGridSet(gridSetId);
    }

    public async Task<bool> DeleteGridSetAsync(long gridSetId)
    {
        // A false result means nothing was removed; the cache and the display are then left
        // untouched.
        bool deleted = await _repository.DeleteAsync(gridSetId);
        if (!deleted)
        {
            _logger.LogWarning(
                "Grid set {GridSetId} was not deleted: it no longer exists in the database",
                gridSetId);
            return false;
        }

        lock (_payloadCacheLock)
        {
            // Dropping the cached payload keeps a later load of this id from returning the deleted
            // data.
            _payloadCache.Remove(gridSetId);
        }

        // The whole display is cleared, not only the deleted grid set.
        _coordinator.Clear();

        _logger.LogInformation("Deleted grid set {GridSetId}", gridSetId);
        return true;
    }

    /// <summary>
    /// Handler for the coordinator's GridSetSaved event; it overwrites any payload already cached
    /// under the same id.
    /// </summary>
    private void CachePayload(long gridSetId, MeanResistivityGridPayload payload)
    {
        lock (_payloadCacheLock)
        {
            _payloadCache[gridSetId] = payload;
        }
    }

    /// <summary>
    /// Raises GridSetCreated directly, with the same effect as the forwarded coordinator event.
    /// </summary>
    internal void RaiseGridSetCreated(long inversionRunId)
    {
        GridSetCreated?.Invoke(inversionRunId);
    }

    /// <summary>
    /// Drops one cached payload so that the next GetPayloadAsync call reads it from the repository
    /// again.
    /// </summary>
    internal void InvalidateCache(long gridSetId)
    {
        lock (_payloadCacheLock)
        {
            _payloadCache.Remove(gridSetId);
        }
    }

    public event Action<long>? GridSetCreated;

    /// <summary>
    /// Gets a grid set payload from cache or database, caching it if loaded.
    /// </summary>
    private async Task<MeanResistivityGridPayload> GetPayloadAsync(long gridSetId)
    {
        // The lock is released before the repository await, so two concurrent misses for one id
        // each load it, and the later store wins.
        lock (_payloadCacheLock)
        {
            if (_payloadCache.TryGetValue(gridSetId, out var cachedPayload))
            {
                return cachedPayload;
            }
        }

        // Load from repository
        var gridSet = await _repository.GetByIdAsync(gridSetId);
        // A missing grid set throws instead of returning null, so display and both exports fail
        // before rendering anything.
        if (gridSet == null)
        {
            throw new InvalidOperationException($"Grid set with ID {gridSetId} not found.");
        }

        // Cache it
        lock (_payloadCacheLock)
        {
            _payloadCache[gridSetId] = gridSet.Payload;
        }

        return gridSet.Payload;
    }

    /// <summary>
    /// Returns (0, 0) when there are fewer than 24 bytes or when the fixed signature bytes or the
    /// header chunk-type bytes do not match. Otherwise it reads width and height as big-endian
    /// 32-bit integers from bytes 16–19 and 20–23.
    /// </summary>
    private static (int Width, int Height) ReadPngDimensions(byte[] png)
    {
        if (png.Length < 24 ||
            png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47 ||
            png[12] != 0x49 || png[13] != 0x48 || png[14] != 0x44 || png[15] != 0x52)
        {
            return (0, 0);
        }

        // Big-endian assembly; for example, bytes 00 00 01 90 give 400.
        int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        return (width, height);
    }

    /// <summary>
    /// Decodes the layer's PNG with SkiaSharp and creates a four-band byte GeoTIFF of the same
    /// size. It then sets the geotransform and the WGS 84 projection, and splits the pixels into
    /// red, green, blue and alpha bands.
    /// </summary>
    private static void WriteGeoTiff(string path, MeanResistivityMapLayer layer)
    {
        using SkiaSharp.SKBitmap bitmap = SkiaSharp.SKBitmap.Decode(layer.PngBytes)
            ?? throw new InvalidOperationException($"Could not decode rendered grid layer {layer.LayerIndex + 1} for GeoTIFF export.");

        if (bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            throw new InvalidOperationException($"Grid layer {layer.LayerIndex + 1} has invalid image dimensions.");
        }

        OSGeo.GDAL.Driver driver = OSGeo.GDAL.Gdal.GetDriverByName("GTiff")
            ?? throw new InvalidOperationException("The GDAL GeoTIFF driver is unavailable.");
        // Requests a tiled layout, DEFLATE compression and RGB photometric interpretation; the
        // fourth band is marked as alpha in WriteBand.
        string[] creationOptions = ["TILED=YES", "COMPRESS=DEFLATE", "PHOTOMETRIC=RGB"];
        using OSGeo.GDAL.Dataset dataSet = driver.Create(
            path,
            bitmap.Width,
            bitmap.Height,
            4,
            OSGeo.GDAL.DataType.GDT_Byte,
            creationOptions) ?? throw new InvalidOperationException($"Could not create GeoTIFF '{path}'.");

        double pixelWidth = layer.Extent.Width / bitmap.Width;
        double pixelHeight = layer.Extent.Height / bitmap.Height;
        // GDAL geotransform order: top-left x, pixel width, row rotation, top-left y, column
        // rotation, negative pixel height. Unlike the world file, it anchors at the pixel corner,
        // so MinX and MaxY are used without a half-pixel shift.
        dataSet.SetGeoTransform([
            layer.Extent.MinX,
            pixelWidth,
            0,
            layer.Extent.MaxY,
            0,
            -pixelHeight
        ]);
        dataSet.SetProjection(Wgs84Wkt);

        // Each band holds width times height bytes in row-major order, so pixel (x, y) lands at y
        // * width + x.
        var redBand = new byte[bitmap.Width * bitmap.Height];
        var greenBand = new byte[bitmap.Width * bitmap.Height];
        var blueBand = new byte[bitmap.Width * bitmap.Height];
        var alphaBand = new byte[bitmap.Width * bitmap.Height];

        int pixelIndex = 0;
        for (int y = 0; y < bitmap.Height; y++)
        {
            for (int x = 0; x < bitmap.Width; x++)
            {
                SkiaSharp.SKColor color = bitmap.GetPixel(x, y);
                redBand[pixelIndex] = color.Red;
                greenBand[pixelIndex] = color.Green;
                blueBand[pixelIndex] = color.Blue;
                alphaBand[pixelIndex] = color.Alpha;
                pixelIndex++;
            }
        }

        WriteBand(dataSet, 1, redBand, OSGeo.GDAL.ColorInterp.GCI_RedBand);
        WriteBand(dataSet, 2, greenBand, OSGeo.GDAL.ColorInterp.GCI_GreenBand);
        WriteBand(dataSet, 3, blueBand, OSGeo.GDAL.ColorInterp.GCI_BlueBand);
        WriteBand(dataSet, 4, alphaBand, OSGeo.GDAL.ColorInterp.GCI_AlphaBand);
        // Flushes the written bands to the file before the dataset is disposed at the end of the
        // method.
        dataSet.FlushCache();
    }

    private static void WriteBand(
        OSGeo.GDAL.Dataset dataSet,
        int bandIndex,
        byte[] values,
        OSGeo.GDAL.ColorInterp colorInterpretation)
    {
        using OSGeo.GDAL.Band band = dataSet.GetRasterBand(bandIndex);
        band.SetColorInterpretation(colorInterpretation);
        // Writes the whole band in one call. The buffer size equals the raster size, and zero
        // pixel and line spacing tell GDAL the rows are tightly packed, as the arrays built in
        // WriteGeoTiff are.
        band.WriteRaster(
            0,
            0,
            dataSet.RasterXSize,
            dataSet.RasterYSize,
            values,
            dataSet.RasterXSize,
            dataSet.RasterYSize,
            0,
            0);
    }
}

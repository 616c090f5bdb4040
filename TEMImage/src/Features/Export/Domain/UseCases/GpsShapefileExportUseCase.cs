/*
 * Writes a project's GPS positions, either raw readings or station readings, to an ESRI point
 * shapefile in WGS84 through GDAL/OGR. Both public export methods load ordered records from the
 * repository, check for cancellation and pass the records to WriteShapefile with a source label.
 * WriteShapefile removes any earlier shapefile with the same base name and creates the data
 * source, the layer and five attribute fields. It then writes one point feature for each record
 * that passes HasValidWgs84 and flushes everything to disk.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using OSGeo.OGR;
using OSGeo.OSR;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Geospatial;

namespace TEMImage.Features.Export.Domain.UseCases;

public class GpsShapefileExportUseCase : IGpsExporter
{
    private readonly IDataRepository _dataRepository;
    private readonly ILogger<GpsShapefileExportUseCase> _logger;

    public string FormatName => "GPS Shapefile";
    public string FileExtension => "shp";
    public string DescriptionKey => "Export_FormatDexc_Shp";

    public GpsShapefileExportUseCase(IDataRepository dataRepository, ILogger<GpsShapefileExportUseCase> logger)
    {
        _dataRepository = dataRepository;
        _logger = logger;
    }

    public async Task ExportRawDataAsync(long projectId, string path, CancellationToken ct = default)
    {
        var raw = await _dataRepository.GetOrderedRawDataAsync(projectId, ct);
        ct.ThrowIfCancellationRequested();
        WriteShapefile(raw, path, "RAW", ct);
    }

    public async Task ExportStationDataAsync(long projectId, string path, CancellationToken ct = default)
    {
        var stations = await _dataRepository.GetOrderedStationDataAsync(projectId, ct);
        ct.ThrowIfCancellationRequested();
        WriteShapefile(stations, path, "STATION", ct);
    }

    private void WriteShapefile(IEnumerable<ExportData> records, string shapefilePath, string sourceLabel, CancellationToken ct)
    {
        // The caller's extension is always replaced, so a path ending in ".txt" ends in ".shp"
        // before any file is touched.
        shapefilePath = Path.ChangeExtension(shapefilePath, FileExtension);
        GdalStartup.EnsureStarted();

        // Every sidecar file of an earlier export with the same base name is removed first, so an
        // old .dbf or .prj cannot pair with the new geometry.
        DeleteExistingShapefile(shapefilePath);

        using var driver = Ogr.GetDriverByName("ESRI Shapefile")
            ?? throw new InvalidOperationException("ESRI Shapefile driver unavailable.");

        using var dataSource = driver.CreateDataSource(shapefilePath, null)
            ?? throw new InvalidOperationException("Unable to create shapefile.");

        using var spatialRef = new SpatialReference(string.Empty);
        // EPSG 4326 is WGS84 geographic coordinates, which matches the latitude and longitude
        // stored on each record.
        spatialRef.ImportFromEPSG(4326);

        var layerName = Path.GetFileNameWithoutExtension(shapefilePath);
        using var layer = dataSource.CreateLayer(layerName, spatialRef, wkbGeometryType.wkbPoint, null)
            ?? throw new InvalidOperationException("Unable to create shapefile layer.");

        // SOURCE has width 8 so it can hold the longer label, "STATION". TIME_UTC has width 32,
        // which fits the 28-character round-trip form of a UTC timestamp.
        CreateField(layer, "SOURCE", FieldType.OFTString, 8);
        CreateField(layer, "LINE_NO", FieldType.OFTInteger);
        CreateField(layer, "STATION", FieldType.OFTInteger);
        CreateField(layer, "ELEV_M", FieldType.OFTReal, 18, 3);
        CreateField(layer, "TIME_UTC", FieldType.OFTString, 32);

        var layerDefn = layer.GetLayerDefn();
        var pointsWritten = 0;

        foreach (var record in records)
        {
            // Cancellation is checked before each record, so a long export stops between features.
            ct.ThrowIfCancellationRequested();
            if (!HasValidWgs84(record))
                continue;

            using var geom = new Geometry(wkbGeometryType.wkbPoint);
            // X is longitude and Y is latitude.
            geom.AddPoint_2D(record.Longitude, record.Latitude);

            using var feature = new Feature(layerDefn);
            feature.SetGeometry(geom);
            feature.SetField("SOURCE", sourceLabel);
            feature.SetField("LINE_NO", record.LineNumber);
            // A record without a station id leaves STATION unset rather than writing zero.
            if (record.StationId.HasValue)
                feature.SetField("STATION", record.StationId.Value);
            feature.SetField("ELEV_M", record.Elevation);
            // DateTime.MinValue marks a missing time and leaves TIME_UTC unset. ToUniversalTime
            // treats a timestamp of Unspecified kind as local time.
            if (record.TimeStamp != DateTime.MinValue)
                feature.SetField("TIME_UTC", record.TimeStamp.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));

            // A non-zero OGR error code from any single feature aborts the whole export.
            if (layer.CreateFeature(feature) != 0)
                throw new InvalidOperationException("Failed to write GPS feature to shapefile.");

            pointsWritten++;
        }

        // The layer and data source are flushed before the using declarations dispose them at the
        // end of the method. The logged count excludes skipped records.
        layer.SyncToDisk();
        dataSource.SyncToDisk();
        _logger.LogInformation("Exported {Count} {Source} GPS positions to {Path}", pointsWritten, sourceLabel, shapefilePath);
    }

    /// <summary>
    /// A record counts as positioned only when both latitude and longitude differ from zero by more
    /// than 1e-9. Any point lying exactly on zero latitude or zero longitude is dropped.
    /// </summary>
    private static bool HasValidWgs84(ExportData record)
        => Math.Abs(record.Latitude) > 1e-9 && Math.Abs(record.Longitude) > 1e-9;

    /// <summary>
    /// Width and precision are applied only when positive, so zero keeps the driver default. The
    /// approx flag of 1 lets the driver adjust a definition it cannot honour exactly. Any other
    /// failure throws.
    /// </summary>
    private static void CreateField(Layer layer, string name, FieldType type, int width = 0, int precision = 0)
    {
        using var fieldDefn = new FieldDefn(name, type);
        if (width > 0) fieldDefn.SetWidth(width);
        if (precision > 0) fieldDefn.SetPrecision(precision);
        if (layer.CreateField(fieldDefn, 1) != 0)
            throw new InvalidOperationException($"Failed to create field '{name}'.");
    }

    /// <summary>
    /// Builds the path without its extension, using the bare name when the path has no directory,
    /// and deletes each listed shapefile component that exists.
    /// </summary>
    private static void DeleteExistingShapefile(string shapefilePath)
    {
        var dir = Path.GetDirectoryName(shapefilePath);
        var baseName = Path.GetFileNameWithoutExtension(shapefilePath);
        var basePath = string.IsNullOrEmpty(dir) ? baseName : Path.Combine(dir, baseName);
        foreach (var ext in new[] { ".shp", ".shx", ".dbf", ".prj", ".cpg", ".qpj" })
        {
            var file = basePath + ext;
            if (File.Exists(file))
                File.Delete(file);
        }
    }
}

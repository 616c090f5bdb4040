/*
 * Writes survey GPS positions to a WGS84 point shapefile, taking them from station-stacked rows,
 * raw-stacked rows or the arrays embedded in a DAT profile. Each public entry point maps its
 * source into private GpsRecord objects and passes them to one shared writer. The writer sets up
 * GDAL/OGR once per process and deletes any earlier shapefile set at the path. It then builds a
 * fixed-schema point layer and writes one feature per record whose latitude and longitude are both
 * present and non-zero. It returns how many features were written.
 */
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using MaxRev.Gdal.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TEMImager.Services;

/// <summary>
/// Exports survey GPS positions to WGS84 point shapefiles via OGR.
/// </summary>
public static class GpsPositionExporter
{
    private static readonly object InitLock = new();
    private static bool _ogrConfigured;

    /// <summary>
    /// Registers OGR/GDAL drivers through MaxRev.Gdal.Core.
    /// </summary>
    private static void EnsureOgrConfigured()
    {
        // Fast path once configuration has finished, so later calls skip the lock.
        if (_ogrConfigured) return;

        lock (InitLock)
        {
            // Checked again under the lock so two threads arriving together configure only once.
            if (_ogrConfigured) return;

            // Native library setup runs before the driver registrations that depend on it.
            GdalBase.ConfigureAll();
            Gdal.AllRegister();
            Ogr.RegisterAll();

            _ogrConfigured = true;
        }
    }

    /// <summary>
    /// Writes StationStack rows when <paramref name="useStationData"/> is true; otherwise RawStack rows.
    /// </summary>
    public static int ExportToShapefile(
        TEMProjectService projectService,
        bool useStationData,
        string shapefilePath)
    {
        if (projectService == null) throw new ArgumentNullException(nameof(projectService));
        if (string.IsNullOrWhiteSpace(shapefilePath))
            throw new ArgumentException("Output path required.", nameof(shapefilePath));

        // ToList copies the current rows; the Select projection stays lazy and runs while the
        // writer enumerates.
        IEnumerable<GpsRecord> records = useStationData
            ? projectService.StationStackData.ToList().Select(GpsRecord.FromStation)
            : projectService.RawStackData.ToList().Select(GpsRecord.FromRaw);

        return ExportRecordsToShapefile(records, shapefilePath, useStationData ? "STATION" : "RAW");
    }

    /// <summary>
    /// Writes the selected DAT profile's embedded GPS arrays.
    /// </summary>
    public static int ExportProfileToShapefile(
        TEMDataBaseService.ProfileDataPayload payload,
        string profileName,
        string shapefilePath)
    {
        if (payload == null) throw new ArgumentNullException(nameof(payload));
        if (string.IsNullOrWhiteSpace(shapefilePath))
            throw new ArgumentException("Output path required.", nameof(shapefilePath));

        // The elevation slot uses the UTMz length when UTMz is non-null, otherwise the Elevation
        // length, matching the preference in FromProfile.
        var counts = new[]
        {
            payload.Latitude?.Length ?? 0,
            payload.Longitude?.Length ?? 0,
            payload.Distance?.Length ?? 0,
            payload.UTMz?.Length ?? payload.Elevation?.Length ?? 0
        };

        // The point count is the shortest non-empty array, and missing arrays are ignored. For
        // example, latitude 120, longitude 120, no distance and UTMz 118 give n = 118. If every
        // array is empty, DefaultIfEmpty yields 0 and the export fails.
        int n = counts.Where(length => length > 0).DefaultIfEmpty(0).Min();
        if (n <= 0) throw new InvalidOperationException("Selected profile does not contain GPS positions.");

        // Station ids become this prefix plus a 1-based index, for example LINE3_1 or LINE3_2.
        string stationPrefix = string.IsNullOrWhiteSpace(profileName) ? "PROFILE" : profileName.Trim();
        return ExportRecordsToShapefile(
            Enumerable.Range(0, n).Select(index => GpsRecord.FromProfile(payload, stationPrefix, index)),
            shapefilePath,
            "PROFILE");
    }

    /// <summary>
    /// Shared writer for all sources; the returned count excludes skipped records, so it can be
    /// lower than the input size.
    /// </summary>
    private static int ExportRecordsToShapefile(IEnumerable<GpsRecord> records, string shapefilePath, string sourceLabel)
    {
        if (records == null) throw new ArgumentNullException(nameof(records));

        EnsureOgrConfigured();
        // Clears the sidecar files of any earlier export with the same base name, so the new layer
        // starts empty.
        DeleteExistingShapefile(shapefilePath);

        using Driver driver = Ogr.GetDriverByName("ESRI Shapefile")
            ?? throw new InvalidOperationException("ESRI Shapefile driver unavailable.");

        using DataSource dataSource = driver.CreateDataSource(shapefilePath, null)
            ?? throw new InvalidOperationException("Unable to create shapefile.");

        using SpatialReference srs = new(string.Empty);
        // EPSG 4326 is WGS84 geographic coordinates, which is what the records carry in Latitude
        // and Longitude.
        srs.ImportFromEPSG(4326);

        // The layer takes the file's base name.
        string layerName = System.IO.Path.GetFileNameWithoutExtension(shapefilePath);
        using Layer layer = dataSource.CreateLayer(layerName, srs, wkbGeometryType.wkbPoint, null)
            ?? throw new InvalidOperationException("Unable to create shapefile layer.");

        // Every field name stays within the 10-character dBASE limit that shapefile attributes
        // impose.
        CreateField(layer, "SOURCE", FieldType.OFTString, width: 8);
        CreateField(layer, "LINE_NO", FieldType.OFTInteger);
        CreateField(layer, "STATIONID", FieldType.OFTString, width: 32);
        CreateField(layer, "PROFILE", FieldType.OFTReal, width: 18, precision: 3);
        CreateField(layer, "TOTALDST", FieldType.OFTReal, width: 18, precision: 3);
        CreateField(layer, "ELEV_M", FieldType.OFTReal, width: 18, precision: 3);
        CreateField(layer, "TIME_UTC", FieldType.OFTString, width: 32);

        FeatureDefn definition = layer.GetLayerDefn();
        int written = 0;
        foreach (GpsRecord record in records)
        {
            // Records with a missing or zero latitude or longitude are dropped silently rather
            // than written at 0,0.
            if (!record.HasValidWgs84()) continue;

            using Geometry geometry = new(wkbGeometryType.wkbPoint);
            // OGR points take x then y, so longitude comes first.
            geometry.AddPoint_2D(record.Longitude!.Value, record.Latitude!.Value);

            using Feature feature = new(definition);
            feature.SetGeometry(geometry);
            feature.SetField("SOURCE", sourceLabel);
            feature.SetField("LINE_NO", record.LineNumber);

            // Optional attributes are set only when present, so absent values stay unset in the
            // table instead of becoming zero or empty.
            if (!string.IsNullOrWhiteSpace(record.StationId))
            {
                feature.SetField("STATIONID", record.StationId);
            }

            if (record.ProfileDistance is { } profile)
            {
                feature.SetField("PROFILE", profile);
            }

            if (record.TotalDistance is { } total)
            {
                feature.SetField("TOTALDST", total);
            }

            if (record.Elevation is { } elevation)
            {
                feature.SetField("ELEV_M", elevation);
            }

            // A default timestamp means no time is known. Profile records use DateTime.MinValue,
            // which equals default, so they never get TIME_UTC.
            if (record.Timestamp != default)
            {
                feature.SetField("TIME_UTC", record.Timestamp.ToUniversalTime().ToString(
                    "o",
                    CultureInfo.InvariantCulture));
            }

            // A non-zero OGR error code stops the export with an exception.
            if (layer.CreateFeature(feature) != 0)
            {
                throw new InvalidOperationException("Failed to write GPS feature to shapefile.");
            }

            written++;
        }

        // Flushes the layer and then the data source, so the files on disk are complete before the
        // count is returned.
        layer.SyncToDisk();
        dataSource.SyncToDisk();
        return written;
    }

    private static void CreateField(
        Layer layer,
        string name,
        FieldType type,
        int width = 0,
        int precision = 0)
    {
        using FieldDefn definition = new FieldDefn(name, type);
        // A zero width or precision leaves the driver's default for that field.
        if (width > 0) definition.SetWidth(width);
        if (precision > 0) definition.SetPrecision(precision);

        // The second argument lets the driver adjust the field definition approximately if it
        // cannot create it exactly.
        if (layer.CreateField(definition, 1) != 0)
        {
            throw new InvalidOperationException($"Failed to create field '{name}'.");
        }
    }

    private static void DeleteExistingShapefile(string shapefilePath)
    {
        string dir = System.IO.Path.GetDirectoryName(shapefilePath) ?? string.Empty;
        string name = System.IO.Path.GetFileNameWithoutExtension(shapefilePath);
        // Without a directory part, the base name resolves relative to the current directory.
        string basePath = string.IsNullOrEmpty(dir) ? name : System.IO.Path.Combine(dir, name);

        // Covers the geometry, index and attribute files along with the projection and codepage
        // sidecars.
        string[] extensions = { ".shp", ".shx", ".dbf", ".prj", ".cpg", ".qpj" };
        foreach (string ext in extensions)
        {
            string file = basePath + ext;
            if (File.Exists(file)) File.Delete(file);
        }
    }

    /// <summary>
    /// Common shape that the three sources are mapped into, so the writer handles them all the same
    /// way.
    /// </summary>
    private sealed class GpsRecord
    {
        public double? Latitude { get; private set; }
        public double? Longitude { get; private set; }
        public double? Elevation { get; private set; }
        public int LineNumber { get; private set; }
        public string StationId { get; private set; }
        public double? ProfileDistance { get; private set; }
        public double? TotalDistance { get; private set; }
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// True when both WGS84 coordinates are present and non-zero.
        /// </summary>
        public bool HasValidWgs84() =>
            Latitude is { } lat &&
            Longitude is { } lon &&
            Math.Abs(lat) > 1e-9 &&
            Math.Abs(lon) > 1e-9;

        /// <summary>
        /// TotalSurveyDistance is carried into TotalDistance, which is written as TOTALDST.
        /// </summary>
        public static GpsRecord FromStation(StationStackData station) =>
            new()
            {
                Latitude = station.Latitude,
                Longitude = station.Longitude,
                Elevation = station.Elevation,
                LineNumber = station.LineNumber,
                StationId = station.StationId,
                ProfileDistance = station.ProfileDistance,
                TotalDistance = station.TotalSurveyDistance,
                Timestamp = station.Timestamp
            };

        public static GpsRecord FromRaw(RawStackData raw) =>
            new()
            {
                Latitude = raw.Latitude,
                Longitude = raw.Longitude,
                Elevation = raw.Elevation,
                LineNumber = raw.LineNumber,
                StationId = raw.StationId,
                ProfileDistance = raw.ProfileDistance,
                TotalDistance = raw.TotalSurveyDistance,
                Timestamp = raw.Timestamp
            };

        /// <summary>
        /// Each array is read only when it is non-null and long enough, so a shorter array gives
        /// null at this index instead of throwing.
        /// </summary>
        public static GpsRecord FromProfile(TEMDataBaseService.ProfileDataPayload payload, string profileName, int index)
        {
            double? elevation = null;
            // UTMz takes precedence over Elevation when both exist.
            if (payload.UTMz != null && index < payload.UTMz.Length) elevation = payload.UTMz[index];
            else if (payload.Elevation != null && index < payload.Elevation.Length) elevation = payload.Elevation[index];

            // Distance fills both the profile and total distance fields, and LineNumber is fixed
            // at 0 because profiles carry no line number.
            return new()
            {
                Latitude = payload.Latitude != null && index < payload.Latitude.Length ? payload.Latitude[index] : null,
                Longitude = payload.Longitude != null && index < payload.Longitude.Length ? payload.Longitude[index] : null,
                Elevation = elevation,
                LineNumber = 0,
                StationId = $"{profileName}_{index + 1}",
                ProfileDistance = payload.Distance != null && index < payload.Distance.Length ? payload.Distance[index] : null,
                TotalDistance = payload.Distance != null && index < payload.Distance.Length ? payload.Distance[index] : null,
                Timestamp = DateTime.MinValue
            };
        }
    }
}

/*
 * Runs the GPS shapefile export against an in-memory repository of three station rows and reads
 * the result back with the NetTopologySuite Esri reader. The export is given a path ending in
 * .txt, and the test looks for gps.shp and gps.prj beside it, so the shapefile is written under
 * the same base name. The row at (0, 0) is dropped, and the others keep their order, coordinates,
 * station number and elevation.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Features.Export.Domain.UseCases;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Geo;

public class GpsShapefileExportTests
{
    /// <summary>The export's rows as the Export feature's repository hands them over.</summary>
    private sealed class Rows(params ExportData[] rows) : IDataRepository
    {
        /// <summary>
        /// Gate counts are zero, and the raw and station queries both return the same rows for any
        /// project id.
        /// </summary>
        public Task<MaxGateCounts> GetMaxGatesAsync(long projectId, CancellationToken ct = default) => Task.FromResult(new MaxGateCounts(0, 0));
        public Task<ICollection<ExportData>> GetOrderedRawDataAsync(long projectId, CancellationToken ct = default) => Task.FromResult<ICollection<ExportData>>(rows);
        public Task<ICollection<ExportData>> GetOrderedStationDataAsync(long projectId, CancellationToken ct = default) => Task.FromResult<ICollection<ExportData>>(rows);
    }

    /// <summary>
    /// The station number sets the minute of the timestamp and the elevation (40 + station), so row
    /// 3 is expected at 43 m.
    /// </summary>
    private static ExportData Row(int station, double lat, double lon) => new()
    {
        TimeStamp = new DateTime(2024, 5, 1, 10, station, 0, DateTimeKind.Utc), LineNumber = 3, StationId = station,
        Latitude = lat, Longitude = lon, Elevation = 40 + station, Current = 1, Moment = MomentType.Low,
    };

    [Fact]
    public async Task Station_positions_are_written_as_a_WGS84_point_shapefile_and_read_back()
    {
        var folder = Directory.CreateTempSubdirectory("temimage-shp-").FullName;
        try
        {
            var export = new GpsShapefileExportUseCase(
                new Rows(Row(1, 56.15, 10.20), Row(2, 0, 0), Row(3, 56.16, 10.21)), NullLogger<GpsShapefileExportUseCase>.Instance);

            await export.ExportStationDataAsync(1, Path.Combine(folder, "gps.txt"));

            var features = Shapefile.ReadAllFeatures(Path.Combine(folder, "gps.shp"));
            // The row without a fix (0, 0) is left out.
            Assert.Equal(2, features.Length);
            var first = Assert.IsType<Point>(features[0].Geometry);
            // Points are stored as (longitude, latitude): row 1's latitude 56.15 and longitude
            // 10.20 come back as Y and X.
            Assert.Equal((10.20, 56.15), (first.X, first.Y));
            Assert.Equal("STATION", features[1].Attributes["SOURCE"]);
            // The second feature is station 3 because station 2 was dropped.
            Assert.Equal(3, Convert.ToInt32(features[1].Attributes["STATION"]));
            Assert.Equal(43.0, Convert.ToDouble(features[1].Attributes["ELEV_M"]), 3);
            // The projection file is expected to name a WGS datum for these geographic
            // coordinates.
            Assert.Contains("WGS", File.ReadAllText(Path.Combine(folder, "gps.prj")));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}

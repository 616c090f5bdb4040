/*
 * Checks the elevation path end to end. A small float GeoTIFF is written with GDAL into a
 * GeoWorkspace folder, opened through the DEM use case with the project's EPSG code, sampled at
 * the project's stations and written back to the station table. Heights rise by one metre per
 * column, so a station's expected elevation follows from its x offset alone. The second test
 * writes the same raster without a projection and has the open use case adopt the project's grid
 * before sampling.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging.Abstractions;
using OSGeo.GDAL;
using OSGeo.OSR;
using TEMImage.Features.DigitalElevationModel.Data.Adapters;
using TEMImage.Features.DigitalElevationModel.Data.Repositories;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Implementations;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Tests.Geo;

public class DemTests
{
    /// <summary>
    /// Top-left corner and cell size in metres. With the geotransform below, column c spans x from
    /// OriginX + 10c to OriginX + 10c + 10, and the 10 columns cover 100 m.
    /// </summary>
    private const double OriginX = 500000, OriginY = 6200100, Cell = 10;

    /// <summary>A 10 × 10 GeoTIFF in UTM 32N whose height is 100 m plus the column number.</summary>
    private static string WriteGeoTiff(string folder, bool withCrs = true)
    {
        var path = Path.Combine(folder, "dem.tif");
        using var dataset = Gdal.GetDriverByName("GTiff")!.Create(path, 10, 10, 1, DataType.GDT_Float32, null);
        // The negative y pixel size puts row 0 at the top, so y falls as the row index grows; for
        // example x = OriginX + 25 lies in column 2.
        dataset.SetGeoTransform([OriginX, Cell, 0, OriginY, 0, -Cell]);
        if (withCrs)
        {
            using var srs = new SpatialReference(string.Empty);
            srs.ImportFromEPSG(GeoWorkspace.Epsg);
            srs.ExportToWkt(out var wkt, null);
            dataset.SetProjection(wkt);
        }
        var heights = new float[100];
        for (var i = 0; i < heights.Length; i++)
            heights[i] = 100 + i % 10;
        dataset.GetRasterBand(1).WriteRaster(0, 0, 10, 10, heights, 10, 10, 0, 0);
        return path;
    }

    [AvaloniaFact]
    public async Task Elevations_from_a_GeoTIFF_are_applied_to_the_project_stations()
    {
        // Two stations inside the grid (cell centres of columns 2 and 7) and one outside it.
        using var workspace = await GeoWorkspace.CreateAsync((OriginX + 25, OriginY - 35), (OriginX + 75, OriginY - 55), (OriginX + 500, OriginY - 50));
        var coordinates = new CoordinateRepository(workspace.Database);
        var open = new OpenDemFileUseCase(new GdalDemRasterReader(NullLogger<GdalDemRasterReader>.Instance));
        // The targets carry the project's EPSG code and the station positions that the sampler and
        // the apply step both read.
        var targets = await new GetProjectElevationTargetsUseCase(coordinates, new EpsgRepository(workspace.Database)).GetAsync(workspace.ProjectId);

        // The file states its own projection here, so the CRS origin is expected to be the file,
        // not an assumed zone.
        using var dem = await open.OpenAsync(WriteGeoTiff(workspace.Folder), targets.Epsg);
        Assert.Equal(DemCrsOrigin.File, dem.Info.CrsOrigin);
        var sampler = new SampleDemCoverageUseCase(NullLogger<SampleDemCoverageUseCase>.Instance);
        // Prioritise is given the one open DEM, and its result decides the order in which rasters
        // are sampled.
        var result = await sampler.SampleAsync(sampler.Prioritise([dem]), targets.Positions);
        var summary = await new ApplyDemElevationsUseCase(coordinates).ApplyAsync(targets, result);

        // Only two positions count, because the third station lies 500 m east of the origin, past
        // the grid's 100 m width.
        Assert.Equal(2, summary.StationPositions);
        var stored = (await workspace.Database.Query<StationStackTable>().ToListAsync())
            .OrderBy(s => s.StationNumber).Select(s => s.DigitalElevation).ToList();
        // Station 1 at x offset 25 falls in column 2, so 100 + 2 = 102; station 2 at offset 75
        // falls in column 7, so 107.
        Assert.Equal(102, stored[0]!.Value, 3);
        Assert.Equal(107, stored[1]!.Value, 3);
        // The station outside the raster is left without an elevation.
        Assert.Null(stored[2]);
    }

    /// <summary>A GeoTIFF that states no coordinate system is taken to be in the project's.</summary>
    [AvaloniaFact]
    public async Task A_DEM_without_a_coordinate_system_is_assumed_to_be_in_the_project_grid()
    {
        using var workspace = await GeoWorkspace.CreateAsync((OriginX + 45, OriginY - 45));
        var open = new OpenDemFileUseCase(new GdalDemRasterReader(NullLogger<GdalDemRasterReader>.Instance));
        // The project's EPSG code is passed in, but the file has none, so HasCrs stays false until
        // a system is assumed.
        using var dem = await open.OpenAsync(WriteGeoTiff(workspace.Folder, withCrs: false), GeoWorkspace.Epsg);
        Assert.False(dem.Info.HasCrs);

        // The test samples only after this call has returned true and marked the CRS origin as the
        // project zone.
        Assert.True(open.AssumeProjectCoordinateSystem(dem, GeoWorkspace.Epsg));
        Assert.Equal(DemCrsOrigin.AssumedProjectZone, dem.Info.CrsOrigin);
        var sample = dem.Sample([new DemPosition(OriginX + 45, OriginY - 45, GeoWorkspace.Epsg)]);
        Assert.Equal(DemSampleStatus.Sampled, sample.Status[0]);
        // An x offset of 45 lies in column 4, so the expected height is 100 + 4 = 104.
        Assert.Equal(104, sample.Elevations[0], 3);
    }
}

/*
 * Builds a disposable SQLite workspace for the geo tests. It creates a temporary folder and a
 * migrated database file inside it, then adds one project in EPSG 32632 with one imported file and
 * a station for each given UTM point, with latitude and longitude filled in. Dispose disconnects
 * before it deletes the folder that holds the file.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Shared.Database;
using TEMImage.Shared.Database.Service;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.AvaloniaServices;

namespace TEMImage.Tests.Geo;

/// <summary>A workspace file in a temporary folder with one project (UTM zone 32N) and its stations.</summary>
internal sealed class GeoWorkspace : IWorkspacePathUpdater, IDisposable
{
    /// <summary>
    /// Project EPSG code, also used by the DEM tests as the raster's projection and as the target
    /// grid.
    /// </summary>
    public const int Epsg = 32632;

    private GeoWorkspace() => Folder = Directory.CreateTempSubdirectory("temimage-geo-").FullName;

    public string Folder { get; }
    public SQLiteDatabaseService<DatabaseStructure> Database { get; private set; } = null!;
    public long ProjectId { get; private set; }

    /// <summary>
    /// The database service takes this object as its path updater; the tests keep the path
    /// themselves, so the call does nothing.
    /// </summary>
    public void UpdateWorkspacePath(string path)
    {
    }

    /// <summary>Opens the workspace and stores one station at each (x, y) in the project's grid.</summary>
    public static async Task<GeoWorkspace> CreateAsync(params (double X, double Y)[] stations)
    {
        var workspace = new GeoWorkspace();
        workspace.Database = new SQLiteDatabaseService<DatabaseStructure>(workspace, NullLoggerFactory.Instance, new AvaloniaDispatcher());
        var path = Path.Combine(workspace.Folder, "survey.tiw");
        workspace.Database.CreateDatabase(path);
        // With migrate: true the new file is brought to the current schema before any insert, and
        // a failed connect stops the test with its message.
        var error = await workspace.Database.ConnectAsync(path, migrate: true);
        Assert.False(error.IsError, error.ErrorMessage);
        var db = workspace.Database;
        workspace.ProjectId = await db.InsertAndReturnRowIdAsync(new ProjectsTable { Name = "Survey", CreatedAt = DateTime.UtcNow, IsChecked = true, EPSG = Epsg });
        var fileId = await db.InsertAndReturnRowIdAsync(new STBFileTable { ProjectId = workspace.ProjectId, FileName = "line1.stb", ImportedAt = DateTime.UtcNow });
        // Station numbers start at 1 in argument order, which the DEM test relies on when it sorts
        // by StationNumber.
        var number = 1;
        foreach (var (x, y) in stations)
        {
            // Latitude and longitude are computed from the same UTM point, so both coordinate sets
            // of a station agree.
            var (lon, lat) = new TEMImage.Shared.Calculations.CoordinateTransform(
                TEMImage.Shared.Calculations.CoordinateTransform.EPSG(Epsg), TEMImage.Shared.Calculations.CoordinateTransform.LatLng).Transform(x, y);
            await db.InsertAsync(new StationStackTable
            {
                ProjectId = workspace.ProjectId, FileId = fileId, StationNumber = number++, LineNumber = 1,
                Time = DateTime.UtcNow, UtmX = x, UtmY = y, Latitude = lat, Longitude = lon,
            });
        }
        return workspace;
    }

    public void Dispose()
    {
        // Disconnecting first means the database file is no longer held open when the folder is
        // removed.
        Database.Disconnect();
        Directory.Delete(Folder, recursive: true);
    }
}

/*
 * Reads station and model coordinates from the project database and writes digital elevation
 * values back to them. Reads go through the query surface and are projected into Coordinate
 * objects tagged with their source. Writes run inside transactions opened under one shared label,
 * and the bulk update splits a single mixed list into per-table key/value rows through
 * ElevationRows. A separate raw SQL query computes each project's bounding extent from stations
 * that have a non-zero latitude or longitude.
 */
using System.Data.SQLite;
using System.Linq.Expressions;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.DigitalElevationModel.Data.Repositories;

/// <summary>
/// Coordinate repository backed by the database abstraction
/// (<see cref="IDatabaseService"/>). Reads use the LINQ-capable query surface;
/// updates run in a transaction.
/// </summary>
public class CoordinateRepository : ICoordinateRepository
{
    private readonly IDatabaseService _databaseService;
    /// <summary>
    /// Label passed to every transaction this class opens.
    /// </summary>
    private const string TransactionSource = "DigitalElevationModel";

    public CoordinateRepository(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    public async Task<List<Coordinate>> GetStationCoordinatesAsync(
        long projectId, CancellationToken ct = default)
    {
        var rows = await _databaseService.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId)
            .Select(s => new
            {
                s.StationId,
                s.UtmX,
                s.UtmY,
                s.Latitude,
                s.Longitude
            })
            .ToListAsync(ct);

        // A station counts as having a GPS fix when either latitude or longitude is non-zero, so
        // latitude 0 with longitude 12.5 gives true, while exactly 0,0 gives false.
        return rows.Select(s => new Coordinate
        {
            Id = s.StationId,
            X = s.UtmX,
            Y = s.UtmY,
            Source = CoordinateSource.Station,
            HasGpsFix = s.Latitude != 0 || s.Longitude != 0
        }).ToList();
    }

    public async Task UpdateElevationAsync(
        IList<Coordinate> coordinates, CancellationToken ct = default)
    {
        // The transaction call gets CancellationToken.None, so the token is not applied to the
        // call itself; it reaches each table update and is checked once more after both tables are
        // written.
        await _databaseService.InTransactionAsync(TransactionSource, async db =>
        {
            // Station coordinates update StationStackTable keyed by StationId and model
            // coordinates update StationModelTable keyed by ModelId, each row being [Id,
            // DigitalElevation].
            await db.UpdateManyByKeyAsync<StationStackTable>(
                keyColumn: nameof(StationStackTable.StationId),
                valueColumns: [nameof(StationStackTable.DigitalElevation)],
                rows: ElevationRows(coordinates, CoordinateSource.Station),
                ct: ct);

            await db.UpdateManyByKeyAsync<StationModelTable>(
                keyColumn: nameof(StationModelTable.ModelId),
                valueColumns: [nameof(StationModelTable.DigitalElevation)],
                rows: ElevationRows(coordinates, CoordinateSource.Model),
                ct: ct);

            ct.ThrowIfCancellationRequested();
        }, ct: CancellationToken.None);
    }

    /// <summary>
    /// A lazy iterator that is enumerated once per table update, so the caller's list is walked
    /// twice and any validation error is raised inside the update call rather than here.
    /// </summary>
    private static IEnumerable<object[]> ElevationRows(
        IEnumerable<Coordinate> coordinates, CoordinateSource source)
    {
        foreach (var c in coordinates)
        {
            // Every coordinate is checked, whatever source is being filtered for, so an unknown
            // source throws during the first pass over the list, which is the station update.
            _ = c.Source switch
            {
                CoordinateSource.Station or CoordinateSource.Model => 0,
                _ => throw new ArgumentOutOfRangeException(
                        nameof(coordinates),
                        c.Source,
                        "Unknown coordinate source.")
            };

            if (c.Source == source)
                yield return new object[] { c.Id, c.DigitalElevation };
        }
    }

    /// <summary>
    /// Selects models by inversion run; HasGpsFix is left at its default because model rows carry
    /// no latitude or longitude here.
    /// </summary>
    public async Task<List<Coordinate>> GetModelCoordinatesAsync(
        long inversionRunId, CancellationToken ct = default)
    {
        var rows = await _databaseService.Query<StationModelTable>()
            .Where(m => m.InversionId == inversionRunId)
            .Select(m => new
            {
                m.ModelId,
                m.UtmX,
                m.UtmY
            })
            .ToListAsync(ct);

        return rows.Select(m => new Coordinate
        {
            Id = m.ModelId,
            X = m.UtmX,
            Y = m.UtmY,
            Source = CoordinateSource.Model
        }).ToList();
    }

    /// <summary>
    /// Same projection as GetModelCoordinatesAsync, but filtered by project instead of inversion
    /// run.
    /// </summary>
    public async Task<List<Coordinate>> GetModelCoordinatesFromProjectAsync(
        long projectId, CancellationToken ct = default)
    {
        var rows = await _databaseService.Query<StationModelTable>()
            .Where(m => m.ProjectId == projectId)
            .Select(m => new
            {
                m.ModelId,
                m.UtmX,
                m.UtmY
            })
            .ToListAsync(ct);

        return rows.Select(m => new Coordinate
        {
            Id = m.ModelId,
            X = m.UtmX,
            Y = m.UtmY,
            Source = CoordinateSource.Model
        }).ToList();
    }

    /// <summary>
    /// Writes only to StationStackTable, matching each item's Id against StationId and issuing one
    /// update per item; the token is passed to the transaction as well.
    /// </summary>
    public async Task UpdateModelElevationAsync(
        IList<Coordinate> stations, CancellationToken ct = default)
    {
        await _databaseService.InTransactionAsync(TransactionSource, async db =>
        {
            foreach (var station in stations)
            {
                await db.UpdateAsync<StationStackTable>(
                    r => r.StationId == station.Id,
                    new
                    {
                        station.DigitalElevation
                    },
                    ct);
            }
        }, ct: ct);
    }

    /// <summary>
    /// Clears DigitalElevation to null for every station and model row of the project within one
    /// transaction.
    /// </summary>
    public async Task RemoveDigitalElevationModelAsync(
        long projectId, CancellationToken ct = default)
    {
        await _databaseService.InTransactionAsync(TransactionSource, async db =>
        {
            await db.UpdateAsync<StationStackTable>(
                s => s.ProjectId == projectId,
                new { DigitalElevation = (double?)null },
                ct);

            await db.UpdateAsync<StationModelTable>(
                m => m.ProjectId == projectId,
                new { DigitalElevation = (double?)null },
                ct);

            ct.ThrowIfCancellationRequested();
        }, ct: CancellationToken.None);
    }

    public async Task<List<ProjectCoordinateDetails>> GetProjectCoordinateDetailsAsync(
        CancellationToken ct = default)
    {
        // Loads every project with an empty extent; projects without any station that has a GPS
        // fix keep that empty extent.
        var projects = await _databaseService.Query<ProjectsTable>()
            .Select(p => new ProjectCoordinateDetails
            {
                ProjectId = p.ProjectId,
                ProjectName = p.Name,
                Epsg = p.EPSG,
                Extent = new CoordinateExtent()
            })
            .ToListAsync(ct);

        var stationTable = TableNameExtensions.GetTableName<StationStackTable>();
        var projectIdCol =
            ColumnNameExtensions.GetColumnName<StationStackTable>(
                nameof(StationStackTable.ProjectId));
        var xCol =
            ColumnNameExtensions.GetColumnName<StationStackTable>(
                nameof(StationStackTable.UtmX));
        var yCol =
            ColumnNameExtensions.GetColumnName<StationStackTable>(
                nameof(StationStackTable.UtmY));

        var latCol =
            ColumnNameExtensions.GetColumnName<StationStackTable>(
                nameof(StationStackTable.Latitude));
        var lonCol =
            ColumnNameExtensions.GetColumnName<StationStackTable>(
                nameof(StationStackTable.Longitude));

        using var command = _databaseService.CreateCommand();

        // Column and table names come from the attribute helpers and are interpolated into the
        // SQL; the query groups stations per project and takes the min and max of UtmX and UtmY
        // over stations with a non-zero latitude or longitude.
        command.CommandText =
            $"""
            SELECT {projectIdCol}, MAX({xCol}), MAX({yCol}), MIN({xCol}), MIN({yCol}) from {stationTable} WHERE {latCol} <> 0 OR {lonCol} <> 0 GROUP BY {projectIdCol}
            """;

        await using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var projectId = reader.GetInt32(0);

            // First throws if a grouped project id has no matching row in the loaded projects.
            var project = projects.First(p => p.ProjectId == projectId);

            // Ordinals follow the SELECT order: 1 max X, 2 max Y, 3 min X, 4 min Y; for example,
            // stations at X 100 and 300 give XMin 100 and XMax 300.
            project.Extent.XMax = reader.GetDouble(1);
            project.Extent.YMax = reader.GetDouble(2);
            project.Extent.XMin = reader.GetDouble(3);
            project.Extent.YMin = reader.GetDouble(4);
        }

        return projects;
    }
}

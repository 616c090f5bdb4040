/*
 * Part of a repository that checks a project's stored station-to-line assignments and loads its
 * raw data rows tagged with configured lines. ResolveAsync groups station rows and confirms that
 * each assigned group agrees with the requested lines. It returns the assignments flattened per
 * station, or null on any disagreement. LoadRawActivationRowsAsync returns the project's raw rows
 * in time order, each tagged with its config line id when one exists. Both methods query through
 * the caller's database service and token.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

public sealed partial class LineConfigActivationRepository : ILineConfigActivationRepository
{
    /// <summary>
    /// Null means a conflict was found; groups with no line at all are skipped, so an empty list is
    /// a valid result.
    /// </summary>
    public async Task<IReadOnlyList<LineAssignment>?> ResolveAsync(
        long projectId,
        IReadOnlyList<AssignedLine> lines,
        IDatabaseService db,
        CancellationToken ct)
    {
        // ToDictionary throws if two requested lines share a LineId.
        var requestedLineNumberById = lines.ToDictionary(line => line.LineId, line => line.LineNumber);
        var stationOwners = await db.Query<StationStackTable>()
            .Where(stack => stack.ProjectId == projectId)
            .Select(stack => new { stack.StationId, stack.FileId, stack.GlobalProfileCoordinate, stack.Time, stack.LineId, stack.LineNumber, stack.LineProfileCoordinate })
            .ToListAsync(ct);
        var assignments = new List<LineAssignment>(stationOwners.Count);
        // Stations sharing a file and global profile coordinate form one group, and groups are
        // handled by the earliest Time among their rows.
        foreach (var group in stationOwners
            .GroupBy(station => (station.FileId, station.GlobalProfileCoordinate))
            .Select(group => new { Rows = group.ToList(), Time = group.Min(station => station.Time) })
            .OrderBy(group => group.Time))
        {
            var first = group.Rows[0];
            if (group.Rows.All(station => station.LineId is null))
                continue;
            // A partly assigned group also fails, since its null rows differ from lineId.
            // Coordinates within 0.001 count as equal: 10.0 against 10.0005 passes, while 10.0
            // against 10.002 returns null.
            if (first.LineId is not { } lineId ||
                first.LineProfileCoordinate is not { } coordinate ||
                !requestedLineNumberById.TryGetValue(lineId, out var lineNumber) ||
                first.LineNumber != lineNumber ||
                group.Rows.Any(assigned => assigned.LineId != lineId ||
                                           assigned.LineNumber != lineNumber ||
                                           assigned.LineProfileCoordinate is not { } assignedCoordinate ||
                                           Math.Abs(assignedCoordinate - coordinate) > 0.001))
                return null;
            // Every station in the group takes the first row's coordinate.
            assignments.AddRange(group.Rows.Select(station => new LineAssignment(station.StationId, lineId, lineNumber, coordinate)));
        }
        return assignments;
    }

    private async Task<IReadOnlyList<RawActivationRow>> LoadRawActivationRowsAsync(
        long projectId,
        IDatabaseService db,
        CancellationToken ct)
    {
        var lineRows = await db.Query<LineTable>()
            .Where(line => line.ProjectId == projectId && line.ConfigLineId != null)
            .Select(line => new
                { line.LineId, line.ConfigLineId })
            .ToListAsync(ct);
        // The query kept only lines with a ConfigLineId, which backs the null-forgiving Value.
        var configLineByLineId = lineRows.ToDictionary(line => line.LineId, line => line.ConfigLineId!.Value);
        var rows = await db.Query<RawDataTable>()
            .Where(row => row.ProjectId == projectId)
            .Select(row => new
            {
                row.RawDataId,
                row.FileId,
                row.GpsTime,
                row.UtmX,
                row.UtmY,
                row.LineProfileCoordinate,
                row.LineId
            })
            .ToListAsync(ct);
        // RawDataId breaks ties between equal GPS times, and rows whose line has no config id get
        // null.
        return rows.OrderBy(row => row.GpsTime)
            .ThenBy(row => row.RawDataId)
            .Select(row => new RawActivationRow(
                row.RawDataId,
                row.FileId,
                row.GpsTime,
                row.UtmX,
                row.UtmY,
                row.LineProfileCoordinate,
                row.LineId is { } lineId &&
                configLineByLineId.TryGetValue(lineId, out var configLineId)
                    ? configLineId
                    : null)).ToList();
    }
}

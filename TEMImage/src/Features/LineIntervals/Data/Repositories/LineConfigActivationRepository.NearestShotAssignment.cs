/*
 * Stamps a project's station rows with the line of their nearest shot, for this repository.
 * LoadLinesFromRawDataAsync turns raw-data points that carry a line and a profile coordinate into
 * shots, keeping only the lines passed in. LoadLineAssignmentsAndRawDataAsync takes those shots
 * and collapses stations sharing a file and profile coordinate into one averaged row. It hands the
 * rows to NearestShotLineAssignment.Assign, writes each result back to every station in its row,
 * and returns what it wrote.
 */
using System.Linq;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

public sealed partial class LineConfigActivationRepository : ILineConfigActivationRepository
{
    /// <summary>
    /// Every shot in the project that carries a line, with the number of that line.
    /// Shots whose line is not in <paramref name="lines"/> are omitted.
    /// </summary>
    private static async Task<IReadOnlyList<NearestShotLineAssignment.Shot>> LoadLinesFromRawDataAsync(
        long projectId,
        IReadOnlyList<AssignedLine> lines,
        IDatabaseService db,
        CancellationToken ct = default)
    {
        // ToDictionary throws if two entries in lines share a LineId.
        var lineNumberById = lines.ToDictionary(l => l.LineId, l => l.LineNumber);

        var rows = await db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId)
            .Where(r => r.LineId != null && r.LineProfileCoordinate != null)
            .Select(r => new
            {
                r.UtmX,
                r.UtmY,
                r.LineId,
                r.LineProfileCoordinate,
            })
            .ToListAsync(ct);

        // Filtering happens in memory so lineNumberById, a local dictionary, can drop shots on
        // lines that were not passed in.
        return rows
            .Where(r => r.LineId != null && r.LineProfileCoordinate != null && lineNumberById.ContainsKey(r.LineId.Value))
            .Select(r => new NearestShotLineAssignment.Shot(
                r.UtmX, r.UtmY,
                r.LineId!.Value,
                lineNumberById[r.LineId.Value],
                r.LineProfileCoordinate!.Value))
            .ToList();
    }

    /// <summary>
    /// Stamps the project's station rows with the line of their nearest shot. Stations are
    /// grouped by (FileId, GlobalProfileCoordinate) and every group is assigned as one row.
    /// </summary>
    private static async Task<IReadOnlyList<LineAssignment>> LoadLineAssignmentsAndRawDataAsync(
        long projectId,
        IReadOnlyList<NearestShotLineAssignment.Shot> shots,
        IDatabaseService db,
        CancellationToken ct = default)
    {
        // With no shots there is nothing to match, so the station table is neither read nor
        // updated.
        if (shots.Count == 0)
            return System.Array.Empty<LineAssignment>();

        var stationRows = await db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId)
            .Select(s => new
            {
                s.StationId, s.Time, s.UtmX, s.UtmY, s.FileId, s.GlobalProfileCoordinate,
            })
            .ToListAsync(ct);

        // Stations sharing (FileId, GlobalProfileCoordinate) become one row with averaged UTC time
        // and position, so three stations with the same key cost one nearest-shot lookup.
        var rows = stationRows
            .GroupBy(s => (s.FileId, s.GlobalProfileCoordinate))
            .Select(g => new
            {
                StationIds = g.Select(s => s.StationId).ToList(),
                AvgTime = g.Average(s => s.Time.ToUniversalTime().Ticks) is var ticks
                    ? new DateTime(Convert.ToInt64(ticks), DateTimeKind.Utc)
                    : DateTime.MinValue,
                AvgX = g.Average(s => s.UtmX),
                AvgY = g.Average(s => s.UtmY),
            })
            .OrderBy(s => s.AvgTime)
            .ToList();

        // Id is the row's index in the time-ordered list, which lets a returned RowId index rows
        // directly.
        var assignableRows = rows
            .Select((s, i) => new AssignableRow(Id: i, UtmX: s.AvgX, UtmY: s.AvgY, Time: s.AvgTime))
            .ToList();

        var assignments = NearestShotLineAssignment.Assign(assignableRows, shots);

        var staged = new List<LineAssignment>(stationRows.Count);
        foreach (var a in assignments)
        {
            // The cast is needed because RowId is looked up as a list index.
            var row = rows[(int)a.RowId];
            foreach (var sid in row.StationIds)
                staged.Add(new LineAssignment(sid, a.LineId, a.LineNumber, a.LineProfileCoordinate));
        }

        // StationId is the key, and each value array follows the order of the three column names.
        await db.UpdateManyByKeyAsync<StationStackTable>(
            nameof(StationStackTable.StationId),
            [nameof(StationStackTable.LineId), nameof(StationStackTable.LineNumber), nameof(StationStackTable.LineProfileCoordinate)],
            staged.Select(s => new object[] { s.RowId, s.LineId, s.LineNumber, s.LineProfileCoordinate }),
            ct);

        // Holds one entry per station in every row for which Assign returned an assignment.
        return staged;
    }
}

/*
 * Maintains a project's line interval rows and places raw data rows on those lines with along-line
 * coordinates. EnsureOverlayProjectionsAsync inserts a line row for each configured interval that
 * has none, numbered after the project's current lines. ResetRowAssignmentsAsync clears line links
 * on station stacks, station models and raw data. Row coordinates come from per-file mean UTM
 * positions summed along each line. AlignCalculatedCoordinates then shifts them toward saved
 * coordinates by interpolated offsets. MergeRawAssignmentOrder interleaves rows in their saved
 * order with newly calculated rows, per line.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

/// <summary>SQLite-backed active-config persistence and raw activation for project line intervals.</summary>
public sealed partial class LineConfigActivationRepository : ILineConfigActivationRepository
{
    /// <summary>Adds manual line interval rows for configured intervals that do not exist in the project.</summary>
    private static async Task EnsureOverlayProjectionsAsync(
        IDatabaseService db,
        long projectId,
        IReadOnlyList<ConfigLineTable> configLines,
        CancellationToken ct)
    {
        var existingLines = await db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId && l.ConfigLineId != null)
            .ToListAsync(ct);
        // Holds config line ids that already have a line row in the project, so the loop below
        // skips them.
        var existingIds = existingLines.Select(l => l.ConfigLineId!.Value).ToHashSet();

        var allLines = await db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId)
            .ToListAsync(ct);

        // With no lines the next line number is 1 and the next sort order is 0; if the highest
        // line number is 5, numbering continues at 6.
        var nextLineNumber = allLines.Select(l => l.LineNumber).DefaultIfEmpty(0).Max() + 1;
        var nextSortOrder = allLines.Select(l => l.SortOrder).DefaultIfEmpty(-1).Max() + 1;

        // A fixed order by SortOrder, then ConfigLineId, makes the numbers handed to new rows
        // repeatable.
        foreach (var cfg in configLines.OrderBy(l => l.SortOrder).ThenBy(l => l.ConfigLineId))
        {
            // HashSet.Add returns false for an id already present, whether it was in the project
            // or repeated earlier in configLines, so each config line gets at most one inserted
            // row.
            if (!existingIds.Add(cfg.ConfigLineId))
                continue;

            // Inserted rows copy the configured start and end times and are marked Manual.
            await db.InsertAsync(new LineTable
            {
                ProjectId = projectId,
                ConfigLineId = cfg.ConfigLineId,
                LineStartTime = cfg.LineStartTime,
                LineEndTime = cfg.LineEndTime,
                LineNumber = nextLineNumber++,
                SortOrder = nextSortOrder++,
                Origin = LineOrigin.Manual
            }, ct);
        }
    }

    /// <summary>Clears persisted assignment columns for a project.</summary>
    private static async Task ResetRowAssignmentsAsync(IDatabaseService db, long projectId, CancellationToken ct)
    {
        // Each of the three updates is limited to the project and sets both the line id and the
        // profile coordinate to null.
        await db.UpdateAsync<StationStackTable>(
            s => s.ProjectId == projectId,
            new { LineId = default(long?), LineProfileCoordinate = default(double?) }, ct);
        await db.UpdateAsync<StationModelTable>(
            m => m.ProjectId == projectId,
            new { LineId = default(long?), LineProfileCoordinate = default(double?) }, ct);
        await db.UpdateAsync<RawDataTable>(
            r => r.ProjectId == projectId,
            new { LineId = default(long?), LineProfileCoordinate = default(double?) }, ct);
    }

    /// <summary>
    /// Merges per-line assignments, taking line groups in ascending LineId. Rows whose saved
    /// membership points to this line's config line keep their saved OrderIndex order. All other
    /// rows are sorted by coordinate, and the two lists are combined like the merge step of a merge
    /// sort. ToDictionary throws if persisted repeats a RawDataId.
    /// </summary>
    private static IReadOnlyList<LineAssignment> MergeRawAssignmentOrder(
        IReadOnlyList<LineAssignment> assignments,
        IReadOnlyList<RawDataLineMembershipTable> persisted,
        IReadOnlyDictionary<long, long> lineToConfigLine)
    {
        var persistedOrderByRawId = persisted.ToDictionary(
            membership => membership.RawDataId,
            membership => (membership.ConfigLineId, membership.OrderIndex));
        var merged = new List<LineAssignment>(assignments.Count);

        foreach (var group in assignments
            .GroupBy(assignment => assignment.LineId)
            .OrderBy(group => group.Key))
        {
            // The indexer throws KeyNotFoundException when a line in assignments has no entry in
            // lineToConfigLine.
            var configLineId = lineToConfigLine[group.Key];
            // These rows follow OrderIndex, which need not match coordinate order; the merge below
            // only compares the heads of the two lists.
            var persistedRows = group
                .Where(assignment =>
                    persistedOrderByRawId.TryGetValue(assignment.RowId, out var membership) &&
                    membership.ConfigLineId == configLineId)
                .OrderBy(assignment => persistedOrderByRawId[assignment.RowId].OrderIndex)
                .ThenBy(assignment => assignment.RowId)
                .ToList();
            // Rows with no saved membership, or one saved for a different config line, are treated
            // as newly calculated.
            var calculatedRows = group
                .Where(assignment =>
                    !persistedOrderByRawId.TryGetValue(assignment.RowId, out var membership) ||
                    membership.ConfigLineId != configLineId)
                .OrderBy(assignment => assignment.LineProfileCoordinate)
                .ThenBy(assignment => assignment.RowId)
                .ToList();

            var persistedIndex = 0;
            var calculatedIndex = 0;
            while (persistedIndex < persistedRows.Count || calculatedIndex < calculatedRows.Count)
            {
                // Persisted rows win ties. For example, persisted coordinates [10, 30] and
                // calculated [20] merge as 10, 20, 30; a persisted 20 against a calculated 20 puts
                // the persisted row first.
                if (calculatedIndex >= calculatedRows.Count ||
                    (persistedIndex < persistedRows.Count &&
                     persistedRows[persistedIndex].LineProfileCoordinate <=
                     calculatedRows[calculatedIndex].LineProfileCoordinate))
                {
                    merged.Add(persistedRows[persistedIndex++]);
                }
                else
                {
                    merged.Add(calculatedRows[calculatedIndex++]);
                }
            }
        }

        // The result is grouped by ascending LineId in merged order; empty input gives an empty
        // list.
        return merged;
    }

    /// <summary>
    /// Computes cumulative along-line distances between the per-file station positions of each line,
    /// in acquisition order, offset by the average saved coordinate of the first file's rows.
    /// </summary>
    private static IReadOnlyDictionary<long, LineAssignment> CalculateStationFileCoordinates(
        IReadOnlyList<RawActivationRow> rawRows,
        IReadOnlyDictionary<long, (int LineNumber, int? StationNumber)> stationIdentityByFileId,
        IReadOnlyDictionary<int, AssignedLine> lineByNumber,
        IReadOnlyDictionary<long, LineAssignment> authoritativeByRawId,
        IReadOnlySet<int>? affectedRowIds = null)
    {
        // Only rows of files whose station file names a line of this configuration are
        // positioned. When affectedRowIds is given, only those rows are positioned.
        var files = rawRows
            .Where(row => stationIdentityByFileId.TryGetValue(row.FileId, out var identity)
                          && lineByNumber.ContainsKey(identity.LineNumber)
                          && (affectedRowIds == null || affectedRowIds.Contains((int)row.RawDataId)))
            .GroupBy(row => row.FileId)
            .Select(group => new
            {
                FileId = group.Key,
                StationNumber = stationIdentityByFileId[group.Key].StationNumber,
                Line = lineByNumber[stationIdentityByFileId[group.Key].LineNumber],
                Rows = group.ToList(),
                Time = group.First().GpsTime,
                UtmX = group.Average(row => row.UtmX),
                UtmY = group.Average(row => row.UtmY)
            })
            .ToList();

        // Keyed by raw data id; rows of files that were filtered out get no entry.
        var coordinates = new Dictionary<long, LineAssignment>();
        // One aggregate position is measured per file.
        foreach (var group in files
            .GroupBy(file => file.Line.LineId))
        {
            // Files with a station number come first in ascending station number, then files
            // without one. Time and FileId break ties.
            var ordered = group
                .OrderBy(file => file.StationNumber.HasValue ? 0 : 1)
                .ThenBy(file => file.StationNumber)
                .ThenBy(file => file.Time)
                .ThenBy(file => file.FileId)
                .ToList();

            // Cumulative distance from the first ordered file. For example, step distances of 5
            // and 6 give the three files 0, 5 and 11.
            var cumulativeByFileId = new Dictionary<long, double>(ordered.Count);
            var accumulated = 0.0;
            for (var index = 0; index < ordered.Count; index++)
            {
                if (index > 0)
                {
                    accumulated += UtmCalculations.Distance(
                        ordered[index - 1].UtmX,
                        ordered[index - 1].UtmY,
                        ordered[index].UtmX,
                        ordered[index].UtmY);
                }
                cumulativeByFileId[ordered[index].FileId] = accumulated;
            }

            // ordered always has at least one file because each group is non-empty. Only rows
            // saved on this same line count toward the anchor.
            var centerAverages = ordered[0].Rows
                .Where(row => authoritativeByRawId.TryGetValue(row.RawDataId, out var saved)
                    && saved.LineId == ordered[0].Line.LineId)
                .Select(row => authoritativeByRawId[row.RawDataId].LineProfileCoordinate)
                .ToList();
            // If the first file has no saved rows on this line, coordinates start at zero. Saved
            // values 100 and 102 give an anchor of 101, so the example files sit at 101, 106 and
            // 112.
            var anchorZero = centerAverages.Count == 0
                ? 0.0
                : centerAverages.Average();

            foreach (var file in ordered)
            {
                // Every row of a file receives the same coordinate.
                var cumulative = cumulativeByFileId[file.FileId] + anchorZero;
                foreach (var row in file.Rows)
                {
                    coordinates[row.RawDataId] = new LineAssignment(
                        row.RawDataId,
                        file.Line.LineId,
                        file.Line.LineNumber,
                        cumulative);
                }
            }
        }

        return coordinates;
    }

    /// <summary>
    /// Shifts calculated coordinates by the offset between saved and calculated coordinates,
    /// interpolated between neighbouring saved points of the same line.
    /// </summary>
    private static IReadOnlyDictionary<long, LineAssignment> AlignCalculatedCoordinates(
        IReadOnlyDictionary<long, LineAssignment> calculatedByRawId,
        IReadOnlyDictionary<long, LineAssignment> authoritativeByRawId,
        IReadOnlySet<long> rawIdsNeedingCalculation)
    {
        // An anchor is a saved row that also has a calculated coordinate on the same line. Its
        // offset is the saved coordinate minus the calculated one. Anchors are sorted per line by
        // calculated coordinate, then RowId, as InterpolateOffset requires.
        var anchorsByLine = authoritativeByRawId.Values
            .Where(saved => calculatedByRawId.TryGetValue(saved.RowId, out var calculated)
                            && calculated.LineId == saved.LineId)
            .Select(saved =>
            {
                var calculated = calculatedByRawId[saved.RowId];
                return new { saved.LineId, CalculatedCoordinate = calculated.LineProfileCoordinate, Offset = saved.LineProfileCoordinate - calculated.LineProfileCoordinate, saved.RowId };
            })
            .GroupBy(anchor => anchor.LineId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(anchor => anchor.CalculatedCoordinate).ThenBy(anchor => anchor.RowId)
                    .Select(anchor => (anchor.CalculatedCoordinate, anchor.Offset)).ToList());

        // Only ids in rawIdsNeedingCalculation appear in the result; anchors shape the offsets but
        // are not output unless listed.
        var result = new Dictionary<long, LineAssignment>(rawIdsNeedingCalculation.Count);
        foreach (var rawId in rawIdsNeedingCalculation)
        {
            // Requested ids without a calculated coordinate are left out rather than failing.
            if (!calculatedByRawId.TryGetValue(rawId, out var calculated))
                continue;
            // A line with no anchors keeps its calculated coordinates unshifted.
            if (!anchorsByLine.TryGetValue(calculated.LineId, out var anchors) || anchors.Count == 0)
            {
                result[rawId] = calculated;
                continue;
            }

            var offset = InterpolateOffset(calculated.LineProfileCoordinate, anchors);
            // The with-expression produces a new assignment with only the coordinate changed.
            result[rawId] = calculated with { LineProfileCoordinate = calculated.LineProfileCoordinate + offset };
        }

        return result;
    }

    /// <summary>
    /// Requires a non-empty anchor list sorted ascending by Calculated. Coordinates outside the
    /// anchor range take the offset of the nearest end; those inside are linearly interpolated.
    /// </summary>
    private static double InterpolateOffset(double coordinate, IReadOnlyList<(double Calculated, double Offset)> anchors)
    {
        if (coordinate <= anchors[0].Calculated)
            return anchors[0].Offset;
        if (coordinate >= anchors[^1].Calculated)
            return anchors[^1].Offset;

        var low = 0;
        var high = anchors.Count - 1;
        // Binary search keeps anchors[low].Calculated < coordinate <= anchors[high].Calculated
        // until the two indexes are adjacent.
        while (high - low > 1)
        {
            var mid = low + (high - low) / 2;
            if (anchors[mid].Calculated < coordinate)
                low = mid;
            else
                high = mid;
        }

        var left = anchors[low];
        var right = anchors[high];
        var span = right.Calculated - left.Calculated;
        // A span no larger than double.Epsilon returns the right anchor's offset instead of
        // dividing by it.
        if (span <= double.Epsilon)
            return right.Offset;

        // For example, anchors (10, offset 2) and (20, offset 6) with coordinate 15 give fraction
        // 0.5 and offset 4.
        var fraction = (coordinate - left.Calculated) / span;
        return left.Offset + fraction * (right.Offset - left.Offset);
    }
}

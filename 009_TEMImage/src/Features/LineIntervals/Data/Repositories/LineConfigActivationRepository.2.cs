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
        // Config lines already projected into the project are skipped below, so activating again
        // adds no duplicates.
        var existingLines = await db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId && l.ConfigLineId != null)
            .ToListAsync(ct);
        var existingIds = existingLines.Select(l => l.ConfigLineId!.Value).ToHashSet();

        var allLines = await db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId)
            .ToListAsync(ct);

        // Numbering continues after the project's highest values. An empty project starts at line
        // number 1 and sort order 0.
        var nextLineNumber = allLines.Select(l => l.LineNumber).DefaultIfEmpty(0).Max() + 1;
        var nextSortOrder = allLines.Select(l => l.SortOrder).DefaultIfEmpty(-1).Max() + 1;

        foreach (var cfg in configLines.OrderBy(l => l.SortOrder).ThenBy(l => l.ConfigLineId))
        {
            // Add also returns false for a repeated ConfigLineId within configLines, so each
            // config line is inserted once.
            if (!existingIds.Add(cfg.ConfigLineId))
                continue;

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
        // A ConfigLineId of -1 marks a row as unassigned. Other queries select assigned rows with
        // line_config_id >= 0.
        await db.UpdateAsync<StationStackTable>(
            s => s.ProjectId == projectId,
            new { LineId = default(long?), ConfigLineId = -1, LineProfileCoordinate = default(double?) }, ct);
        await db.UpdateAsync<StationModelTable>(
            m => m.ProjectId == projectId,
            new { LineId = default(long?), ConfigLineId = -1, LineProfileCoordinate = default(double?) }, ct);
        // Raw data has no config-line column, so only its line and coordinate are cleared.
        await db.UpdateAsync<RawDataTable>(
            r => r.ProjectId == projectId,
            new { LineId = default(long?), LineProfileCoordinate = default(double?) }, ct);
    }

    private static async Task<(IReadOnlyList<LineAssignment> Assignments, bool DataChanged)> RestoreOrAssignRawAsync(
        IDatabaseService db,
        long projectId,
        LineConfigKind configKind,
        IReadOnlyList<RawActivationRow> rawRows,
        IReadOnlyList<AssignedLine> lines,
        IReadOnlyDictionary<long, long> lineToConfigLine,
        CancellationToken ct)
    {
        var restored = await db.Query<RawDataLineMembershipTable>()
            .Where(m => m.ProjectId == projectId)
            .ToListAsync(ct);

        var dataChanged = false;
        // With no lines, nothing can be assigned. Any leftover projection columns are cleared, and
        // a change is reported only if rows were affected.
        if (lines.Count == 0)
        {
            dataChanged = await ClearProjectionColumnsWithoutMembershipsAsync(db, projectId, ct) > 0;
            return ([], dataChanged);
        }

        // Every saved membership's ConfigLineId must be a key of lineToConfigLine, or the indexer
        // throws.
        var restoredAssignments = restored
            .OrderBy(m => m.ConfigLineId)
            .ThenBy(m => m.OrderIndex)
            .ThenBy(m => m.RawDataId)
            .Select(m => new LineAssignment(
                m.RawDataId,
                lineToConfigLine[m.ConfigLineId],
                m.ConfigLineId,
                m.OrderIndex))
            .ToList();

        IEnumerable<LineAssignment> calculated = configKind == LineConfigKind.StationStack
            ? CalculateStationFileCoordinates(
                rawRows,
                await LoadStationIdentityByFileIdAsync(db, projectId, ct),
                lines.ToDictionary(l => l.LineNumber),
                restoredAssignments.ToDictionary(a => a.RowId)).Values
            : await NearestShotLineAssignment.AssignByNearestShotAsync(
                rawRows,
                lines,
                await LoadAssignedShotsAsync(db, projectId, lines, ct),
                ct);
        // Only rows without a config line (ConfigLineId < 0) take recalculated coordinates. Rows
        // already on a line keep their restored values.
        var persistentRawIds = rawRows
            .Where(r => r.ConfigLineId < 0)
            .Select(r => r.RawDataId)
            .ToHashSet();
        var mergedCalculated = calculated
            .Where(a => persistentRawIds.Contains(a.RowId))
            .Select(a => (a.RowId, a.LineProfileCoordinate))
            .ToList();

        var assignmentByRawId = new Dictionary<long, LineAssignment>();
        foreach (var assignment in restoredAssignments)
            assignmentByRawId[assignment.RowId] = assignment;
        foreach (var (rawId, coordinate) in mergedCalculated)
        {
            // A calculated coordinate is applied only to a row that already has a restored
            // assignment with a positive LineId. New rows are not added here.
            if (!assignmentByRawId.TryGetValue(rawId, out var assignment) || assignment.LineId <= 0)
                continue;
            assignmentByRawId[rawId] = assignment with { LineProfileCoordinate = coordinate };
        }

        // The final order is by config line, then coordinate, then RowId. A LineId missing from
        // the map sorts as config line 0.
        var assignments = assignmentByRawId.Values
            .OrderBy(a => lineToConfigLine.GetValueOrDefault(a.LineId))
            .ThenBy(a => a.LineProfileCoordinate)
            .ThenBy(a => a.RowId)
            .ToList();

        dataChanged = await PersistLineActivationMetadataAsync(
            db, projectId, lines, lineToConfigLine, assignments, ct);
        return (assignments, dataChanged);
    }

    /// <summary>
    /// Places rows with a saved order among newly calculated ones on each line without reordering
    /// either set.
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
            // Every LineId in assignments must be present in lineToConfigLine, or the indexer
            // throws.
            var configLineId = lineToConfigLine[group.Key];
            // Rows whose saved membership points to a different config line are treated as
            // calculated, not persisted.
            var persistedRows = group
                .Where(assignment =>
                    persistedOrderByRawId.TryGetValue(assignment.RowId, out var membership) &&
                    membership.ConfigLineId == configLineId)
                .OrderBy(assignment => persistedOrderByRawId[assignment.RowId].OrderIndex)
                .ThenBy(assignment => assignment.RowId)
                .ToList();
            var calculatedRows = group
                .Where(assignment =>
                    !persistedOrderByRawId.TryGetValue(assignment.RowId, out var membership) ||
                    membership.ConfigLineId != configLineId)
                .OrderBy(assignment => assignment.LineProfileCoordinate)
                .ThenBy(assignment => assignment.RowId)
                .ToList();

            var persistedIndex = 0;
            var calculatedIndex = 0;
            // This is a two-way merge of lists that are each already sorted. On equal coordinates
            // the persisted row goes first.
            while (persistedIndex < persistedRows.Count || calculatedIndex < calculatedRows.Count)
            {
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

        return merged;
    }

    /// <summary>
    /// Computes cumulative along-line distances between the per-file station positions of each line,
    /// in acquisition order, offset by the average saved coordinate of the first file's rows.
    /// </summary>
    private static IReadOnlyDictionary<long, LineAssignment> CalculateStationFileCoordinates(
        IReadOnlyList<RawActivationRow> rawRows,
        IReadOnlyDictionary<long, (int FuzzyCenter, int? Height)> stationIdentityByFileId,
        IReadOnlyDictionary<int, AssignedLine> lineByNumber,
        IReadOnlyDictionary<long, LineAssignment> authoritativeByRawId,
        IReadOnlySet<int>? affectedLineNumbers = null)
    {
        // Only rows already carrying a config line (ConfigLineId >= 0) are positioned. When
        // affectedLineNumbers is given, only those lines are positioned.
        var files = rawRows
            .Where(row => row.ConfigLineId >= 0 && (affectedLineNumbers == null || affectedLineNumbers.Contains(row.ConfigLineId)))
            .GroupBy(row => row.FileId)
            .Select(group => new
            {
                FileId = group.Key,
                Height = stationIdentityByFileId[group.Key].Height,
                Line = lineByNumber[group.First().ConfigLineId],
                Rows = group.ToList(),
                Time = group.First().Time,
                UtmX = group.Average(row => row.UtmX),
                UtmY = group.Average(row => row.UtmY)
            })
            .ToList();

        var coordinates = new Dictionary<long, LineAssignment>();
        // One aggregate position is measured per file.
        foreach (var group in files
            .GroupBy(file => file.Line.LineId))
        {
            // Files with a height come first in ascending height, then files without one. Time and
            // FileId break ties.
            var ordered = group
                .OrderBy(file => file.Height.HasValue ? 0 : 1)
                .ThenBy(file => file.Height)
                .ThenBy(file => file.Time)
                .ThenBy(file => file.FileId)
                .ToList();

            var cumulativeByFileId = new Dictionary<long, double>(ordered.Count);
            var accumulated = 0.0;
            for (var index = 0; index < ordered.Count; index++)
            {
                if (index > 0)
                {
                    // Distances are chained between consecutive files, not measured from the first
                    // file. Example: files at 0 m, 30 m east and then 40 m north of that get 0, 30
                    // and 70.
                    accumulated += UtmCalculations.Distance(
                        ordered[index - 1].UtmX,
                        ordered[index - 1].UtmY,
                        ordered[index].UtmX,
                        ordered[index].UtmY);
                }
                cumulativeByFileId[ordered[index].FileId] = accumulated;
            }

            // Only the first file's saved rows on this same line set the offset. That keeps the
            // line's start where it was previously stored.
            var centerAverages = ordered[0].Rows
                .Where(row => authoritativeByRawId.TryGetValue(row.RawDataId, out var saved)
                    && saved.LineId == ordered[0].Line.LineId)
                .Select(row => authoritativeByRawId[row.RawDataId].LineProfileCoordinate)
                .ToList();
            // With no saved rows the line starts at zero. Otherwise an average of 12.5 shifts the
            // example above to 12.5, 42.5 and 82.5.
            var anchorZero = centerAverages.Count == 0
                ? 0.0
                : centerAverages.Average();

            foreach (var file in ordered)
            {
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
        // A saved row counts as an anchor only if it was also calculated on the same line. Its
        // offset is saved minus calculated.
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

        var result = new Dictionary<long, LineAssignment>(rawIdsNeedingCalculation.Count);
        foreach (var rawId in rawIdsNeedingCalculation)
        {
            // Rows asked for but never calculated are left out of the result rather than kept with
            // a stale value.
            if (!calculatedByRawId.TryGetValue(rawId, out var calculated))
                continue;
            // A line with no anchors has nothing to align to, so its calculated coordinates pass
            // through unshifted.
            if (!anchorsByLine.TryGetValue(calculated.LineId, out var anchors) || anchors.Count == 0)
            {
                result[rawId] = calculated;
                continue;
            }

            var offset = InterpolateOffset(calculated.LineProfileCoordinate, anchors);
            result[rawId] = calculated with { LineProfileCoordinate = calculated.LineProfileCoordinate + offset };
        }

        return result;
    }

    private static double InterpolateOffset(double coordinate, IReadOnlyList<(double Calculated, double Offset)> anchors)
    {
        // Anchors must be non-empty and sorted by Calculated ascending. Coordinates outside the
        // anchor range take the nearest end offset unchanged, with no extrapolation.
        if (coordinate <= anchors[0].Calculated)
            return anchors[0].Offset;
        if (coordinate >= anchors[^1].Calculated)
            return anchors[^1].Offset;

        // Binary search for the neighbouring pair with anchors[low].Calculated < coordinate <=
        // anchors[high].Calculated. The clamps above guarantee that low and high stay inside the
        // list.
        var low = 0;
        var high = anchors.Count - 1;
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
        // Two anchors with the same calculated coordinate would divide by zero, so the right
        // anchor's offset is used instead.
        if (span <= double.Epsilon)
            return right.Offset;

        // Example: left (10, +2) and right (30, +6) at coordinate 15 give fraction 0.25 and offset
        // 2 + 0.25 * 4 = 3.
        var fraction = (coordinate - left.Calculated) / span;
        return left.Offset + fraction * (right.Offset - left.Offset);
    }


    /// <summary>
    /// Returns station rows followed by model rows for the project. Both queries map columns in the
    /// same order into RawActivationRow.
    /// </summary>
    private static async Task<IReadOnlyList<RawActivationRow>> LoadRawActivationRowsAsync(
        IDatabaseService db,
        long projectId,
        CancellationToken ct)
    {
        var station = await db.ExecuteQuery("""
            SELECT
                row_0,
                tif_file_id,
                file_time,
                station_lat,
                station_lon,
                station_center_lat,
                station_center_lon,
                station_width,
                file_height,
                station_azimuth,
                station_magnetic_field,
                station_skin_depth,
                station_conductivity,
                station_inv_conductivity,
                line_config_id,
                line_profile_coordinate,
                station_reference
            FROM station_stack
            WHERE proj_id = @ProjectId;
            """,
            r => new RawActivationRow(
                r.GetInt64(0),
                r.GetInt64(1),
                r.GetDateTime(2),
                r.IsDBNull(3) ? null : r.GetDouble(3),
                r.IsDBNull(4) ? null : r.GetDouble(4),
                r.IsDBNull(5) ? null : r.GetDouble(5),
                r.IsDBNull(6) ? null : r.GetDouble(6),
                r.IsDBNull(7) ? null : r.GetDouble(7),
                r.IsDBNull(8) ? null : r.GetDouble(8),
                r.IsDBNull(9) ? null : r.GetDouble(9),
                r.IsDBNull(10) ? null : r.GetDouble(10),
                r.IsDBNull(11) ? null : r.GetDouble(11),
                r.IsDBNull(12) ? null : r.GetDouble(12),
                r.IsDBNull(13) ? null : r.GetDouble(13),
                r.GetInt32(14),
                r.IsDBNull(15) ? null : r.GetDouble(15),
                r.IsDBNull(16) ? true : r.GetBoolean(16)),
            ct, ("@ProjectId", projectId));

        var model = await db.ExecuteQuery("""
            SELECT
                row_0,
                tif_file_id,
                file_time,
                model_lat,
                model_lon,
                model_center_lat,
                model_center_lon,
                model_width,
                file_height,
                model_azimuth,
                model_magnetic_field,
                model_skin_depth,
                model_conductivity,
                model_inv_conductivity,
                line_config_id,
                line_profile_coordinate,
                model_reference
            FROM station_model
            WHERE proj_id = @ProjectId;
            """,
            r => new RawActivationRow(
                r.GetInt64(0),
                r.GetInt64(1),
                r.GetDateTime(2),
                r.IsDBNull(3) ? null : r.GetDouble(3),
                r.IsDBNull(4) ? null : r.GetDouble(4),
                r.IsDBNull(5) ? null : r.GetDouble(5),
                r.IsDBNull(6) ? null : r.GetDouble(6),
                r.IsDBNull(7) ? null : r.GetDouble(7),
                r.IsDBNull(8) ? null : r.GetDouble(8),
                r.IsDBNull(9) ? null : r.GetDouble(9),
                r.IsDBNull(10) ? null : r.GetDouble(10),
                r.IsDBNull(11) ? null : r.GetDouble(11),
                r.IsDBNull(12) ? null : r.GetDouble(12),
                r.IsDBNull(13) ? null : r.GetDouble(13),
                r.GetInt32(14),
                r.IsDBNull(15) ? null : r.GetDouble(15),
                r.IsDBNull(16) ? true : r.GetBoolean(16)),
            ct, ("@ProjectId", projectId));

        return [.. station, .. model];
    }
    private static async Task<IReadOnlyList<NearestShotLineAssignment.Shot>> LoadAssignedShotsAsync(
        IDatabaseService db,
        long projectId,
        IReadOnlyList<AssignedLine> lines,
        CancellationToken ct)
    {
        // Config line ids must be unique across lines, or ToDictionary throws.
        var lineNumberByConfigLineId = lines.ToDictionary(l => l.ConfigLineId, l => l.LineNumber);
        var stationShots = await db.ExecuteQuery("""
            SELECT
                tif_file_id,
                file_time,
                line_config_id,
                line_profile_coordinate
            FROM station_stack
            WHERE proj_id = @ProjectId AND line_config_id >= 0;
            """,
            r => new NearestShotLineAssignment.Shot(
                lineNumberByConfigLineId.GetValueOrDefault(r.GetInt32(2)),
                r.GetInt64(0),
                r.GetDateTime(1),
                r.IsDBNull(3) ? null : r.GetDouble(3)),
            ct, ("@ProjectId", projectId));

        var modelShots = await db.ExecuteQuery("""
            SELECT
                tif_file_id,
                file_time,
                line_config_id,
                line_profile_coordinate
            FROM station_model
            WHERE proj_id = @ProjectId AND line_config_id >= 0;
            """,
            r => new NearestShotLineAssignment.Shot(
                lineNumberByConfigLineId.GetValueOrDefault(r.GetInt32(2)),
                r.GetInt64(0),
                r.GetDateTime(1),
                r.IsDBNull(3) ? null : r.GetDouble(3)),
            ct, ("@ProjectId", projectId));

        // Only shots on a line in the given list are returned.
        return stationShots.Where(s => s.LineNumber > 0)
            .Concat(modelShots.Where(s => s.LineNumber > 0))
            .ToList();
    }
}

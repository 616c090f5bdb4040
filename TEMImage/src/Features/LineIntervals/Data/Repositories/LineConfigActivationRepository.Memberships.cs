/*
 * Writes and deletes the rows that tie station stacks and raw shots to configuration lines for
 * this repository's line configuration activation. The two rebuild methods map each assignment's
 * line id to its config line id through the supplied dictionary. They number the rows per config
 * line in input order and bulk insert them in one call. The two clear methods delete existing rows
 * one config line at a time. The timing metric's template names the counts reported for an
 * activation.
 */
using System.Linq.Expressions;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Logging;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

public sealed partial class LineConfigActivationRepository : ILineConfigActivationRepository
{
    private const string CategorySlug = "LineIntervals";
    private const string ActivationStep = "line_config_activation";

    /// <summary>
    /// The template has seven named placeholders, from ConfigId to SnapshotReused, filled in that
    /// order of names when the metric is reported.
    /// </summary>
    private static readonly TimingMetric ActivationMetric = new(
        CategorySlug,
        ActivationStep,
        "Activated line configuration {ConfigId} for project {ProjectId}: {LineCount} lines, {RawCount} of {RawTotal} raw shots and {StackCount} station stacks assigned (saved raw snapshot reused: {SnapshotReused})");

    private static async Task RebuildMembershipsAsync(
        IDatabaseService db,
        long projectId,
        IReadOnlyList<LineAssignment> stackAssignments,
        IReadOnlyDictionary<long, long> lineToConfigLine,
        CancellationToken ct)
    {
        // An empty list returns before any insert, so no database call is made.
        if (stackAssignments.Count == 0)
        {
            return;
        }

        // materialise each line's assignments, numbering the positions
        var orderByConfigLine = new Dictionary<long, int>();
        var ordered = new List<LineStationTable>(capacity: stackAssignments.Count);
        foreach (LineAssignment a in stackAssignments)
        {
            // The indexer throws if an assignment's LineId is missing from the map. Rows are only
            // inserted after the loop, so no partial batch is written in that case.
            long configLineId = lineToConfigLine[key: a.LineId];
            // OrderIndex counts per config line, not across the whole list: assignments on config
            // lines A, B, A get indexes 0, 0, 1.
            int index = orderByConfigLine.TryGetValue(key: configLineId, value: out int prior) ? prior : 0;
            orderByConfigLine[configLineId] = index + 1;
            ordered.Add(new LineStationTable
            {
                ConfigLineId = configLineId,
                StationId = a.RowId,
                ProjectId = projectId,
                LineProfileCoordinate = a.LineProfileCoordinate,
                OrderIndex = index
            });
        }

        await db.InsertAsync<LineStationTable>(
            models: ordered,
            ct: ct);
    }

    private static async Task RebuildRawMembershipsAsync(
        IDatabaseService db,
        long projectId,
        IReadOnlyList<LineAssignment> rawAssignments,
        IReadOnlyDictionary<long, long> lineToConfigLine,
        CancellationToken ct)
    {
        if (rawAssignments.Count == 0)
        {
            return;
        }

        // materialise each line's assignments, numbering the positions
        var orderByConfigLine = new Dictionary<long, int>();
        var ordered = new List<RawDataLineMembershipTable>(capacity: rawAssignments.Count);
        foreach (LineAssignment a in rawAssignments)
        {
            // Numbering works as for stations. These rows carry no ProjectId and point at
            // RawDataId instead of StationId.
            long configLineId = lineToConfigLine[key: a.LineId];
            int index = orderByConfigLine.TryGetValue(key: configLineId, value: out int prior) ? prior : 0;
            orderByConfigLine[configLineId] = index + 1;
            ordered.Add(new RawDataLineMembershipTable
            {
                ConfigLineId = configLineId,
                RawDataId = a.RowId,
                LineProfileCoordinate = a.LineProfileCoordinate,
                OrderIndex = index
            });
        }

        await db.InsertAsync<RawDataLineMembershipTable>(
            models: ordered,
            ct: ct);
    }

    private static async Task ClearRawMembershipsAsync(
        IDatabaseService db,
        IReadOnlySet<long> configLineIds,
        CancellationToken ct)
    {
        foreach (long configLineId in configLineIds)
        {
            // Each foreach iteration has its own configLineId variable, so every predicate matches
            // only its own id. An empty set issues no delete.
            Expression<Func<RawDataLineMembershipTable, bool>> predicate = m => m.ConfigLineId == configLineId;
            await db.DeleteAsync(
                    predicate: predicate,
                    ct: ct);
        }
    }

    private static async Task ClearStationMembershipsAsync(
        IDatabaseService db,
        IReadOnlyList<ConfigLineTable> configLines,
        CancellationToken ct)
    {
        foreach (ConfigLineTable configLine in configLines)
        {
            // Rows are matched by the config line's ConfigLineId, one delete call per entry in
            // configLines.
            Expression<Func<LineStationTable, bool>> predicate = m
                => m.ConfigLineId == configLine.ConfigLineId;
            await db.DeleteAsync(
                    predicate: predicate,
                    ct: ct);
        }
    }

    private sealed record MaterialisedLine(
        long ConfigLineId,
        long LineId,
        int LineNumber,
        LineInterval Interval);

    private sealed record RawActivationRow(
        long RawDataId,
        long FileId,
        DateTime GpsTime,
        double UtmX,
        double UtmY,
        double? ExistingLineProfileCoordinate,
        long? ExistingConfigLineId);
}

/*
 * Works out which line and profile coordinate each raw row of a project gets when a line
 * configuration is activated, then writes them back to the raw data table. Saved memberships come
 * first. Next come line and coordinate values already stored on the raw rows, then station-file
 * checks for key 3 configurations. Geometric calculation covers any row still without an
 * assignment. Memberships are validated before anything is written. They are cleared only when the
 * result is not made purely of saved memberships.
 */
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

/// <summary>
/// Activates a line configuration by writing its row assignments.
/// </summary>
public sealed partial class LineConfigActivationRepository : ILineConfigActivationRepository
{
    /// <inheritdoc />
    private async Task<(IReadOnlyList<LineAssignment> Assignments, bool FullyPersisted)> ActivateAsync(
        IReadOnlyList<AssignedLine> lines,
        IReadOnlyList<RawActivationRow> rawRows,
        IReadOnlyDictionary<long, long> lineToConfigLine,
        LineConfigKind configKind,
        IDatabaseService db,
        CancellationToken ct)
    {
        // Preserve stored coordinates for configs persisted but not yet applied. Key 3 is
        // different — its station-file verification may replace the stored profile coordinate.
        var assignableRows = rawRows
            .Select(row => new AssignableRow(row.RawDataId, row.GpsTime, row.UtmX, row.UtmY))
            .ToList();
        // The configuration line ids from the mapping are used twice: to load the saved
        // memberships and, later, to clear them.
        var configLineIds = lineToConfigLine.Values.ToHashSet();
        var memberships = await db.Query<RawDataLineMembershipTable>()
            .Where(membership => configLineIds.Contains(membership.ConfigLineId))
            .ToListAsync(ct);
        var rawIds = rawRows.Select(row => row.RawDataId).ToHashSet();
        var foreignMembership = memberships.FirstOrDefault(membership => !rawIds.Contains(membership.RawDataId));
        if (foreignMembership != null)
        {
            // Fails before any clearing or update runs, so a membership pointing at a raw row
            // outside this project leaves the database untouched.
            throw new InvalidOperationException(
                $"Line configuration membership {foreignMembership.MembershipId} belongs to another project.");
        }
        // Every line's id must be a key in the mapping, and no two lines may map to the same
        // configuration line, or this dictionary cannot be built.
        var lineByConfigLineId = lines.ToDictionary(line => lineToConfigLine[line.LineId]);
        // Checked before the next dictionary is built, so two memberships for one raw row give a
        // clear error instead of a duplicate-key exception.
        var duplicateMembership = memberships.GroupBy(membership => membership.RawDataId).FirstOrDefault(group => group.Count() > 1);
        if (duplicateMembership != null)
        {
            throw new InvalidOperationException(
                $"Line configuration contains multiple memberships for raw row {duplicateMembership.Key}.");
        }
        var persistedByRawId = memberships.ToDictionary(
            membership => membership.RawDataId,
            membership => new LineAssignment(
                membership.RawDataId,
                lineByConfigLineId[membership.ConfigLineId].LineId,
                lineByConfigLineId[membership.ConfigLineId].LineNumber,
                membership.LineProfileCoordinate));
        // Rows without a membership can still carry a line and coordinate on the raw row itself;
        // those are reused only when that line's configuration line belongs to this configuration.
        var persisted = rawRows.Where(row => !persistedByRawId.ContainsKey(row.RawDataId)
            && row.ExistingConfigLineId != null
            && row.ExistingLineProfileCoordinate != null
            && lineByConfigLineId.ContainsKey(row.ExistingConfigLineId.Value));
        // These keys never overlap the membership keys, because rows with a membership were
        // filtered out above; the later concatenations rely on that.
        var persistedWithStoredCoordinates = persisted
            .ToDictionary(
                row => row.RawDataId,
                row => new LineAssignment(
                    row.RawDataId,
                    lineByConfigLineId[row.ExistingConfigLineId!.Value].LineId,
                    lineByConfigLineId[row.ExistingConfigLineId.Value].LineNumber,
                    row.ExistingLineProfileCoordinate!.Value));
        var stationFileAssignments = new Dictionary<long, LineAssignment>();
        if (configKind == LineConfigKind.Key3)
        {
            var fileIds = rawRows.Select(row => row.FileId).Distinct().ToHashSet();
            var fileRows = await db.Query<STBFileTable>()
                .Where(file => fileIds.Contains(file.FileId) && file.LineNumber != null)
                .Select(file => new { file.FileId, file.LineNumber, file.StationNumber })
                .ToListAsync(ct);
            var stationIdentityByFileId = fileRows
                .Where(file => file.LineNumber.HasValue)
                .ToDictionary(
                    file => file.FileId,
                    file => (LineNumber: file.LineNumber!.Value, file.StationNumber));
            // Line numbers must be unique among the lines for this dictionary to build.
            var lineByNumber = lines.ToDictionary(line => line.LineNumber);
            // A row needs station-file verification when its file's line number has no assigned
            // line.
            var stationRowsMissingFromSnapshot = rawRows
                .Where(row =>
                {
                    // Rows whose file has no line number in the station table are never sent for
                    // verification.
                    if (!stationIdentityByFileId.TryGetValue(row.FileId, out var identity))
                        return false;
                    return !lineByNumber.ContainsKey(identity.LineNumber);
                })
                .Select(row => row.RawDataId)
                .ToHashSet();
            if (stationRowsMissingFromSnapshot.Count > 0)
            {
                var priorAssignments = persistedByRawId
                    .Concat(persistedWithStoredCoordinates)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                // Only flagged rows that already carry a stored coordinate are passed as
                // verification ids.
                var verificationRowIds = rawRows
                    .Where(row => stationRowsMissingFromSnapshot.Contains(row.RawDataId)
                        && row.ExistingLineProfileCoordinate != null)
                    .Select(row => (int)row.RawDataId)
                    .ToHashSet();
                var verifiedCoordinates = CalculateStationFileCoordinates(
                    rawRows,
                    stationIdentityByFileId,
                    lineByNumber,
                    priorAssignments,
                    verificationRowIds);
                foreach (var coordinate in verifiedCoordinates)
                    stationFileAssignments[coordinate.Key] = coordinate.Value;
            }
        }
        // Station-file results replace both stored sources for the same row, so those keys are
        // dropped before concatenating to avoid duplicate keys.
        var authoritativeAssignments = persistedByRawId
            .Where(pair => !stationFileAssignments.ContainsKey(pair.Key))
            .Concat(persistedWithStoredCoordinates.Where(pair => !stationFileAssignments.ContainsKey(pair.Key)))
            .Concat(stationFileAssignments)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

        var missingRows = rawRows
            .Where(row => !authoritativeAssignments.ContainsKey(row.RawDataId))
            .Select(row => row.RawDataId)
            .ToHashSet();
        // The calculator runs over every assignable row, not just the missing ones, and only when
        // at least one row lacks an authoritative assignment.
        var geometric = missingRows.Count == 0
            ? new Dictionary<long, LineAssignment>()
            : LineAssignmentCalculator
                .Assign(assignableRows, lines)
                .ToDictionary(assignment => assignment.RowId);
        var alignedGeometric = AlignCalculatedCoordinates(geometric, authoritativeAssignments, missingRows);

        // Returned in dataframe order.
        var merged = new List<LineAssignment>(Math.Max(
            authoritativeAssignments.Count,
            alignedGeometric.Count));
        // Assignments are taken per row in this order: station file, membership, stored on the
        // row, then aligned calculation. A row found in none of them is left out, so merged can be
        // shorter than rawRows.
        foreach (var row in rawRows)
        {
            if (stationFileAssignments.TryGetValue(row.RawDataId, out var stationFileAssignment))
                merged.Add(stationFileAssignment);
            else if (persistedByRawId.TryGetValue(row.RawDataId, out var persistedAssignment))
                merged.Add(persistedAssignment);
            else if (persistedWithStoredCoordinates.TryGetValue(row.RawDataId, out var storedAssignment))
                merged.Add(storedAssignment);
            else if (alignedGeometric.TryGetValue(row.RawDataId, out var fresh))
                merged.Add(fresh);
        }

        // Because every membership belongs to a row in rawRows, equal counts mean each merged
        // entry came from a membership. Example: five rows with five memberships and no station
        // results give true; three memberships plus two calculated rows give 5 ≠ 3, so false and
        // the memberships are cleared.
        var fullyPersisted = merged.Count == persistedByRawId.Count && stationFileAssignments.Count == 0;
        if (!fullyPersisted)
            await ClearRawMembershipsAsync(db, configLineIds, ct);

        // The returned list differs from what is written. Merged order is kept only when fully
        // persisted; otherwise the order is rebuilt from the memberships loaded before clearing.
        var assignmentsToReturn = fullyPersisted
            ? (IReadOnlyList<LineAssignment>)merged
            : MergeRawAssignmentOrder(merged, memberships, lineToConfigLine);

        // Line id and coordinate are written for every merged row, even when fully persisted; rows
        // missing from merged are not updated.
        await db.UpdateManyByKeyAsync<RawDataTable>(
            nameof(RawDataTable.RawDataId),
            new[] { nameof(RawDataTable.LineId), nameof(RawDataTable.LineProfileCoordinate) },
            merged.Select(a => new object[] { a.RowId, a.LineId, a.LineProfileCoordinate }),
            ct);

        return (assignmentsToReturn, fullyPersisted);
    }
}

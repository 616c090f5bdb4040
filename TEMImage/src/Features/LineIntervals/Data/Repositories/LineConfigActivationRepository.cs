/*
 * Switches which line configuration of a project is active and rebuilds the project's line rows
 * and their row and station assignments from that configuration's catalogue rows. Each public
 * method does all its work inside one transaction opened with the same source label, and every
 * query uses the transaction-scoped service handed to the callback. Activation reads the
 * configuration and its catalogue, flips the active flags, and reads the raw rows before it
 * deletes and reinserts the line table. It then passes the new line ids, mapped back to their
 * catalogue ids, to the assignment and membership steps. Drawn overlay configurations are kept
 * inactive, are numbered after the active lines, and their lines survive clearing, while
 * refreshing reuses the existing line rows only when they match the catalogue one for one.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

/// <summary>
/// SQLite implementation of the activation workflow. Each operation runs in a single transaction
/// that rolls back on failure.
/// </summary>
public sealed partial class LineConfigActivationRepository : ILineConfigActivationRepository
{
    /// <summary>
    /// Used only to open transactions; every read and write inside goes through the callback's own
    /// service instead.
    /// </summary>
    private readonly IDatabaseService _db;
    private readonly ILogger<LineConfigActivationRepository> _logger;

    public LineConfigActivationRepository(IDatabaseService db, ILogger<LineConfigActivationRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Label passed to every InTransactionAsync call in this class.
    /// </summary>
    private const string Source = "LineIntervals";
    private const int NoLine = -1;

    /// <summary>
    /// Makes the given configuration the project's active one and rebuilds its lines and
    /// assignments. A drawn overlay is not activated; only its line projection is repaired.
    /// </summary>
    public async Task ActivateConfigAsync(long configId, CancellationToken ct = default)
    {
        // Timing starts outside the transaction, so the figure logged at the end also covers
        // opening it; the overlay and empty-configuration paths return early and log no timing.
        var activationTiming = ActivationMetric.Start();
        await _db.InTransactionAsync(Source, async db =>
        {
            // An unknown id throws before any write is made.
            var config = await db.Query<LineConfigTable>().Where(c => c.ConfigId == configId).FirstOrDefaultAsync(ct)
                         ?? throw new InvalidOperationException($"No line configuration with id {configId}.");
            // The project comes from the stored row, so callers pass only the configuration id,
            // and every later step is scoped to this project.
            var projectId = config.ProjectId;

            // The catalogue drives everything below; the lines are rebuilt from it wholesale.
            var configLines = await LoadConfigLinesAsync(db, configId, ct);

            // A drawn overlay is never the active configuration and must never replace the one that
            // is. Saving it refreshes its own `line` rows only.
            if (config.Kind == LineConfigKind.DrawnOverlapping)
            {
                // Only this overlay's flag is cleared, so whichever configuration was active stays
                // active.
                await db.UpdateAsync<LineConfigTable>(c => c.ConfigId == configId && c.ProjectId == projectId, new { IsActive = false }, ct);
                await EnsureOverlayProjectionsAsync(db, projectId, configLines, ct);
                _logger.LogDebug("Line configuration {ConfigId} of project {ProjectId} is a drawn overlay; repaired its line projection instead of activating it", configId, projectId);
                return;
            }

            // From here the configuration is a normal one, and it becomes the project's only
            // active configuration.
            await MarkActiveAsync(db, projectId, configId, ct);
            // Catalogue lines of every drawn overlay in the project; they are rebuilt alongside
            // the active lines but take no part in assignment.
            var overlayLines = await LoadOverlayLinesAsync(db, projectId, ct);

            // The raw rows are read before the line table is replaced so that their recorded
            // assignments can be restored afterwards.
            var rawRows = await LoadRawActivationRowsAsync(projectId, db, ct);

            // The returned list holds the active configuration's lines first and the overlay lines
            // after them, each with its freshly inserted row id.
            var materialised = await RematerialiseLineTableAsync(db, projectId, configLines, overlayLines, ct);

            // With an empty catalogue the line table now holds only overlay lines, so assignments
            // are reset and no memberships are rebuilt.
            if (configLines.Count == 0)
            {
                await ResetRowAssignmentsAsync(db, projectId, ct);
                _logger.LogInformation("Activated empty line configuration {ConfigId} for project {ProjectId}; the project now has no lines", configId, projectId);
                return;
            }

            // Overlay lines are filtered out here; for example, catalogue ids 10 and 11 plus
            // overlay id 50 give three materialised entries but only two assigned lines.
            var activeConfigLineIds = configLines.Select(line => line.ConfigLineId).ToHashSet();
            var materialisedLines = materialised.Where(line => activeConfigLineIds.Contains(line.ConfigLineId)).ToList();
            var lines = materialisedLines.Select(m => new AssignedLine(m.LineId, m.LineNumber, m.Interval)).ToList();
            // Maps each new line row id back to its catalogue id for the membership rebuilds; row
            // ids from separate inserts are distinct, so ToDictionary does not meet a duplicate
            // key.
            var lineToConfigLine = materialisedLines.ToDictionary(m => m.LineId, m => m.ConfigLineId);
            // Old row assignments and the catalogue lines' station memberships are cleared before
            // any new assignment is written.
            await ResetRowAssignmentsAsync(db, projectId, ct);
            await ClearStationMembershipsAsync(db, configLines, ct);

            // Raw shots are restored from their snapshot where possible, otherwise assigned afresh.
            var (rawAssignments, rawSnapshotUnchanged) = await ActivateAsync(lines, rawRows, lineToConfigLine, config.Kind, db, ct);

            // The shots derived from raw data against the new lines feed both the stack
            // assignments and the station model step.
            var shots = await LoadLinesFromRawDataAsync(projectId, lines, db, ct);
            var stackAssignments = await LoadLineAssignmentsAndRawDataAsync(projectId, shots, db, ct);
            await AssignStationModelsToShotsAsync(projectId, shots, db, ct);

            // Raw memberships only need rebuilding when the snapshot could not be restored unchanged.
            if (!rawSnapshotUnchanged)
                await RebuildRawMembershipsAsync(db, projectId, rawAssignments, lineToConfigLine, ct);
            // Stack memberships are rebuilt on every non-empty activation, whatever happened to
            // the raw snapshot.
            await RebuildMembershipsAsync(db, projectId, stackAssignments, lineToConfigLine, ct);
            activationTiming.Log(_logger, configId, projectId, configLines.Count, rawAssignments.Count, rawRows.Count,
                stackAssignments.Count, rawSnapshotUnchanged);
        }, ct);
    }

    /// <summary>
    /// Rebuilds the station line memberships of the project's active configuration from the lines
    /// already materialised, without replacing the <c>line</c> table.
    /// </summary>
    public async Task RefreshActiveConfigAsync(long projectId, CancellationToken ct = default)
    {
        await _db.InTransactionAsync(Source, async db =>
        {
            // A project with no active configuration is left untouched.
            var activeConfig = await db.Query<LineConfigTable>()
                .Where(config => config.ProjectId == projectId && config.IsActive)
                .FirstOrDefaultAsync(ct);
            if (activeConfig is null)
                return;

            var configLines = await LoadConfigLinesAsync(db, activeConfig.ConfigId, ct);
            // An empty catalogue returns without clearing any memberships.
            if (configLines.Count == 0)
                return;

            var configLineIds = configLines.Select(line => line.ConfigLineId).ToHashSet();
            // The whole project line table is read and filtered in memory; rows with no catalogue
            // id, and overlay rows whose catalogue ids belong to other configurations, are
            // dropped.
            var catalogue = await db.Query<LineTable>()
                .Where(line => line.ProjectId == projectId)
                .ToListAsync(ct);
            var materialised = catalogue
                .Where(line => line.ConfigLineId is { } configLineId && configLineIds.Contains(configLineId))
                .Select(line => new MaterialisedLine(
                    line.ConfigLineId!.Value,
                    line.LineId,
                    line.LineNumber,
                    new LineInterval(line.LineStartTime, line.LineEndTime)))
                .ToList();

            // Checked before anything is cleared, so on a mismatch (say 5 catalogue lines but only
            // 4 matching line rows) the existing memberships stay as they were.
            if (materialised.Count != configLines.Count)
            {
                _logger.LogWarning(
                    "Station line memberships of project {ProjectId} not rebuilt: active line configuration {ConfigId} has {ConfigLineCount} lines but {MaterialisedCount} are materialised",
                    projectId, activeConfig.ConfigId, configLines.Count, materialised.Count);
                return;
            }

            await ClearStationMembershipsAsync(db, configLines, ct);

            var lines = materialised.Select(m => new AssignedLine(m.LineId, m.LineNumber, m.Interval)).ToList();
            // Keys are line row ids, which the table keeps distinct.
            var lineToConfigLine = materialised.ToDictionary(m => m.LineId, m => m.ConfigLineId);

            // Persisted stack assignments are reused; assigning to the nearest raw shots is the
            // fallback when they are incomplete.
            var stackAssignments = await ResolveAsync(projectId, lines, db, ct);
            // A null result falls back to the shot-based assignment that activation uses, without
            // the station model step or the raw membership rebuild.
            if (stackAssignments is null)
            {
                _logger.LogDebug("Station stacks of project {ProjectId} carry no complete line assignment; assigning them to the nearest raw shots", projectId);
                var shots = await LoadLinesFromRawDataAsync(projectId, lines, db, ct);
                stackAssignments = await LoadLineAssignmentsAndRawDataAsync(projectId, shots, db, ct);
            }

            await RebuildMembershipsAsync(db, projectId, stackAssignments, lineToConfigLine, ct);
            _logger.LogDebug("Rebuilt station line memberships of project {ProjectId} for line configuration {ConfigId}: {StackCount} station stacks", projectId, activeConfig.ConfigId, stackAssignments.Count);
        }, ct);
    }

    /// <summary>
    /// Deactivates every configuration of the project and removes all its lines except those of
    /// drawn overlays, then resets the row assignments.
    /// </summary>
    public async Task ClearActiveConfigAsync(long projectId, CancellationToken ct = default)
    {
        await _db.InTransactionAsync(Source, async db =>
        {
            // Overlay configurations are deactivated too, which leaves the project with no active
            // configuration.
            await db.UpdateAsync<LineConfigTable>(c => c.ProjectId == projectId, new { IsActive = false }, ct);
            var drawnConfigLineIds = await LoadOverlayConfigLineIdsAsync(db, projectId, ct);
            var lines = await db.Query<LineTable>()
                .Where(line => line.ProjectId == projectId)
                .ToListAsync(ct);
            // Keeps only rows whose catalogue id belongs to a drawn overlay; rows with no
            // catalogue id are deleted along with the rest.
            foreach (var line in lines.Where(line => !(line.ConfigLineId is { } configLineId && drawnConfigLineIds.Contains(configLineId))))
                await db.DeleteAsync(line, ct);
            await ResetRowAssignmentsAsync(db, projectId, ct);
        }, ct);
    }

    /// <summary>
    /// The order matters: clearing every flag first and then setting one leaves exactly this
    /// configuration active, while the reverse order would clear the flag just set. The second
    /// update is not project-scoped, so callers pass the configuration's own project.
    /// </summary>
    private static async Task MarkActiveAsync(IDatabaseService db, long projectId, long configId, CancellationToken ct)
    {
        await db.UpdateAsync<LineConfigTable>(
            c => c.ProjectId == projectId,
            new { IsActive = false },
            ct);
        await db.UpdateAsync<LineConfigTable>(
            c => c.ConfigId == configId,
            new { IsActive = true },
            ct);
    }

    /// <summary>
    /// Sorts in memory by SortOrder; OrderBy is stable, so ties keep the order the query returned.
    /// </summary>
    private static async Task<IReadOnlyList<ConfigLineTable>> LoadConfigLinesAsync(
        IDatabaseService db, long configId, CancellationToken ct)
    {
        var configLines = await db.Query<ConfigLineTable>()
            .Where(l => l.ConfigId == configId)
            .ToListAsync(ct);
        return configLines.OrderBy(l => l.SortOrder).ToList();
    }

    /// <summary>
    /// Rebuilds every <c>line</c> row of the project: first the lines of the activated
    /// configuration, then the lines of the drawn overlays, numbered and sorted after them.
    /// Returns the materialised lines in that order.
    /// </summary>
    private static async Task<IReadOnlyList<MaterialisedLine>> RematerialiseLineTableAsync(
        IDatabaseService db, long projectId, IReadOnlyList<ConfigLineTable> configLines, IReadOnlyList<ConfigLineTable> overlayLines, CancellationToken ct)
    {
        // Every line row of the project is deleted, overlay rows included, so all lines get new
        // row ids and earlier line ids no longer exist.
        await db.DeleteAsync<LineTable>(l => l.ProjectId == projectId, ct);

        var materialised = new List<MaterialisedLine>(configLines.Count + overlayLines.Count);
        foreach (var configLine in configLines)
        {
            // The row id returned by the insert becomes the line id used as a key in later steps.
            var lineId = await db.InsertAndReturnRowIdAsync(new LineTable
            {
                ProjectId = projectId,
                ConfigLineId = configLine.ConfigLineId,
                LineStartTime = configLine.LineStartTime,
                LineEndTime = configLine.LineEndTime,
                LineNumber = configLine.LineNumber,
                SortOrder = configLine.SortOrder,
                Origin = configLine.Origin
            }, ct);
            materialised.Add(new MaterialisedLine(configLine.ConfigLineId, lineId, configLine.LineNumber,
                new LineInterval(configLine.LineStartTime, configLine.LineEndTime)));
        }

        // Overlay numbers continue after the highest active line number; active numbers 1, 2 and 5
        // give overlays 6, 7 and so on, and an empty catalogue starts them at 1. Sort orders work
        // the same way, with 0, 1 and 2 giving 3, 4 and so on, and an empty catalogue giving 0.
        var nextOverlayLineNumber = (configLines.Select(line => line.LineNumber).DefaultIfEmpty(0).Max()) + 1;
        var nextOverlaySortOrder = (configLines.Select(line => line.SortOrder).DefaultIfEmpty(-1).Max()) + 1;
        // Ties in SortOrder across overlay configurations are broken by catalogue id, so numbering
        // is repeatable between runs.
        foreach (var configLine in overlayLines.OrderBy(line => line.SortOrder).ThenBy(line => line.ConfigLineId))
        {
            var projectedLineNumber = nextOverlayLineNumber++;
            // Overlay rows always get Manual as their origin, whatever the catalogue row records.
            var lineId = await db.InsertAndReturnRowIdAsync(new LineTable
            {
                ProjectId = projectId,
                ConfigLineId = configLine.ConfigLineId,
                LineStartTime = configLine.LineStartTime,
                LineEndTime = configLine.LineEndTime,
                LineNumber = projectedLineNumber,
                SortOrder = nextOverlaySortOrder++,
                Origin = LineOrigin.Manual
            }, ct);
            materialised.Add(new MaterialisedLine(configLine.ConfigLineId, lineId, projectedLineNumber,
                new LineInterval(configLine.LineStartTime, configLine.LineEndTime)));
        }

        return materialised;
    }

    /// <summary>
    /// Returns early without reading catalogue lines when the project has no overlay configuration.
    /// </summary>
    private static async Task<IReadOnlyList<ConfigLineTable>> LoadOverlayLinesAsync(
        IDatabaseService db, long projectId, CancellationToken ct)
    {
        var overlayConfigIds = await LoadOverlayConfigIdsAsync(db, projectId, ct);
        if (overlayConfigIds.Count == 0)
            return Array.Empty<ConfigLineTable>();

        // All catalogue lines of the project are read and filtered in memory by overlay
        // configuration id.
        var configLines = await db.Query<ConfigLineTable>().Where(line => line.ProjectId == projectId).ToListAsync(ct);
        return configLines
            .Where(line => overlayConfigIds.Contains(line.ConfigId))
            .OrderBy(line => line.SortOrder)
            .ThenBy(line => line.ConfigLineId)
            .ToList();
    }

    private static async Task<HashSet<long>> LoadOverlayConfigIdsAsync(IDatabaseService db, long projectId, CancellationToken ct)
    {
        // Kind is filtered in memory after all of the project's configurations have been read.
        var configs = await db.Query<LineConfigTable>().Where(config => config.ProjectId == projectId).ToListAsync(ct);
        return configs
            .Where(config => config.Kind == LineConfigKind.DrawnOverlapping)
            .Select(config => config.ConfigId)
            .ToHashSet();
    }

    /// <summary>
    /// With no overlays this returns an empty set, so clearing then deletes every line row of the
    /// project.
    /// </summary>
    private static async Task<HashSet<long>> LoadOverlayConfigLineIdsAsync(IDatabaseService db, long projectId, CancellationToken ct)
    {
        var overlayConfigIds = await LoadOverlayConfigIdsAsync(db, projectId, ct);
        var lines = await db.Query<ConfigLineTable>().Where(line => line.ProjectId == projectId).ToListAsync(ct);
        return lines.Where(line => overlayConfigIds.Contains(line.ConfigId)).Select(line => line.ConfigLineId).ToHashSet();
    }
}

/*
 * Manages a project's named line configurations and the interval rows each one owns. The summary
 * read loads a project's configs and separately counts their line rows. Create, rename and delete
 * each run as one transaction under the shared source label. Rename and delete first load the
 * target config, which fails on an unknown id, and check it before writing. Create picks a unique
 * name and the next sort order from the project's existing configs, then inserts one line row per
 * supplied interval.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

public sealed class LineConfigRepository : ILineConfigRepository
{
    /// <summary>
    /// Label passed to each of the three transactions this repository opens.
    /// </summary>
    private const string Source = "LineIntervals";

    private readonly IDatabaseService _db;

    public LineConfigRepository(IDatabaseService db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<LineConfigSummary>> GetConfigsAsync(
        long projectId,
        CancellationToken ct = default)
    {
        var configs = await _db.Query<LineConfigTable>()
            .Where(c => c.ProjectId == projectId)
            .ToListAsync(ct);

        // Counts are built in memory by fetching the config id of every line row in the project,
        // grouping by id and counting each group.
        var lineCounts = (await _db.Query<ConfigLineTable>()
                .Where(l => l.ProjectId == projectId)
                .Select(l => l.ConfigId)
                .ToListAsync(ct))
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        // Ties on SortOrder fall back to ConfigId so the order is stable. Configs without lines
        // are absent from lineCounts and report 0.
        return configs
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.ConfigId)
            .Select(c => new LineConfigSummary(
                c.ConfigId,
                c.ProjectId,
                c.Name,
                c.Kind,
                c.IsActive,
                c.SortOrder,
                lineCounts.TryGetValue(c.ConfigId, out int count) ? count : 0))
            .ToList();
    }

    public Task<long> CreateConfigAsync(
        long projectId,
        string name,
        LineConfigKind kind,
        IReadOnlyList<LineInterval> intervals,
        LineOrigin origin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(intervals);
        // Validation happens before the transaction opens, so a blank or whitespace-only name
        // writes nothing. The stored name is the trimmed one.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A configuration name is required.", nameof(name));

        return _db.InTransactionAsync(Source, async db =>
        {
            var existing = await db.Query<LineConfigTable>()
                .Where(c => c.ProjectId == projectId)
                .ToListAsync(ct);
            var taken = existing.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
            // DefaultIfEmpty(-1) gives a project's first config sort order 0. With existing orders
            // 0 and 3, the new one gets 4.
            int nextSortOrder = existing.Select(c => c.SortOrder).DefaultIfEmpty(-1).Max() + 1;

            // The new config starts inactive. Its name is checked against the names loaded above
            // using ordinal comparison, so names differing only in case count as distinct.
            long configId = await db.InsertAndReturnRowIdAsync(
                new LineConfigTable
                {
                    ProjectId = projectId,
                    Name = MakeUniqueName(name.Trim(), taken),
                    Kind = kind,
                    CreatedAt = DateTime.UtcNow,
                    IsActive = false,
                    SortOrder = nextSortOrder
                },
                ct);

            // Intervals with an explicit LineNumber keep it, and the others take one past the
            // highest number seen so far. For numbers [null, 5, null] the rows get 1, 5 and 6,
            // with SortOrder one less.
            int generatedLineNumber = 1;
            foreach (var interval in intervals)
            {
                int lineNumber = interval.LineNumber ?? generatedLineNumber;
                await db.InsertAsync(
                    new ConfigLineTable
                    {
                        ConfigId = configId,
                        ProjectId = projectId,
                        LineNumber = lineNumber,
                        LineStartTime = interval.StartTime,
                        LineEndTime = interval.EndTime,
                        SortOrder = lineNumber - 1,
                        Origin = origin,
                        GeometryJson = null
                    },
                    ct);
                generatedLineNumber = Math.Max(generatedLineNumber, lineNumber + 1);
            }

            return configId;
        }, ct);
    }

    public Task RenameConfigAsync(long configId, string newName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(newName))
            throw new ArgumentException("A configuration name is required.", nameof(newName));

        return _db.InTransactionAsync(Source, async db =>
        {
            // LoadConfigAsync throws before any write if the id is unknown. The owning project
            // comes from the stored row.
            var config = await LoadConfigAsync(db, configId, ct);
            string trimmed = newName.Trim();
            long ownerProjectId = config.ProjectId;

            // The config itself is excluded, so renaming it to its current name passes the check.
            int duplicates = await db.Query<LineConfigTable>()
                .CountAsync(c => c.ProjectId == ownerProjectId && c.ConfigId != configId && c.Name == trimmed, ct);
            if (duplicates > 0)
                throw new InvalidOperationException($"Another configuration is already named '{trimmed}'.");

            await db.UpdateAsync<LineConfigTable>(
                c => c.ConfigId == configId,
                new { Name = trimmed },
                ct);
        }, ct);
    }

    public Task DeleteConfigAsync(long configId, CancellationToken ct = default)
    {
        return _db.InTransactionAsync(Source, async db =>
        {
            var config = await LoadConfigAsync(db, configId, ct);
            // The active configuration is refused, so only inactive ones can be removed here.
            if (config.IsActive)
                throw new InvalidOperationException("Cannot delete the active configuration; switch to another one first.");

            var configLineIds = await db.Query<ConfigLineTable>()
                .Where(line => line.ConfigId == configId)
                .Select(line => line.ConfigLineId)
                .ToListAsync(ct);

            // LineTable rows are removed once per config line id collected above, before the
            // config row itself is deleted.
            foreach (long configLineId in configLineIds)
                await db.DeleteAsync<LineTable>(line => line.ConfigLineId == configLineId, ct);

            await db.DeleteAsync<LineConfigTable>(c => c.ConfigId == configId, ct);
        }, ct);
    }

    /// <summary>
    /// Returns a non-null row or throws InvalidOperationException, so callers need no null check.
    /// </summary>
    private static async Task<LineConfigTable> LoadConfigAsync(
        IDatabaseService db, long configId, CancellationToken ct)
    {
        return await db.Query<LineConfigTable>()
                   .Where(c => c.ConfigId == configId)
                   .FirstOrDefaultAsync(ct)
               ?? throw new InvalidOperationException($"No line configuration with id {configId}.");
    }

    private static string MakeUniqueName(string baseName, System.Collections.Generic.IReadOnlySet<string> taken)
    {
        if (!taken.Contains(baseName))
            return baseName;

        // Tries suffixes from 2 upward. With "Run" and "Run (2)" taken, it returns "Run (3)". The
        // loop ends because the taken set is finite.
        for (int i = 2; ; i++)
        {
            string candidate = $"{baseName} ({i})";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }
}

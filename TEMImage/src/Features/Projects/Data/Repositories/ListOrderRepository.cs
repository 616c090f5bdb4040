using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.Projects.Data.Repositories;

public class ListOrderRepository : IListOrderRepository
{
    private readonly IDatabaseService _db;

    //Inject the database service
    public ListOrderRepository(IDatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Persists the current in-memory order of measurement projects.
    /// </summary>
    public async Task SaveProjectOrderAsync(
        IReadOnlyList<int> projectIdsTopDown,
        CancellationToken ct)
    {
        if (!_db.IsConnected)
            return;
            
        // Each id's list position becomes its SortOrder, so index 0 is the top; ids with no row
        // update nothing, and ids left out of the list keep their old SortOrder.
        await _db.InTransactionAsync("ListOrder", async (db) =>
        {
            for (var i = 0; i < projectIdsTopDown.Count; i++)
            {
                var id = projectIdsTopDown[i];
                // All writes share one transaction, so a failure part-way should leave no
                // half-saved order.
                db.Update<ProjectsTable>(
                    p => p.ProjectId == id,
                    new { SortOrder = i });
            }
        }, ct);
    }

    /// <summary>
    /// Persists the line order within a single project. Targets the new
    /// <c>LineTable.SortOrder</c> column.
    /// </summary>
    public async Task SaveLineOrderAsync(
        long projectId,
        IReadOnlyList<long> lineIdsTopDown,
        CancellationToken ct)
    {
        if (!_db.IsConnected)
            return;

        await _db.InTransactionAsync("ListOrder", async (db) =>
        {
            for (var i = 0; i < lineIdsTopDown.Count; i++)
            {
                var id = lineIdsTopDown[i];
                db.Update<LineTable>(
                    l => l.LineId == id,
                    new { SortOrder = i });
            }
        }, ct);
    }

    /// <summary>
    /// Persists the model-node order within a single project. Targets the
    /// <c>InversionRunTable.SortOrder</c> column.
    /// </summary>
    public async Task SaveModelNodeOrderAsync(
        IReadOnlyList<long> inversionRunIdsTopDown,
        CancellationToken ct)
    {
        if (!_db.IsConnected)
            return;

        // Idempotency: build a dictionary of current SortOrder per InversionRunId
        var current = (await _db.Query<InversionRunTable>()
            .Select(r => new { r.InversionRunId, r.SortOrder })
            .ToListAsync(ct))
            .ToDictionary(r => r.InversionRunId, r => r.SortOrder);

        // Only update existing rows that actually changed
        var moved = inversionRunIdsTopDown
            .Select((id, index) => (id, index))
            .Where(row => current.TryGetValue(row.id, out var oldSort) && oldSort != row.index)
            .ToList();

        // No transaction is opened when nothing moved, so saving an unchanged order writes
        // nothing.
        if (moved.Count == 0)
            return;

        //Single transaction / checkpoint for the whole batch
        await _db.InTransactionAsync("ListOrder", async (db) =>
        {
            foreach (var (id, index) in moved)
                await db.UpdateAsync<InversionRunTable>(
                    r => r.InversionRunId == id,
                    new { SortOrder = index }, ct);
        }, ct);
    }

    /// <summary>
    /// Persists the gridset order within a single analysis. Targets the new ResistivityGridSetTable.SortOrder column.
    /// </summary>
    public async Task SaveGridSetOrderAsync(
        long inversionRunId,
        IReadOnlyList<long> gridSetIdsTopDown,
        CancellationToken ct)
    {
        if (!_db.IsConnected) return;

        await _db.InTransactionAsync("ListOrder", async (db) =>
        {
            for (var i = 0; i < gridSetIdsTopDown.Count; i++)
            {
                var id = gridSetIdsTopDown[i];
                db.Update<ResistivityGridSetTable>(
                    g => g.Id == id,
                    new { SortOrder = i });
            }
        }, ct);
    }

    /// <summary>
    /// Persists the profile order within a single project.Targets the new
    /// ProfileListTable.SortOrder column.
    /// </summary>
    public async Task SaveProfileOrderAsync(
        IReadOnlyList<long> profileIdsTopDown,
        CancellationToken ct)
    {
        if (!_db.IsConnected) return;

        await _db.InTransactionAsync("ListOrder", async (db) =>
        {
            for (var i = 0; i < profileIdsTopDown.Count; i++)
            {
                // The cast keeps the lambda's captured value a long, matching the profile Id
                // column.
                var id = (long)profileIdsTopDown[i];
                db.Update<ProfileListTable>(
                    p => p.Id == id,
                    new { SortOrder = i });
            }
        }, ct);
    }
    /* Basemap order is a global (not project-scoped) list of basemap layers
    with their visibility states. It's stored in its own table in the database. */
    public async Task SaveBasemapOrderAsync(
    IReadOnlyList<BasemapOrderEntry> entries,
    CancellationToken ct)
    {
        if (!_db.IsConnected)
            return;

        await _db.InTransactionAsync("ListOrder", async (db) =>
        {
            //Wipe the global order so that renames / card swaps don't leave
            //stale layers behind
            db.Delete<BasemapOrderTable>(_ => true);

            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                db.Insert(new BasemapOrderTable
                {
                    Name = e.Name,
                    SortOrder = e.SortOrder,
                    IsChecked = e.IsChecked,
                    Opacity = e.Opacity,
                    UrlTemplate = e.UrlTemplate,
                });
            }
        }, ct);
    }

    //Loads the basemap order table sorted by SortOrder and returns it as a read-only list of BasemapOrderEntry objects.
    public async Task<IReadOnlyList<BasemapOrderEntry>> LoadBasemapOrderAsync(
    CancellationToken ct)
    {
        if (!_db.IsConnected)
            return Array.Empty<BasemapOrderEntry>();

        // Rows come back by the SortOrder saved from each entry; ties between equal values have no
        // set order.
        var rows = await _db.Query<BasemapOrderTable>()
                      .OrderBy(b => b.SortOrder)
                      .ToListAsync(ct);

        // AsReadOnly wraps the new list, so callers cannot add or remove entries.
        return rows.Select(r => new BasemapOrderEntry(
        r.Name, r.SortOrder, r.IsChecked, r.Opacity, r.UrlTemplate)).ToList().AsReadOnly();
    }
}

using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;
using System.Data.SQLite;

namespace TEMImage.Features.Projects.Data.Repositories;


/// <summary>
/// Database-backed measurement-project repository.
/// All SQL is confined to this type; the ViewModel does not see DbService or
/// ProjectsTable directly.
/// </summary>
public class ProjectRepository : IProjectRepository
{
    private readonly IDatabaseService _db;
    private readonly ILogger<ProjectRepository> _logger;

    // Inject the database service
    public ProjectRepository(IDatabaseService db, ILogger<ProjectRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return new List<Project>();

        var rows = await _db.Query<ProjectsTable>()
                            .Select(p => ToDomain(p))
                            .ToListAsync(ct);
        return rows.AsReadOnly();
    }

    public async Task<Project?> GetByIdAsync(long id, CancellationToken ct = default)
    {
        if (!_db.IsConnected)
            return null;

        var row = await _db.Query<ProjectsTable>()
                           .FirstOrDefaultAsync(p => p.ProjectId == id, ct);
        
        return row == null ? null : ToDomain(row);
    }

    /*
    This method checks what tools are available to draw lines for the given project 
    can set the UI state and control what tools are available to the users.
    */
    public async Task<LineToolAvailability> GetLineToolAvailabilityAsync(
    int projectId,
    CancellationToken ct = default)
    {
    if (!_db.IsConnected)
        return LineToolAvailability.None;

    var protocol = await _db.Query<ProtocolTable>()
                            .FirstOrDefaultAsync(p => p.ProjectId == projectId, ct);
    if (protocol == null)
        return LineToolAvailability.None;

    var instrument = protocol.InstrumentType;
    return new LineToolAvailability(
        CanAutoDivide: instrument.SupportsAutoLineDivision(),
        CanManualDraw: instrument.SupportsManualLineDrawing());
    }

    public async Task<int> SaveAsync(Project project, CancellationToken ct = default)
    {
        if (!_db.IsConnected)
        {
            // This check runs before the null check, so a null project is only logged here with a
            // null id and 0 is returned instead of throwing.
            _logger.LogWarning("Cannot save project {ProjectId}: no database is open", project?.Id);
            return 0;
        }

        ArgumentNullException.ThrowIfNull(project);
        if (string.IsNullOrWhiteSpace(project.Name))
            throw new ArgumentException("Project name cannot be null or whitespace.", nameof(project));

        // A project with an id is updated in place; one without an id goes through the
        // insert-or-reuse path.
        if (project.Id.HasValue)
        {
            // Id 0 or a negative id that matches no row falls through to CreateOrGetAsync like a
            // new project.
            var existing = _db.Query<ProjectsTable>()
                              .FirstOrDefault(p => p.ProjectId == project.Id.Value);
            if (existing == null)
            {
                // Stale id (e.g. the database was reset): treat as a new row
                return await CreateOrGetAsync(project, ct);
            }

            existing.Name = project.Name;
            existing.CreatedAt = project.CreatedAt;
            existing.IsChecked = project.IsChecked;
            try
            {
                _db.Update(existing);
                return (int)existing.ProjectId;
            }
            catch (Exception ex) when (IsUniqueConstraint(ex)) // Expected for legacy databases with duplicate project names
            {
                // Renaming onto another project's name: keep the existing name
                var byName = _db.Query<ProjectsTable>()
                                .FirstOrDefault(p => p.Name == project.Name);
                if (byName != null)
                {
                    _logger.LogDebug("Project {ProjectId} was not renamed: the name already belongs to project {ExistingProjectId}",
                        project.Id, byName.ProjectId);
                    // Only the checked state is carried over to the project that already owns the
                    // name, and only when it differs.
                    if (byName.IsChecked != project.IsChecked)
                    {
                        _db.Update<ProjectsTable>(
                            p => p.ProjectId == byName.ProjectId,
                            new { IsChecked = project.IsChecked });
                        byName.IsChecked = project.IsChecked;
                    }
                    // The caller's project now takes the other row's id, so later saves target
                    // that row.
                    project.SetId((int)byName.ProjectId);
                    return (int)byName.ProjectId;
                }
                // The error is rethrown when no row has the name, so constraint failures that are
                // not name clashes still surface.
                throw;
            }
        }

        return await CreateOrGetAsync(project, ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        if (!_db.IsConnected)
        {
            _logger.LogWarning("Cannot delete project {ProjectId}: no database is open", id);
            return;
        }

        // FK cascade removes sample, line, measurement, control-data, IVIM, and analysis rows
        await _db.DeleteAsync<ProjectsTable>(p => p.ProjectId == id, ct);
    }

    public async Task<IReadOnlyList<int>> DeleteManyAsync(
        IReadOnlyList<int> ids,
        CancellationToken ct = default)
    {
        // An empty list returns before the connection check, so it logs nothing even when no
        // database is open.
        if (ids.Count == 0)
            return Array.Empty<int>();

        if (!_db.IsConnected)
        {
            _logger.LogWarning("Cannot delete {Count} projects: no database is open", ids.Count);
            return Array.Empty<int>();
        }

        var deleted = new List<int>(ids.Count);

        // Single checkpoint for the whole removal
        await _db.InTransactionAsync("ProjectsWrite", async (db) =>
        {
            foreach (var id in ids)
            {
                // Cancellation inside the transaction throws out of it, so none of the deletions
                // in this batch are kept.
                ct.ThrowIfCancellationRequested();

                // FK cascade removes child rows
                var affected = await db.DeleteAsync<ProjectsTable>(
                    p => p.ProjectId == id, ct);

                // Only ids that actually removed a row are returned, so missing and repeated ids
                // are left out of the result.
                if (affected > 0)
                    deleted.Add(id);
            }
        }, ct);

        return deleted;
    }

    //Updates the checked status of a project by its ID.
    public async Task<Result<int>> UpdateCheckedStatusAsync(
    int id,
    bool isChecked,
    CancellationToken ct = default)
    {
        if (!_db.IsConnected)
        {
            _logger.LogWarning("Cannot save the checked state of project {ProjectId}: no database is open", id);
            return Result<int>.Failure("No database loaded", 0);
        }

        var affected = await _db.UpdateAsync<ProjectsTable>(
            p => p.ProjectId == id,
            new { IsChecked = isChecked }, ct);
        if (affected == 0)
        {
            // Ids of 0 or below are not logged, since they can be unsaved projects; the call still
            // reports failure.
            if (id > 0)
                _logger.LogWarning("Checked state of project {ProjectId} was not saved: no matching row", id);

            //Nothing happened to the database - failure
            return Result<int>.Failure(
            "No changes made, id might be incorrect", 0);
        }
        //Got a change - success, perform the state change
        return Result<int>.Success(affected);
    }

    /// <summary>
    /// Subscribes to project changes. Notifications are coalesced by the database layer.
    /// </summary>
    public IDisposable Subscribe(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);

        // Each call adds a subscription keyed by this callback; disposing the returned object
        // removes it by the same callback.
        _db.SubscribeToChanges<ProjectsTable>(
            "Projects",
            callback,
            TEMImage.Shared.Database.Types.SubscriptionPriority.Default);

        return new DatabaseSubscription(_db, callback);
    }

    /// <summary>
    /// Single canonical write path: never INSERT a project whose name already
    /// exists, even when its id is unknown. Legacy .temdb files ship duplicate
    /// project rows, so a plain INSERT trips the unique
    /// index instead of reusing the existing project.
    /// </summary>
    private async Task<int> CreateOrGetAsync(Project project, CancellationToken ct = default)
    {
        // The name, creation time and checked state are copied; the id is filled in by the insert
        // on success.
        var row = new ProjectsTable
        {
            Name = project.Name,
            CreatedAt = project.CreatedAt,
            IsChecked = project.IsChecked
        };

        try
        {
            row.ProjectId = await _db.InsertAndReturnRowIdAsync(row, ct);
        }
        catch (Exception ex) when (IsUniqueConstraint(ex)) // Expected for legacy databases with duplicate project names
        {
            // A project with this name already exists: use it rather than insert
            var existing = await _db.Query<ProjectsTable>()
                                    .FirstOrDefaultAsync(p => p.Name == project.Name, ct);
            if (existing != null)
            {
                _logger.LogDebug("A project with this name already exists; using project {ProjectId}", existing.ProjectId);
                if (existing.IsChecked != project.IsChecked)
                {
                    _db.Update<ProjectsTable>(
                        p => p.ProjectId == existing.ProjectId,
                        new { IsChecked = project.IsChecked });
                    existing.IsChecked = project.IsChecked;
                }
                project.SetId((int)existing.ProjectId);
                return (int)existing.ProjectId;
            }
            throw;
        }

        // The insert hands back the new key, which the row and the project take.
        project.SetId((int)row.ProjectId);
        return (int)row.ProjectId;
    }

    /// <summary>True when an exception is a SQLite UNIQUE constraint violation.</summary>
    private static bool IsUniqueConstraint(Exception ex)
        => ex is SQLiteException sqlEx
           && (sqlEx.ErrorCode == 19 // SQLITE_CONSTRAINT
               || (int)sqlEx.ResultCode == 2067); // SQLITE_CONSTRAINT_UNIQUE

    private static Project ToDomain(ProjectsTable row)
        => new(
            id: (int)row.ProjectId,
            name: row.Name,
            createdAt: row.CreatedAt,
            isChecked: row.IsChecked)
        {
            SortOrder = row.SortOrder
        };

    /// <summary>
    /// Ties one callback to one unsubscribe, so the subscriber does not need the database service.
    /// </summary>
    private sealed class DatabaseSubscription : IDisposable
    {
        private readonly IDatabaseService _db;
        private readonly Action _callback;
        private int _disposed;

        public DatabaseSubscription(IDatabaseService db, Action callback)
        {
            _db = db;
            _callback = callback;
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes repeated or concurrent Dispose calls unsubscribe only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            _db.UnsubscribeToChanges<ProjectsTable>("Projects", _callback);
        }
    }
}

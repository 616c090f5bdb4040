/*
 * Keeps a per-workspace record of the last selected project and selects it again when the current
 * workspace path changes. A path change starts an unawaited load of the project list and the
 * stored id, then posts the choice to the dispatcher, where it is dropped if the path has changed
 * in the meantime. Selection events write the first selected id back to the history for the
 * current path. Handlers are attached in the constructor and detached in Dispose, and failures in
 * each step are logged as warnings rather than thrown.
 */
namespace TEMImage.Features.Workspace.Presentation;

using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

/// <summary>
/// Restores the last-viewed project when a workspace is opened, and persists
/// the selected project as the last viewed per workspace. Reacts to workspace
/// path changes.
/// </summary>
public sealed class WorkspaceProjectRestoreService : IDisposable
{
    private readonly IWorkspacePathChanges _workspacePath;
    private readonly IRestorableProjects _projectList;
    private readonly IWorkspaceHistory _history;
    private readonly IActiveProjectGateway _activeProject;
    private readonly IEventSystem _events;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<WorkspaceProjectRestoreService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspaceProjectRestoreService"/> class.
    /// </summary>
    public WorkspaceProjectRestoreService(
        IWorkspacePathChanges workspacePath,
        IRestorableProjects projectList,
        IWorkspaceHistory history,
        IActiveProjectGateway activeProject,
        IEventSystem events,
        IDispatcher dispatcher,
        ILogger<WorkspaceProjectRestoreService> logger)
    {
        _workspacePath = workspacePath;
        _projectList = projectList;
        _history = history;
        _activeProject = activeProject;
        _events = events;
        _dispatcher = dispatcher;
        _logger = logger;

        _workspacePath.CurrentPathChanged += OnWorkspacePathChanged;
        _events.Subscribe<ProjectSelectionChangedEvent>(this, OnProjectSelectionChanged);
    }

    private void OnWorkspacePathChanged(object? sender, EventArgs e)
    {
        var path = _workspacePath.CurrentPath;
        if (string.IsNullOrWhiteSpace(path))
            return;

        // The task is discarded, but RestoreForWorkspaceAsync catches its own exceptions, so none
        // go unobserved.
        _ = RestoreForWorkspaceAsync(path);
    }

    private async Task RestoreForWorkspaceAsync(string path)
    {
        try
        {
            var projects = await _projectList.GetAllAsync();
            // A null id (no history for this path) leaves restored null, which ApplyRestore
            // handles like a project that no longer exists.
            var lastId = _history.GetLastProject(path);
            var restored = lastId is { } id
                ? projects.FirstOrDefault(p => p.Id == id)
                : null;

            // Selection is done on the dispatcher thread, and the loaded list is passed along so
            // the fallback does not have to load it again.
            _dispatcher.Post(() => ApplyRestore(path, restored, projects));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to restore last-viewed project for workspace {Path}", path);
        }
    }

    private void ApplyRestore(
        string path,
        RestorableProject? restored,
        IReadOnlyList<RestorableProject> projects)
    {
        try
        {
            // Drops a stale result: if the user switches from workspace A to B while A's list is
            // still loading, A's restore is ignored. The comparison ignores case.
            if (!string.Equals(_workspacePath.CurrentPath, path, StringComparison.OrdinalIgnoreCase))
                return;

            // Restore the last-viewed project only if it is still checked;
            // otherwise fall back to the first checked project.
            var checkedProject = restored is { IsChecked: true }
                ? restored
                : projects.FirstOrDefault(p => p.IsChecked);

            if (checkedProject == null)
            {
                // With no checked project, the previous workspace's selection is cleared rather
                // than kept.
                _activeProject.Clear();
                return;
            }

            _logger.LogInformation(
                "Selecting project {ProjectId} for workspace {Path}", checkedProject.Id, path);

            _activeProject.Clear();
            _activeProject.Select(checkedProject.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to restore last-viewed project for workspace {Path}", path);
        }
    }

    private void OnProjectSelectionChanged(object? sender, ProjectSelectionChangedEvent e)
    {
        try
        {
            if (e.ProjectIds == null || e.ProjectIds.Count == 0)
                return;

            var path = _workspacePath.CurrentPath;
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Only the first id of a multi-selection is stored.
            var projectId = e.ProjectIds[0];
            // Skips the write when the stored id already matches, such as when the same project is
            // selected again.
            if (_history.GetLastProject(path) == projectId)
                return;

            _history.SetLastProject(path, projectId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save last-viewed project");
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _workspacePath.CurrentPathChanged -= OnWorkspacePathChanged;
        _events.Unsubscribe<ProjectSelectionChangedEvent>(this);
    }
}

/*
 * Keeps the explorer's project list in step with imports, loads, deletes, renames and selection.
 * Import events either flag an existing project as importing or insert a placeholder item at the
 * top of the list. Progress is then shown on whichever item is flagged, and on success a project
 * reload is scheduled. Projects and model nodes are read through use cases, and the finished lists
 * are handed to the UI thread as snapshots. Most list and item changes go through
 * `_dispatcher.Post`, so their relative order follows the dispatcher queue.
 * `_activeImportProjectId`, `_lastProgressUIUpdate` and the two reload flags are shared between
 * these handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using System;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.Events;
using TEMImage.Shared.Events.Events.FileImport;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Presentation.ViewModels
{
    /// <summary>
    /// View model for managing and displaying projects
    /// </summary>
    public partial class ProjectExplorerViewModel : ObservableObject, IProjectExplorerHostViewModel, IDisposable
    {
        /// <summary>
        /// Two paths. A positive ProjectId means an import into a project already in the list, so
        /// that item is flagged. A null, zero or negative ProjectId means a new project, so a
        /// placeholder item is built here and inserted.
        /// </summary>
        private void OnImportStartedEvent(object sender, ImportStartedEvent e)
        {
            try
            {
                // The `is > 0` pattern is false for null as well as for zero or negative values,
                // so all of those take the placeholder path below.
                if (e.ProjectId is > 0)
                {
                    _dispatcher.Post(() =>
                    {
                        // This is set inside the post so it is ordered with the other posted
                        // import changes. It is set even when no matching item is found.
                        _activeImportProjectId = (int)e.ProjectId.Value;

                        var existing = Projects.FirstOrDefault(p => p.Id == e.ProjectId.Value);
                        if (existing is null)
                        {
                            // When the project is not listed, no item gets IsImporting, so the
                            // progress handlers and CancelImport will find nothing to update.
                            return;
                        }

                        existing.IsImporting = true;
                        existing.ImportProgress = 0;
                        existing.StatusMessage = string.Empty;
                        // CanCancelImport reads IsImporting, so the command has to be told to
                        // re-query after the flag changes.
                        CancelImportCommand.NotifyCanExecuteChanged();
                    });
                    return;
                }

                // The placeholder project has no id yet. The last argument is read back below as
                // IsChecked to turn GPS on.
                var importResult = new Project(
                    null,
                    e.ProjectName,
                    e.CreatedAt,
                    true);

                var vm = new ProjectItemViewModel(
                    importResult,
                    _inversionDialog,
                    _dialogs,
                    _events,
                    _mapCustomizationPort,
                    _mapPointsEditorDialog,
                    _exportDialog,
                    _fileImportDialog,
                    _singleSoundingDialog,
                    _reprocessDialog,
                    _digitalElevationModelDialog,
                    _mapVisibility,
                    _lineSearchRadiusDialog,
                    _lineToolsSettings,
                    _projectItemLogger,
                    _appearanceSettings)
                {
                    IsImporting = true,
                    ImportProgress = 0,
                    StatusMessage = string.Empty
                };

                // Unlike the existing-project path, this assignment happens on the calling thread,
                // before the item is posted into the list.
                _activeImportProjectId = vm.Id;

                // Handlers are attached before insertion. They are detached again when the item is
                // removed, either after a failed import or after a successful delete.
                AttachProjectItemHandlers(vm);

                // ensure gps will show automatically
                vm.ShowGpsOnMap = importResult.IsChecked;

                _dispatcher.Post(() =>
                {
                    // Inserting at index 0 puts the import at the top of the list. The progress
                    // handlers find it because they look up the first item with IsImporting.
                    Projects.Insert(0, vm);
                    CancelImportCommand.NotifyCanExecuteChanged();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add the import placeholder for project {ProjectName}", e.ProjectName);
                // After logging, the exception is wrapped and rethrown, so the failure reaches
                // whatever invoked this handler.
                throw new Exception("Error handling import started event for project", ex);
            }
        }

        /// <summary>
        /// Cancels the import of the first item flagged IsImporting. Item state is left unchanged
        /// here, and failures of the background cancel are only logged.
        /// </summary>
        private void CancelImport()
        {
            var importingVm = Projects.FirstOrDefault(p => p.IsImporting);
            if (importingVm is null)
            {
                return;
            }

            // The cancel call runs fire-and-forget on the thread pool, so the command returns at
            // once.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _fileImportService.CancelImportAsync(importingVm.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to cancel import for project {ProjectUid}", importingVm.Id);
                }
            });
        }

        /// <summary>
        /// The command is enabled while any listed item is importing. It stays correct only because
        /// each change to IsImporting is followed by NotifyCanExecuteChanged.
        /// </summary>
        private bool CanCancelImport()
        {
            return Projects.Any(p => p.IsImporting);
        }

        /// <summary>
        /// Import events may arrive off the UI thread. Every change to the list or to item state is
        /// posted to the dispatcher, and the importing item is looked up inside each post.
        /// </summary>
        private async void OnImportProgressEvent(object? sender, ImportProgressEvent e)
        {
            // Unfinished progress is throttled to one UI update per 20 ms. For example, events at
            // 0, 5 and 25 ms update the UI at 0 and 25 ms. The 5 ms event is only logged, never
            // shown.
            if (!e.IsFinished)
            {
                var now = DateTime.UtcNow;
                if ((now - _lastProgressUIUpdate).TotalMilliseconds >= 20)
                {
                    _dispatcher.Post(() =>
                    {
                        var importingVm = Projects.FirstOrDefault(p => p.IsImporting);
                        if (importingVm is null)
                        {
                            return;
                        }

                        importingVm.ImportProgress = e.Progress;
                        importingVm.StatusMessage = e.Message;
                    });
                    // The timestamp is updated on the calling thread right after posting, not when
                    // the post actually runs.
                    _lastProgressUIUpdate = now;
                }
                _logger.LogTrace("Import progress {Progress:P2}: {Message}", e.Progress, e.Message);
                return;
            }

            // A finished event with progress below 1.0 is handled as an import that did not
            // complete.
            if (e.Progress < 1.0)
            {
                _dispatcher.Post(() =>
                {
                    var importingVm = Projects.FirstOrDefault(p => p.IsImporting);
                    if (importingVm is null)
                    {
                        return;
                    }

                    // A persisted project keeps its last progress and message and just stops
                    // importing. A placeholder (non-positive Id) is removed, its handlers are
                    // detached, and the active project and selection are updated in case it was
                    // active.
                    if (importingVm.Id > 0)
                    {
                        importingVm.IsImporting = false;
                        importingVm.ImportProgress = e.Progress;
                        importingVm.StatusMessage = e.Message;
                    }
                    else
                    {
                        Projects.Remove(importingVm);
                        DetachProjectItemHandlers(importingVm);
                        FallbackActiveProjectIfRemoved(importingVm.Id);
                        PublishProjectSelection();
                    }
                    // The tracked id is cleared only when it belongs to this item, so a different
                    // tracked import is left alone.
                    if (_activeImportProjectId == importingVm.Id)
                    {
                        _activeImportProjectId = null;
                    }
                    CancelImportCommand.NotifyCanExecuteChanged();
                });
                
                return;
            }

            // Progress of 1.0 or more on a finished event is treated as a successful import.
            try
            {
                _dispatcher.Post(() =>
                {
                    var importingVm = Projects.FirstOrDefault(p => p.IsImporting);
                    if (importingVm != null)
                    {
                        importingVm.ImportProgress = e.Progress;
                        importingVm.StatusMessage = e.Message;
                        importingVm.IsImporting = false;
                        // GPS is switched on for the finished item whether or not it was checked
                        // before.
                        importingVm.ShowGpsOnMap = true;
                    }
                    _activeImportProjectId = null;
                    CancelImportCommand.NotifyCanExecuteChanged();
                    // The event's name is preferred over the item's name.
                    // TryApplyPendingPostImportSelection uses this name after the reload posted
                    // below has been applied.
                    _pendingPostImportProjectName = e.ProjectName ?? importingVm?.Name;
                    // The reload is started from inside the post, so it begins only after the item
                    // state above has been updated.
                    _ = ScheduleProjectsReloadAsync();
                });
                _lastProgressUIUpdate = DateTime.UtcNow;
                _logger.LogDebug("Import finished for project {ProjectName}; reloading projects", e.ProjectName);
            }
            catch (Exception ex)
            {
                // This catch only covers queuing the post. Exceptions raised later inside the
                // posted lambda are not caught here.
                _logger.LogError(ex, "Failed to reload projects after import completion");
            }
        }

        private async Task LoadProjectsAsync()
        {
            var currentPath = _workspacePath.CurrentPath;
            // Workspace paths are compared case-insensitively. A different path means a database
            // switch, which forces a full load rather than reconciliation.
            var isDatabaseSwitch = !string.Equals(currentPath, _lastLoadedWorkspacePath, StringComparison.OrdinalIgnoreCase);
            _lastLoadedWorkspacePath = currentPath;

            // It is a reconciliation when the workspace is unchanged and at least one listed item
            // is not a pending addition, meaning a ProjectItemViewModel with a
            // ProjectAdditionRequestId. Reconciliation skips the database overlay and keeps the
            // list if loading fails.
            var isReconciliation = !isDatabaseSwitch && Projects.Count > 0 &&
                Projects.Any(p => p is not ProjectItemViewModel { ProjectAdditionRequestId: not null });

            _logger.LogDebug(
                "Loading projects (reconciliation: {IsReconciliation}, database switch: {IsDatabaseSwitch}, {Count} currently listed)",
                isReconciliation,
                isDatabaseSwitch,
                Projects.Count);

            IsLoadingProjects = true;

            if (!isReconciliation)
            {
                _dispatcher.Post(() => IsLoadingDatabase = true);
            }

            try
            {
                var projects = await _getProjects.ExecuteAsync();
                // Only projects with a positive id are sent to the customization lookup.
                var ids = projects.Where(p => p.Id is > 0).Select(p => (long)p.Id!.Value).ToList();
                var projectCustomizations = await _mapCustomizationPort.GetProjectMapCustomizationsAsync(ids);
                // Items are ordered by SortOrder, and ties are broken newest first. Two projects
                // with SortOrder 0 are therefore listed with the later CreatedAt first.
                var list = projects
                    .OrderBy(p => p.SortOrder)
                    .ThenByDescending(p => p.CreatedAt)
                    .Select(p => new ProjectItemViewModel(
                        p,
                        _inversionDialog,
                        _dialogs,
                        _events,
                        _mapCustomizationPort,
                        _mapPointsEditorDialog,
                        _exportDialog,
                        _fileImportDialog,
                        _singleSoundingDialog,
                        _reprocessDialog,
                        _digitalElevationModelDialog,
                        _mapVisibility,
                        _lineSearchRadiusDialog,
                        _lineToolsSettings,
                        _projectItemLogger,
                        _appearanceSettings))
                    .ToList();
                // The snapshot and the pending post-import selection are posted in that order, so
                // the selection runs against the new list.
                _dispatcher.Post(() => ApplyProjectsSnapshot(list));
                _dispatcher.Post(() => TryApplyPendingPostImportSelection());
                // Model node reloads are debounced and coalesced by ScheduleModelNodesReloadAsync.
                // The returned task is not awaited.
                _ = ScheduleModelNodesReloadAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load projects.");
                if (!isReconciliation)
                {
                    // On a failed full load the list is cleared rather than left showing the
                    // previous database's projects.
                    _dispatcher.Post(() => Projects.Clear());
                }
            }
            finally
            {
                // IsLoadingDatabase was raised via a post, so it is reset via a post too, which
                // runs after any post queued earlier.
                IsLoadingProjects = false;
                _dispatcher.Post(() =>
                {
                    IsLoadingDatabase = false;
                    DatabaseLoadingMessage = string.Empty;
                });
            }
        }

        private void OnProjectIsCheckedChanged(ProjectItemViewModelBase item, bool isChecked)
        {
            if (item is ProjectItemViewModel project)
            {
                project.ShowGpsOnMap = isChecked;
            }
            // GPS visibility follows the checkbox at once. Persisting the flag is queued at
            // Background priority, and its task is not awaited.
            _dispatcher.Post(() => _updateChecked.ExecuteAsync(item.Id, isChecked), DispatcherPriority.Background);
        }

        private void OnProjectGpsZoomRequested(object sender, ProjectGpsZoomRequestedEvent e)
        {
            var project = Projects.OfType<ProjectItemViewModel>().FirstOrDefault(p => p.Id == e.ProjectId);
            if (project is null)
            {
                return;
            }

            // When GPS is hidden, the zoom is queued before showing it, so the GPS load that
            // showing triggers can apply the zoom. When GPS is already shown, a zoom is queued
            // only while it is still loading.
            if (!project.ShowGpsOnMap)
            {
                project.QueueZoomAfterGpsLoad();
                project.ShowGpsOnMap = true;
                return;
            }

            if (project.IsLoadingGps)
            {
                project.QueueZoomAfterGpsLoad();
            }
        }

        private void OnMapGpsLoadStateChanged(object? sender, int projectId)
        {
            // Map load-state changes are moved onto the UI thread. Ids not found among
            // ProjectItemViewModel items are ignored.
            _dispatcher.Post(() =>
            {
                var project = Projects.OfType<ProjectItemViewModel>().FirstOrDefault(p => p.Id == projectId);
                project?.OnGpsLoadStateChanged();
            });
        }

        public void SetActiveProject(int projectId)
        {
            // Non-positive ids are ignored. ActiveProjectId is not assigned here, and selection
            // goes through the `_selection` service instead.
            if (projectId <= 0)
            {
                return;
            }

            _selection.Select(projectId);
        }

        /// <summary>
        /// Returns false for items that are not the active import. Project items open their own
        /// import dialog, and any other item falls back to the file import dialog's check for an
        /// active import.
        /// </summary>
        public async Task<bool> TryShowActiveImportDialogAsync(ProjectItemViewModelBase item)
        {
            if (!IsActiveImportItem(item))
            {
                return false;
            }

            if (item is ProjectItemViewModel project)
            {
                await project.ShowImportDialogAsync();
                return true;
            }

            return await _fileImportDialog.TryShowActiveAsync();
        }

        public bool IsActiveImportItem(ProjectItemViewModelBase item)
        {
            // The tracked id also counts, so an item is still treated as the active import when
            // IsImporting is not set on it but the started handler recorded its id.
            return item.IsImporting || _activeImportProjectId == item.Id;
        }

        private Task UpdateCheckedAsync(ProjectItemViewModelBase item)
        {
            return Task.CompletedTask;
        }

        private void OnProjectSelectionChanged(object? sender, ProjectSelectionChangedEvent e)
        {
            // Only the first selected id is used. An empty selection yields 0, which clears
            // SelectedProject. An id that is not listed also leaves SelectedProject null.
            var projectId = e.ProjectIds.Count > 0 ? e.ProjectIds[0] : 0;
            ActiveProjectId = projectId;
            SelectedProject = projectId > 0
                ? Projects.FirstOrDefault(project => project.Id == projectId)
                : null;
        }

        private void OnGridSetSelected(GridSetNodeViewModel selected)
        {
            // Selecting a grid set clears any other grid sets checked for the same
            // inversion run. Grid sets of other runs are unaffected.
            foreach (var other in _selectedGridSetNodes.ToList())
            {
                // Iterating over a copy allows removal from `_selectedGridSetNodes` inside the
                // loop. ReferenceEquals keeps the newly selected node itself from being unchecked.
                if (!ReferenceEquals(other, selected) && other.InversionRunId == selected.InversionRunId)
                {
                    other.Uncheck();
                    _selectedGridSetNodes.Remove(other);
                }
            }

            _selectedGridSetNodes.Add(selected);
        }

        private void OnGridSetUnselected(GridSetNodeViewModel unselected)
        {
            _selectedGridSetNodes.Remove(unselected);
        }

        private async Task DeleteProjectAsync(ProjectItemViewModelBase item)
        {
            // Nothing changes unless the user confirms the localized delete dialog.
            if (!await _dialogs.ShowConfirmAsync(
                    _l["ProjectExplorer_DeleteProjectTitle"],
                    _l.GetString("ProjectExplorer_ConfirmDeleteProject", item.Name),
                    _l["Button_Delete"],
                    _l["Button_Cancel"]))
            {
                return;
            }

            // GPS is hidden before the item leaves the list.
            if (item is ProjectItemViewModel project && project.ShowGpsOnMap)
            {
                project.ShowGpsOnMap = false;
            }

            // Remove from UI first
            var removedIndex = Projects.IndexOf(item);
            // The item is removed optimistically before the database delete. Its index is kept so
            // a failed delete can put it back in the same place.
            Projects.Remove(item);
            FallbackActiveProjectIfRemoved(item.Id);
            PublishProjectSelection();
            
            try
            {
                // The delete runs on the thread pool. A false result and an exception both restore
                // the item and show an error dialog.
                var deleted = await Task.Run(() => _deleteProject.ExecuteAsync(item.Id));
                if (!deleted)
                {
                    _logger.LogWarning("Deleting project {ProjectUid} failed; restored it in the list", item.Id);
                    _dispatcher.Post(() => RestoreProject(item, removedIndex));
                    await _dialogs.ShowAsync(
                        _l["Dialog_ErrorTitle"],
                        _l["ProjectExplorer_DeleteProjectFailed"],
                        _l["Button_OK"]);
                    return;
                }

                // Handlers are detached only after a successful delete, so a restored item keeps
                // working.
                DetachProjectItemHandlers(item);
                // No celebratory confirmation - the project disappearing from the list is self-explanatory.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete project {ProjectUid}", item.Id);
                // Restore on error
                _dispatcher.Post(() => RestoreProject(item, removedIndex));
                await _dialogs.ShowAsync(
                    _l["Dialog_ErrorTitle"],
                    _l.GetString("ProjectExplorer_DeleteProjectError", ex.Message),
                    _l["Button_OK"]);
            }
        }

        private void RestoreProject(ProjectItemViewModelBase item, int index)
        {
            // An index equal to Count inserts at the end. If the list has shrunk below the old
            // index, the item is appended. For example, an item removed at index 5 from a list
            // that now holds 3 items is added last.
            if (index >= 0 && index <= Projects.Count)
            {
                Projects.Insert(index, item);
            }
            else
            {
                Projects.Add(item);
            }
        }

        private async Task RenameProjectFromPromptAsync(ProjectItemViewModel item)
        {
            var newName = await PromptForRenameAsync(_l["ProjectExplorer_RenameProjectTitle"], item.Name);
            if (newName is null)
            {
                return;
            }

            await RenameProjectAsync((item, newName));
        }

        private async Task<string?> PromptForRenameAsync(string title, string currentName)
        {
            var raw = await _dialogs.ShowPromptAsync(
                title,
                _l["ProjectExplorer_RenameProjectMessage"],
                _l["Rename"],
                _l["Button_Cancel"],
                currentName);

            // Cancelling (null), a blank name, or a name equal to the current one after trimming
            // all return null. The comparison is ordinal, so changing only the case, such as
            // "Line" to "line", counts as a rename.
            var trimmed = raw?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, currentName, StringComparison.Ordinal))
            {
                return null;
            }

            return trimmed;
        }

        private async Task RenameProjectAsync((ProjectItemViewModelBase Item, string NewName) args)
        {
            try
            {
                // The name is trimmed again here because RenameProjectAsync can also be called
                // directly with a tuple.
                var newName = args.NewName.Trim();
                if (string.IsNullOrWhiteSpace(newName))
                {
                    return;
                }

                var itemId = args.Item.Id;

                // A fresh project list is read off the UI thread, so the duplicate check sees
                // stored names rather than the displayed ones.
                var result = await Task.Run(async () =>
                {
                    var projects = await _getProjects.ExecuteAsync();

                    // Duplicates are matched by exact ordinal name among the other projects, so a
                    // name that differs only in case is accepted.
                    var duplicate = projects.Any(p => !Equals(p.Id, itemId) && string.Equals(p.Name, newName, StringComparison.Ordinal));
                    if (duplicate)
                    {
                        return ProjectRenameResult.DuplicateName;
                    }

                    var current = projects.FirstOrDefault(p => Equals(p.Id, itemId));
                    if (current is null)
                    {
                        return ProjectRenameResult.NotFound;
                    }

                    // Only the name changes. Id, CreatedAt, IsChecked and SortOrder are copied
                    // from the stored project.
                    var update = new Project(current.Id, newName, current.CreatedAt, current.IsChecked)
                    {
                        SortOrder = current.SortOrder
                    };

                    await _updateProjectUseCase.ExecuteAsync(update);
                    return ProjectRenameResult.Renamed;
                });

                if (result == ProjectRenameResult.DuplicateName)
                {
                    await _dialogs.ShowAsync(
                        _l["Dialog_ErrorTitle"],
                        _l.GetString("ProjectExplorer_RenameFailedMessage", newName),
                        _l["Button_OK"]);
                    return;
                }
                else if (result == ProjectRenameResult.NotFound)
                {
                    _logger.LogWarning("Project {ProjectUid} was not found while renaming to {ProjectName}", itemId, newName);
                    await _dialogs.ShowAsync(
                        _l["Dialog_ErrorTitle"],
                        _l["ProjectExplorer_RenameProjectNotFound"],
                        _l["Button_OK"]);
                    return;
                }
                else if (result == ProjectRenameResult.Renamed)
                {
                    _logger.LogInformation("Renamed project {ProjectId} to {ProjectName}", itemId, newName);
                    // The displayed name changes only after the update succeeded, and it is set on
                    // the UI thread.
                    _dispatcher.Post(() =>
                    {
                        args.Item.Name = newName; // update UI
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to rename project {ProjectUid}", args.Item.Id);
                await _dialogs.ShowAsync(
                    _l["Dialog_ErrorTitle"],
                    _l.GetString("ProjectExplorer_RenameProjectError", ex.Message),
                    _l["Button_OK"]);
            }
        }

        private void PublishProjectSelection()
        {
            _logger.LogDebug("Publishing project selection {ActiveProjectId}", ActiveProjectId);
            // A positive active id is selected again. Otherwise the shared selection is cleared.
            if (ActiveProjectId > 0)
            {
                _selection.Select(ActiveProjectId);
            }
            else
            {
                _selection.Clear();
            }
        }

        /// <summary>
        /// Picks a new active project when the previously active one is removed:
        /// the first remaining persisted project. Resets the active project when
        /// no persisted project remains.
        /// </summary>
        private void FallbackActiveProjectIfRemoved(int removedProjectId)
        {
            // Nothing changes unless the removed project was the active one.
            if (ActiveProjectId != removedProjectId)
            {
                return;
            }

            var fallback = Projects.FirstOrDefault(p => p.Id > 0);
            ActiveProjectId = fallback?.Id ?? 0;
        }

        public async Task SelectProjectAsync(int projectUid)
        {
            // Ensure projects are loaded
            await LoadProjectsAsync();

            // Find and select the project once the posted snapshot has been applied
            var lookup = new TaskCompletionSource<ProjectItemViewModelBase?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // This lookup is posted after the snapshot that LoadProjectsAsync posted, so it sees
            // the new list. RunContinuationsAsynchronously keeps the rest of this method from
            // running inline inside the dispatcher callback.
            _dispatcher.Post(() => lookup.SetResult(Projects.FirstOrDefault(p => p.Id == projectUid)));
            var projectVm = await lookup.Task;
            if (projectVm != null)
            {
                // The project is checked, the checked state is persisted, and the project is made
                // active, in that order.
                projectVm.IsChecked = true;
                await _updateChecked.ExecuteAsync(projectVm.Id, true);
                SetActiveProject(projectVm.Id);
            }
        }

        private async Task SelectLineAsync(int lineUid)
        {
            await Task.CompletedTask;
        }

        private async Task ScheduleModelNodesReloadAsync()
        {
            // Requests are coalesced. Every call marks a reload as pending, but only the caller
            // that flips the scheduled flag from 0 runs the loop. For example, three quick calls
            // lead to one loop, which makes one more pass if a request arrived during the delay.
            Interlocked.Exchange(ref _modelNodesReloadPending, 1);
            if (Interlocked.Exchange(ref _modelNodesReloadScheduled, 1) == 1)
            {
                return;
            }

            try
            {
                // Each pass clears the pending flag, waits the debounce delay, and reloads on the
                // thread pool. Requests that arrive meanwhile set the flag again and cause another
                // pass.
                while (Interlocked.Exchange(ref _modelNodesReloadPending, 0) == 1)
                {
                    await Task.Delay(ReloadDebounceDelayMs);
                    await Task.Run(ReloadModelNodesAsync);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _modelNodesReloadScheduled, 0);
                
                // A request that arrived between the loop's last check and the reset of the
                // scheduled flag would otherwise be lost, so it starts a new scheduling run here.
                if (Interlocked.Exchange(ref _modelNodesReloadPending, 0) == 1)
                {
                    _ = ScheduleModelNodesReloadAsync();
                }
            }
        }

        /// <summary>
        /// Loads model nodes (persisted inversion runs plus in-flight inversion jobs) off the
        /// UI thread, then hands the fully resolved snapshots to <see cref="ApplyModelNodesSnapshot"/>.
        /// </summary>
        private async Task ReloadModelNodesAsync()
        {
            var inversionRuns = await _modelNodeData.GetAllAsync();
            var runIds = inversionRuns.Select(r => r.InversionRunId).ToList();
            var persisted = await _mapCustomizationPort.GetModelNodeMapCustomizationsAsync(runIds);
            // Only jobs that are Created, Queued or Running are added as in-flight nodes.
            var activeJobs = _inversionJobManager.GetAllInversions()
                .Where(j => j.State is ProcessState.Created or ProcessState.Queued or ProcessState.Running)
                .ToList();

            var defaultColor = (_appearanceSettings?.Value ?? new AppearanceSettings()).Defaults.ModelPointColor;
            // The default color is packed as ARGB with alpha in the top byte. For example, A=255,
            // R=0, G=128, B=0 gives 0xFF008000.
            var defaultArgb = (defaultColor.A << 24) | (defaultColor.R << 16) | (defaultColor.G << 8) | defaultColor.B;

            var snapshots = new List<ModelNodeSnapshot>();
            foreach (var r in inversionRuns)
            {
                bool isChecked;
                int argb;
                ModelNodeCustomizationChangedEvent.SymbolType symbol;
                double size;
                // Saved customization overrides the defaults. A run without one is unchecked, uses
                // the default color, and is drawn as an ellipse of size 6.
                if (persisted.TryGetValue(r.InversionRunId, out var custom))
                {
                    isChecked = custom.IsChecked;
                    argb = custom.ColorArgb;
                    symbol = (ModelNodeCustomizationChangedEvent.SymbolType)custom.Symbol;
                    size = custom.Size;
                }
                else
                {
                    isChecked = false;
                    argb = defaultArgb;
                    symbol = ModelNodeCustomizationChangedEvent.SymbolType.Ellipse;
                    size = 6d;
                }
                
                snapshots.Add(new ModelNodeSnapshot(
                    r.InversionRunId,
                    r.InversionRunName,
                    r.CreatedAt,
                    await _modelNodeData.GetModelCountAsync(r.InversionRunId),
                    isChecked,
                    argb,
                    symbol,
                    size));
            }

            // Add in-flight inversion jobs that aren't yet persisted as an inversion run.
            var persistedIds = new HashSet<long>(snapshots.Select(s => s.InversionRunId));
            foreach (var job in activeJobs)
            {
                // HashSet.Add returns false for an id that is already present. Jobs that already
                // have a persisted run are therefore skipped, and a repeated job id is added only
                // once, with the current time and zero models.
                if (persistedIds.Add(job.InversionId))
                {
                    snapshots.Add(new ModelNodeSnapshot(
                        job.InversionId,
                        job.InversionName,
                        DateTime.UtcNow,
                        0,
                        false,
                        defaultArgb,
                        ModelNodeCustomizationChangedEvent.SymbolType.Ellipse,
                        6d));
                }
            }

            // The snapshot list is complete before it is posted, so the UI thread only applies it.
            _dispatcher.Post(() => ApplyModelNodesSnapshot(snapshots));
        }

    }
}

/*
 * Keeps the explorer's inversion-run (model) nodes and profile nodes in line with what the data
 * services return, and handles renaming, deleting, cancelling and recolouring them. Data is loaded
 * away from the UI thread, and the resulting snapshot is then posted to the dispatcher. An apply
 * method on the dispatcher removes stale nodes, adds new ones, reorders to match the snapshot and
 * refreshes existing ones. Profile reloads are debounced through two interlocked flags. Profile
 * line colours are cached in _profileLineColorOverrides, which is fed both by snapshots and by
 * colour-dialog previews. The selection properties re-evaluate the move commands and the delete
 * state whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Features.Projects.Presentation.Views;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.ProfilePlot;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Settings;


namespace TEMImage.Features.Projects.Presentation.ViewModels;

/// <summary>
/// Model node (inversion run) management CRUD operations and event handlers.
/// </summary>
public partial class ProjectExplorerViewModel : ObservableObject, IProjectExplorerHostViewModel, IDisposable
{
    #region Model Node Data Management

    /// <summary>
    /// Applies a snapshot of inversion runs from database to UI collection.
    /// </summary>
    private void ApplyModelNodesSnapshot(IReadOnlyList<ModelNodeSnapshot> snapshots)
    {
        // Snapshots can still arrive after disposal because they come through dispatcher posts.
        // The guard stops them from touching nodes that are already torn down.
        if (_disposed) return;        
        
        // Remove nodes no longer in snapshot
        for (var i = ModelNodes.Count - 1; i >= 0; i--)
        {
            var node = ModelNodes[i];
            if (snapshots.FirstOrDefault(s => s.InversionRunId == node.InversionRunId) is null)
            {
                // Called with invokeCallback false. This loop detaches, disposes and removes the
                // node itself.
                node.RemoveFromUI(invokeCallback: false);
                DetachModelNodeHandlers(node);
                node.Dispose();
                ModelNodes.RemoveAt(i);
            }
        }

        // Add new or update existing nodes
        for (var i = 0; i < snapshots.Count; i++)
        {
            var snapshot = snapshots[i];
            // Runs whose deletion is still in flight are not recreated, even while the database
            // still lists them. Otherwise a node the user just deleted would reappear.
            if (_modelNodesPendingDeletion.Contains(snapshot.InversionRunId)) continue;

            var node = ModelNodes.FirstOrDefault(m => m.InversionRunId == snapshot.InversionRunId);
            if (node is null)
            {
                node = new ModelNodeViewModel(
                    snapshot.InversionRunId,
                    snapshot.Name,
                    snapshot.CreatedAt,
                    snapshot.ModelCount,
                    _events,
                    _mapCustomizationPort,
                    _exportDialog,
                    _singleSoundingDialog,
                    _mapPointsEditorDialog,
                    _gridSetPort,
                    _meanResistivityMapsProgressDialogPort,
                    _inversionJobManager,
                    _opacityService,
                    OnModelNodeRemoved,
                    OnModelNodeDeleted,
                    OnModelNodeDeleteFailed,
                    OnGridSetSelected,
                    OnGridSetUnselected,
                    _dialogs,
                    _filePicker,
                    _dispatcher,
                    _loggerFactory);
                
                AttachModelNodeHandlers(node);
                node.ApplyPersistedState(snapshot.IsChecked, snapshot.PrimaryColorArgb, snapshot.Symbol, snapshot.Size);
                // Clamping to Count keeps Insert in range when earlier snapshot entries were
                // skipped as pending deletion.
                if (node is not null)
                    ModelNodes.Insert(Math.Min(i, ModelNodes.Count), node);
            }
            else
            {
                var currentIndex = ModelNodes.IndexOf(node);
                // Clamping to Count - 1 keeps Move in range. For example, with snapshot order [A,
                // B, C] and A currently at index 2, i is 0 and A is moved to index 0.
                var targetIndex = Math.Min(i, ModelNodes.Count - 1);
                if (currentIndex != targetIndex && currentIndex >= 0)
                {
                    ModelNodes.Move(currentIndex, targetIndex);
                }

                node.ModelCount = snapshot.ModelCount;
                node.Name = snapshot.Name;
                node.RefreshJobState();
                // Persisted check state, colour, symbol and size are reapplied on every snapshot,
                // not only when a node is created.
                node.ApplyPersistedState(snapshot.IsChecked, snapshot.PrimaryColorArgb, snapshot.Symbol, snapshot.Size);
            }
        }
        // Drops pending ids that the snapshot no longer contains, since their deletion has reached
        // the data store. Ids still present stay pending.
        if (_modelNodesPendingDeletion.Count > 0)
        {
            var snapshotIds = snapshots.Select(s => s.InversionRunId).ToHashSet();
            _modelNodesPendingDeletion.RemoveWhere(id => !snapshotIds.Contains(id));
        }
    }


    private void OnModelNodeRenameRequested(ModelNodeViewModel node)
    {
        // Fire-and-forget. RenameModelNodeFromPromptAsync catches and logs its own failures.
        _ = RenameModelNodeFromPromptAsync(node);
    }

    private async Task RenameModelNodeFromPromptAsync(ModelNodeViewModel node)
    {
        // Ask for the new name, then rename it ourselves so a rejected name can be reported.
        var newName = await PromptForRenameAsync(_l["Rename"], node.Name);
        // A null name means the prompt was dismissed, so nothing is renamed.
        if (newName is null) return;

        try
        {
            // The id is captured before the background call, so the delegate does not read the
            // view model off the UI thread.
            var inversionRunId = node.InversionRunId;
            // The rename runs on the thread pool. A false result is reported to the user in a
            // dialog; an exception is only logged by the catch below.
            var isRenamed = await Task.Run(() => _modelNodeData.RenameAsync(inversionRunId, newName));
            if (!isRenamed)
            {
                await _dialogs.ShowAsync(_l["Dialog_ErrorTitle"], _l.GetString("ProjectExplorer_RenameFailedMessage", newName), _l["Button_OK"]);
                return;
            }

            // The new name is applied on the dispatcher because the node is bound to the UI.
            _dispatcher.Post(() =>
            {
                node.Name = newName;
                // A node shown on the map gets a visibility event carrying the new name, so map
                // consumers can pick up the rename.
                if (node.ShowOnMap)
                {
                    _events.Raise(
                        new ModelNodeVisibilityChangedEvent(
                            inversionRunId,
                            node.Name,
                            true,
                            false),
                        nameof(RenameModelNodeFromPromptAsync));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename model node {InversionRunId}", node.InversionRunId);
        }
    }

    /// <summary>
    /// Handles model node removal request.
    /// Removes node from UI.
    /// </summary>
    private void OnModelNodeRemoved(ModelNodeViewModel node)
    {
        _ = node.InversionRunId;
        // Detaching, disposing and removing happen together on the dispatcher, because ModelNodes
        // is a UI-bound collection.
        _dispatcher.Post(() =>
        {
            DetachModelNodeHandlers(node);
            node.Dispose();
            ModelNodes.Remove(node);
        });
    }

    /// <summary>
    /// Handles model node deletion confirmation.
    /// Raises InversionDeletedEvent.
    /// </summary>
    private void OnModelNodeDeleted(ModelNodeViewModel node)
    {
        // Raises the deletion together with ActiveProjectId as it is at the moment this handler
        // runs.
        _events.Raise(
            new InversionDeletedEvent(
                node.InversionRunId,
                ActiveProjectId),
            nameof(OnModelNodeDeleted));
    }

    /// <summary>
    /// Handles model node deletion failure.
    /// </summary>
    private void OnModelNodeDeleteFailed(ModelNodeViewModel node)
    {
        // Reloads from the data store so the tree again shows what actually exists after the
        // failed delete.
        _ = ScheduleModelNodesReloadAsync();
    }

    /// <summary>
    /// Handles inversion completion event.
    /// </summary>
    private void OnInversionCompleted(object? sender, InversionCompletedEvent e)
    {
        // The reload is scheduled from the dispatcher rather than from the thread that raised the
        // event.
        _dispatcher.Post(() =>
        {
            _ = ScheduleModelNodesReloadAsync();
        });
    }

    /// <summary>
    /// Cancels the inversion job of the given node after the user confirms.
    /// A rejected cancellation is logged at debug level and the node is left as it is.
    /// </summary>
    [RelayCommand]
    private async Task CancelInversionJobAsync(ModelNodeViewModel? node)
    {
        if (node == null)
            return;

        // Nothing is cancelled unless the user confirms.
        if (!await _dialogs.ShowConfirmAsync(_l["ProjectExplorer_CancelInversionTitle"],
                        _l.GetString("ProjectExplorer_ConfirmCancelInversion", node.Name),
                        _l["Button_Yes"],
                        _l["Button_No"]))
        {
            return;
        }

        var result = await _inversionJobManager.CancelInversionRunAsync(node.InversionRunId);
        // The property pattern does not match a null result, so only a non-null failed result is
        // logged.
        if (result is { IsSuccess: false })
        {
            _logger.LogDebug(
                "Inversion {InversionRunId} was not cancelled: {ErrorMessage}",
                node.InversionRunId,
                result.ErrorMessage);
        }
    }


    /// <summary>
    /// Refreshes the list of profile nodes with debounce mechanism.
    /// Loads all profiles from database.
    /// Waits for delay before loading to coalesce rapid calls.
    /// </summary>
    private async Task ScheduleProfileNodesReloadAsync()
    {
        // Marks that a reload is wanted before checking whether a loop is already running. A loop
        // that is already running will then see this request.
        Interlocked.Exchange(ref _profileNodesReloadPending, 1);
        // If a loop already owns the schedule, this call just leaves its pending mark and returns.
        // It does not wait for that reload.
        if (Interlocked.Exchange(ref _profileNodesReloadScheduled, 1) == 1)
        {
            return;
        }

        try
        {
            // Each pass clears the pending mark, waits, then reloads. A call that arrives during
            // the delay sets the mark again and causes one more pass. For example, three calls in
            // quick succession give two reloads: one for the first call, and one for the other two
            // together.
            while (Interlocked.Exchange(ref _profileNodesReloadPending, 0) == 1)
            {
                await Task.Delay(ReloadDebounceDelayMs);
                await ReloadProfileNodesAsync();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _profileNodesReloadScheduled, 0);
            // Catches a request that set the mark after the loop's last check but before the
            // schedule flag was cleared. Without this, that request would be lost.
            if (Interlocked.Exchange(ref _profileNodesReloadPending, 0) == 1)
            {
                _ = ScheduleProfileNodesReloadAsync();
            }
        }
    }

    private async Task ReloadProfileNodesAsync()
    {
        var profiles = await _profileData.GetAllProfilesAsync();
        // Profiles are loaded on the caller's thread, and the collection is then updated on the
        // dispatcher.
        _dispatcher.Post(() => ApplyProfileNodesSnapshot(profiles));
    }

    private void ApplyProfileNodesSnapshot(IReadOnlyList<ProfileInfo> profiles)
    {
        if (_disposed)
        {
            return;
        }
        var profileIds = profiles.Select(p => p.Id).ToHashSet();
        // Backward walk, so that RemoveAt does not skip entries.
        for (var i = ProfileNodes.Count - 1; i >= 0; i--)
        {
            if (!profileIds.Contains(ProfileNodes[i].ProfileId))
            {
                var node = ProfileNodes[i];
                // A removed node is unchecked before its handlers are detached.
                if (node.IsChecked)
                {
                    node.IsChecked = false;
                }
                DetachProfileNodeHandlers(node);
                ProfileNodes.RemoveAt(i);
            }
        }

        // The lookup is built after removals, so it holds only nodes that are still current. Nodes
        // added below are put into it too.
        var nodesById = ProfileNodes.ToDictionary(n => n.ProfileId);

        for (var i = 0; i < profiles.Count; i++)
        {
            var info = profiles[i];
            if (!nodesById.TryGetValue(info.Id, out var node))
            {
                node = new ProfileNodeViewModel(info.Id, info.Name, info.InversionRunId, _events);
                AttachProfileNodeHandlers(node);
                nodesById[info.Id] = node;
                // Clamping keeps Insert in range while the collection is still shorter than the
                // snapshot.
                ProfileNodes.Insert(Math.Min(i, ProfileNodes.Count), node);
            }
            else
            {
                var currentIndex = ProfileNodes.IndexOf(node);
                if (currentIndex != i && currentIndex >= 0)
                {
                    ProfileNodes.Move(currentIndex, i);
                }

                node.Name = info.Name;
            }

            // The cached line colour follows the persisted value each time. A null value in the
            // snapshot drops the cached override.
            if (info.LineColorArgb is { } colorArgb)
            {
                _profileLineColorOverrides[info.Id] = colorArgb;
            }
            else
            {
                _profileLineColorOverrides.Remove(info.Id);
            }

            // A profile that OnProfileCreated marked is checked once, on the first snapshot that
            // contains it. The mark is consumed even if the node is already checked.
            if (TryConsumePendingProfileAutoCheck(info.Id) && !node.IsChecked)
            {
                node.IsChecked = true;
            }
        }
    }

    private void OnProfileRenameRequested(ProfileNodeViewModel profile)
    {
        _ = RenameProfileFromPromptAsync(profile);
    }

    private async Task RenameProfileFromPromptAsync(ProfileNodeViewModel profile)
    {
        var newName = await PromptForRenameAsync(_l["Rename"], profile.Name);
        if (newName is null) return;

        try
        {
            var profileId = profile.ProfileId;
            // The rename runs on the thread pool, and a false result is reported in a dialog. The
            // name change and the event that follows happen on the dispatcher.
            var isRenamed = await Task.Run(() => _profileData.RenameAsync(profileId, newName));
            if (!isRenamed)
            {
                await _dialogs.ShowAsync(_l["Dialog_ErrorTitle"], _l.GetString("ProjectExplorer_RenameFailedMessage", newName), _l["Button_OK"]);
                return;
            }

            _dispatcher.Post(() =>
            {
                profile.Name = newName;
                // Only a checked profile gets a visibility event with the new name.
                if (profile.IsChecked)
                {
                    _events.Raise(
                        new ProfileMapVisibilityChangedEvent(
                            profileId,
                            profile.Name,
                            true,
                            false),
                        nameof(RenameProfileFromPromptAsync));
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename profile {ProfileId}", profile.ProfileId);
        }
    }
    private bool TryConsumePendingProfileAutoCheck(long profileId)
    {
        // The set is shared with OnProfileCreated, which may run on another thread, so both sides
        // take this lock.
        lock (_pendingAutoCheckProfileIdsLock)
        {
            return _pendingAutoCheckProfileIds.Remove(profileId);
        }
    }

    private void OnProfileCreated(object? sender, ProfileCreatedEvent e)
    {
        // With a null event, the lifted comparison is false, so nothing is marked. The reload
        // still runs.
        if (e?.ProfileId > 0)
        {
            lock (_pendingAutoCheckProfileIdsLock)
            {
                _pendingAutoCheckProfileIds.Add(e.ProfileId);
            }
        }

        _ = ScheduleProfileNodesReloadAsync();
    }

    private void OnCreateProfileDialogRequested(object? sender, CreateProfileDialogRequestedEvent e)
    {
        _ = StartNewProfileAsync();
    }

    private void OnProfileDeleteRequested(object? sender, ProfileDeleteRequestedEvent e)
    {
        if (e == null || e.ProfileId <= 0)
            return;
        _ = DeleteSingleProfileAsync(e.ProfileId, e.ProfileName);
    }

    /// <summary>
    /// Async void, because this is an event handler. Nothing after the await is observed by the
    /// raiser.
    /// </summary>
    private async void OnProfileLineColorChangeRequested(object? sender, ProfileLineColorChangeRequestedEvent e)
    {
        if (e == null || e.ProfileId <= 0)
            return;
        var window = GetActiveWindow();
        if (window is null)
            return;

        // The existing override is remembered so that cancelling the dialog can put it back. With
        // no override, the dialog starts from the configured default profile line colour.
        var hadExistingOverride = TryGetProfileLineColor(e.ProfileId, out var originalArgb);
        var initialColor = hadExistingOverride
            ? FromArgb(originalArgb)
            : (_appearanceSettings?.Value ?? new AppearanceSettings()).Defaults.ProfileLineColor;
        var dialogRequest = new MapPointsEditorRequest(
            _l.GetString("ProjectExplorer_ChooseLineColorTitle", e.ProfileName),
            initialColor,
            0,
            6,
            false,
            false,
            false,
            e.ProfileName,
            false);
        // Each preview change updates the cache and raises a colour event without saving, so the
        // map shows the colour live while the dialog is open.
        var result = await _mapPointsEditorDialog.ShowAsync(window, dialogRequest, preview =>
        {
            PreviewProfileLineColor(e.ProfileId, e.ProfileName, ToArgb(preview.Color));
        });

        // A null result means the dialog was cancelled. The original override is restored, or the
        // preview override is cleared if there was none before.
        if (result is null)
        {
            RestoreProfileLineColorOverride(e.ProfileId, e.ProfileName, hadExistingOverride, originalArgb);
            return;
        }

        // On confirm, the colour is shown and also persisted.
        ApplyProfileLineColorOverride(e.ProfileId, e.ProfileName, ToArgb(result.Color));
    }

    private void OnProfileDeleted(object? sender, ProfileDeletedEvent e)
    {
        if (e != null && e.ProfileId > 0)
        {
            // The cached colour of a deleted profile is removed straight away, before the reload.
            _profileLineColorOverrides.Remove(e.ProfileId);
        }

        _ = ScheduleProfileNodesReloadAsync();
    }

    private async Task StartNewProfileAsync()
    {
        var inversionRuns = await _modelNodeData.GetAllAsync();
        // Only completed runs are offered to the create-profile dialog.
        var completedRuns = inversionRuns
            .Where(i => i.Completed) 
            .Select(r => new InversionRunOption(r.InversionRunId, r.InversionRunName))
            .ToList();

        if (inversionRuns.Count == 0)
        {
            await _dialogs.ShowAsync(_l["ProjectExplorer_NoInversionDataTitle"], _l["ProjectExplorer_NoInversionDataMessage"]);
            return;
        }

        var profiles = await _profileData.GetAllProfilesAsync();
        var dialog = new CreateProfileDialogViewModel(completedRuns, profiles);
        var createRequest = await _createProfileDialog.ShowAsync(dialog);
        if (createRequest == null)
            return;

        // The profile is not created here; a creation request is raised instead. When the
        // resulting ProfileCreatedEvent arrives, OnProfileCreated marks the new id for auto-check.
        _events.Raise(
            new ProfileCreationRequestedEvent(
                createRequest.ProfileName,
                createRequest.InversionRunId,
                createRequest.SearchRadiusMeters),
            nameof(StartNewProfileAsync));
    }

    private async Task DeleteProfilesAsync()
    {
        var profiles = await _profileData.GetAllProfilesAsync();
        if (profiles.Count == 0)
        {
            await _dialogs.ShowAsync(_l["ProjectExplorer_NoProfilesTitle"], _l["ProjectExplorer_NoProfilesMessage"]);
            return;
        }

        var dialogView = new DeleteProfilesDialog
        {
            DataContext = new DeleteProfilesDialogViewModel(profiles)
        };

        var window = GetActiveWindow();
        if (window is null)
            return;

        // The dialog is modal to the active window, and its Result is read after it closes.
        await dialogView.ShowDialog(window);

        var dialogResult = dialogView.Result;
        if (dialogResult == null || dialogResult.ProfileIds.Count == 0)
            return;

        // The confirmation text depends on whether the user chose all profiles or a selection, and
        // it includes the count in either case.
        var message = dialogResult.Action == DeleteProfilesAction.All
            ? _l.GetString("ProjectExplorer_ConfirmDeleteAllProfiles", dialogResult.ProfileIds.Count)
            : _l.GetString("ProjectExplorer_ConfirmDeleteSelectedProfiles", dialogResult.ProfileIds.Count);

        if (!await _dialogs.ShowConfirmAsync(_l["ProjectExplorer_DeleteProfilesTitle"], message,
                _l["Button_Delete"], _l["Button_Cancel"]))
            return;

        // Profiles are deleted one at a time on the thread pool. An exception stops the loop, and
        // the reload below is then skipped.
        await Task.Run(async () =>
        {
            foreach (var profileId in dialogResult.ProfileIds)
            {
                await _profileData.DeleteAsync(profileId);
            }
        });
        // If a reload loop is already running, this returns immediately and that loop picks up the
        // change.
        await ScheduleProfileNodesReloadAsync();
    }

    private async Task DeleteSingleProfileAsync(long profileId, string profileName)
    {
        if (!await _dialogs.ShowConfirmAsync(_l["ProjectExplorer_DeleteProfileTitle"], _l.GetString("ProjectExplorer_ConfirmDeleteProfile", profileName),
                _l["Button_Delete"], _l["Button_Cancel"]))
            return;

        // The delete runs off the UI thread and is awaited before the reload is scheduled, so the
        // reload sees the profile gone.
        await Task.Run(() => _profileData.DeleteAsync(profileId));
        _ = ScheduleProfileNodesReloadAsync();
    }

    private static Window? GetActiveWindow()
    {
        // Prefers the active window and falls back to the main window. Under a non-desktop
        // lifetime the result is null, and callers then show nothing.
        return Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow
            : null;
    }

    private bool TryGetProfileLineColor(long profileId, out int colorArgb)
    {
        return _profileLineColorOverrides.TryGetValue(profileId, out colorArgb);
    }

    private void PreviewProfileLineColor(long profileId, string profileName, int colorArgb)
    {
        // Updates only the cache and raises an event. Nothing is saved here;
        // ApplyProfileLineColorOverride adds the save.
        _profileLineColorOverrides[profileId] = colorArgb;
        _events.Raise(
            new ProfileLineColorChangedEvent(
                profileId,
                profileName,
                colorArgb),
            nameof(PreviewProfileLineColor));
    }

    private void ApplyProfileLineColorOverride(long profileId, string profileName, int colorArgb)
    {
        PreviewProfileLineColor(profileId, profileName, colorArgb);
        // The save is fire-and-forget. PersistProfileLineColorAsync logs its own failures, so the
        // shown colour can be ahead of the stored one.
        _ = PersistProfileLineColorAsync(profileId, colorArgb);
    }

    private void ClearProfileLineColorOverride(long profileId, string profileName)
    {
        _profileLineColorOverrides.Remove(profileId);
        // Raises the change event with 0 in place of a colour after removing the cached override.
        _events.Raise(
            new ProfileLineColorChangedEvent(
                profileId,
                profileName,
                0),
            nameof(ClearProfileLineColorOverride));
    }

    private void RestoreProfileLineColorOverride(
        long profileId,
        string profileName,
        bool hadExistingOverride,
        int originalArgb)
    {
        if (hadExistingOverride)
        {
            PreviewProfileLineColor(profileId, profileName, originalArgb);
        }
        else
        {
            ClearProfileLineColorOverride(profileId, profileName);
        }
    }

    private async Task PersistProfileLineColorAsync(long profileId, int? colorArgb)
    {
        try
        {
            // A false result means the store found no profile to update. This is logged as a
            // warning, and an exception is logged as an error; neither is rethrown to the caller.
            var updated = await _profileData.SetLineColorAsync(profileId, colorArgb);
            if (!updated)
            {
                _logger.LogWarning(
                    "Line colour of profile {ProfileId} was not saved: profile not found",
                    profileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save the line colour of profile {ProfileId}", profileId);
        }
    }

    private static int ToArgb(Color color)
    {
        // Packs the channels as AARRGGBB. An opaque colour sets the top bit, so the int is
        // negative. For example, A=0xFF, R=0x10, G=0x20, B=0x30 gives 0xFF102030, which is
        // -15720400.
        return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
    }

    private static Color FromArgb(int colorArgb)
    {
        // The shift is arithmetic, so the mask after each shift removes sign extension. For
        // example, -15720400 >> 24 is -1, and masking gives 0xFF back for alpha.
        return Color.FromArgb(
            (byte)((colorArgb >> 24) & 0xFF),
            (byte)((colorArgb >> 16) & 0xFF),
            (byte)((colorArgb >> 8) & 0xFF),
            (byte)(colorArgb & 0xFF));
    }

    #endregion

    #region Selection

    public ProjectItemViewModelBase? SelectedProject
    {
        get => _selectedProject;
        set
        {
            // Move commands and the delete state are refreshed only when the value actually
            // changes.
            if (SetProperty(ref _selectedProject, value))
            {
                MoveProjectUpCommand.NotifyCanExecuteChanged();
                MoveProjectDownCommand.NotifyCanExecuteChanged();
                RefreshDeleteSelectedContextState();
            }
        }
    }

    public ModelNodeViewModel? SelectedModelNode
    {
        get => _selectedModelNode;
        set
        {
            if (SetProperty(ref _selectedModelNode, value))
            {
                MoveModelNodeUpCommand.NotifyCanExecuteChanged();
                MoveModelNodeDownCommand.NotifyCanExecuteChanged();
                RefreshDeleteSelectedContextState();
            }
        }
    }

    public ProfileNodeViewModel? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            if (SetProperty(ref _selectedProfile, value))
            {
                MoveProfileUpCommand.NotifyCanExecuteChanged();
                MoveProfileDownCommand.NotifyCanExecuteChanged();
                RefreshDeleteSelectedContextState();
            }
        }
    }

    /// <summary>
    /// The selection setters call NotifyCanExecuteChanged on these commands, so they must be
    /// assigned before any selection is set.
    /// </summary>
    public IRelayCommand MoveProjectUpCommand { get; private set; }
    public IRelayCommand MoveProjectDownCommand { get; private set; }
    public IRelayCommand MoveModelNodeUpCommand { get; private set; }
    public IRelayCommand MoveModelNodeDownCommand { get; private set; }
    public IRelayCommand MoveProfileUpCommand { get; private set; }
    public IRelayCommand MoveProfileDownCommand { get; private set; }

    #endregion
}

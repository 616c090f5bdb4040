/*
 * Holds the Project Explorer's command logic. It maintains the basemap list: unavailable entries
 * can be dismissed, resolved with an API key or a new provider, or removed, and entries can be
 * dragged into a new order. It also provides a context-sensitive delete that branches on
 * SelectedTabIndex. Basemap list changes go through PublishBasemapOrder, which raises a
 * BasemapStateChangedEvent and persists the order, while provider changes raise
 * BasemapProvidersChangedEvent with _suppressBasemapEvents set during the raise. Each delete path
 * asks for confirmation, removes items from the observable collections, and only then calls the
 * delete use cases. _isPromptingForApiKeys brackets the API key prompt, and queued providers are
 * added to the project once the prompt ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using TEMImage.Lang;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.UI.ContextMenu;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace TEMImage.Features.Projects.Presentation.ViewModels
{
    public partial class ProjectExplorerViewModel : ObservableObject, IProjectExplorerHostViewModel, IDisposable
    {
		/// <summary>
		/// Falls back to the localized "no database" text only when CurrentPath is null; an empty
		/// path is returned as is, unlike DatabaseName below.
		/// </summary>
		public string DatabasePath => _workspacePath.CurrentPath ?? _l["ProjectExplorer_NoDatabaseLoaded"];
		public string DatabaseName
		{
			get
			{
				var p = _workspacePath.CurrentPath;
				if (string.IsNullOrEmpty(p)) return _l["ProjectExplorer_NoDatabaseLoaded"];
				// Strips both the folder and the extension, so a path like "C:\data\survey.db" is
				// shown as "survey".
				return System.IO.Path.GetFileNameWithoutExtension(p);
			}
		}

        /// <summary>
        /// Builds the provider settings menu header from the localized label, passed through
        /// MenuText.WithEllipsis.
        /// </summary>
        public string ProviderSettingsMenuHeader => TEMImage.Shared.UI.ContextMenu.MenuText.WithEllipsis(_l["ProjectExplorer_ProviderSettings"]);

        public int ActiveProjectId
        {
            get => _activeProjectId;
            // SetProperty raises PropertyChanged only when the id actually changes.
            set => SetProperty(ref _activeProjectId, value);
        }

        /// <summary>
        /// The overlay shows only when the user has not dismissed it, no database is loading, and
        /// the workspace path is null, empty or whitespace.
        /// </summary>
        public bool ShowWelcomeOverlay =>
            !IsWelcomeOverlayDismissed && !IsLoadingDatabase && string.IsNullOrWhiteSpace(_workspacePath.CurrentPath);

        private async Task DismissUnavailableBasemapHintAsync(BasemapListItemViewModel? item)
        {
            // Only unavailable basemaps carry a hint, so available items and null are ignored.
            if (item == null || item.IsAvailable)
                return;

            // The hint is recorded as dismissed before the dialog opens, so it stays hidden even
            // when the user chooses to keep the entry.
            _dismissedUnavailableBasemapHints.Add(item.Name);
            item.IsUnavailableHintDismissed = true;

            var remove = await _dialogs.ShowConfirmAsync(
                null,
                TEMImage.Lang.Resources.ProjectExplorer_DismissBasemapTitle,
                string.Format(TEMImage.Lang.Resources.ProjectExplorer_DismissBasemapMessage, item.Name),
                TEMImage.Lang.Resources.ProjectExplorer_DismissBasemapRemove,
                TEMImage.Lang.Resources.ProjectExplorer_DismissBasemapKeep,
                "Window.Width.ExtraSmall");

            if (!remove)
                return;

            // Once the entry is removed, its name is dropped from the dismissed set and its
            // handler is unsubscribed, so the removed item no longer reaches
            // OnBasemapPropertyChanged.
            _dismissedUnavailableBasemapHints.Remove(item.Name);
            item.PropertyChanged -= OnBasemapPropertyChanged;

            // Selection is checked before removal; if the removed item was selected, selection
            // moves to the first remaining basemap, or to null when the list is now empty.
            var selectedRemoved = ReferenceEquals(SelectedBasemap, item);
            Basemaps.Remove(item);
            // Dropping the persisted entry keeps the removed basemap out of the order that
            // PublishBasemapOrder saves.
            _persistedBasemapOrderByName.Remove(item.Name);
            if (selectedRemoved)
                SelectedBasemap = Basemaps.FirstOrDefault();

            PublishBasemapOrder();
        }

        private async Task AddApiKeyForBasemapAsync(BasemapListItemViewModel? item)
        {
            // Acts only on unavailable basemaps that have a URL template, since that URL is needed
            // to create the provider.
            if (item == null || item.IsAvailable || string.IsNullOrWhiteSpace(item.UrlTemplate))
                return;

            var basemapName = item.Name;
            var basemapUrl = item.UrlTemplate;
            var urlInfo = _baseMapOptionsPort.AnalyzeUrl(basemapUrl);
            // Uses the recognized provider name when AnalyzeUrl knows the provider, otherwise the
            // bare domain, for the prompt text.
            var providerName = urlInfo.KnownProviderName ?? urlInfo.Domain;

            // The finally block clears this flag and flushes queued providers on every exit,
            // including a cancelled prompt or an exception.
            _isPromptingForApiKeys = true;
            try
            {
                var apiKey = await PromptOrSelectApiKeyAsync(urlInfo.Domain, providerName, basemapName);
                // A null or blank key counts as a cancelled prompt, so no provider is created.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    _logger.LogDebug("No API key entered for basemap {BasemapName}", basemapName);
                    return;
                }

                // After creation the options are re-read and searched by exact ordinal name; a
                // missing provider is only logged and the method carries on.
                _baseMapOptionsPort.CreateProviderFromUrl(basemapName, basemapUrl, apiKey);
                var options = _baseMapOptionsPort.GetOptions().ToList();
                var providerExists = options.FirstOrDefault(o => string.Equals(o.Name, basemapName, StringComparison.Ordinal)) != null;
                if (!providerExists)
                {
                    _logger.LogWarning(
                        "Basemap provider {BasemapName} was not found after creation; available providers: {Names}",
                        basemapName,
                        string.Join(", ", options.Select(o => o.Name)));
                }

                var persistedEntry = _persistedBasemapOrderByName.TryGetValue(basemapName, out var entry)
                    ? entry
                    : null;
                // Restores the persisted checked state; a basemap with no persisted entry defaults
                // to checked, so a persisted IsChecked of false keeps it unchecked.
                var shouldBeChecked = persistedEntry?.IsChecked ?? true;
                // Prefers a list entry with the same name over the passed item, so the state lands
                // on whichever instance is in Basemaps.
                var existingItem = Basemaps.FirstOrDefault(b => string.Equals(b.Name, basemapName, StringComparison.Ordinal));
                if (existingItem != null)
                    existingItem.IsChecked = shouldBeChecked;
                else
                    item.IsChecked = shouldBeChecked;

                // Providers are announced first, then the list is rebuilt from the fresh options
                // with preserveState so the checked state set above is kept.
                NotifyBasemapProvidersChanged();
                ReloadBasemaps(_baseMapOptionsPort.GetOptions(), preserveState: true);
                _logger.LogDebug(
                    "Added API key for basemap {BasemapName}; basemaps: {Basemaps}",
                    basemapName,
                    string.Join(", ", Basemaps.Select(b => $"{b.Name}(avail={b.IsAvailable},chk={b.IsChecked})")));
            }
            finally
            {
                _isPromptingForApiKeys = false;
                AddQueuedProvidersToProjectAfterApiKeyPrompt();
            }
        }

        /// <summary>
        /// When keys already exist for the domain, an action sheet offers them plus an "enter new"
        /// option. Picking a stored key returns it without a prompt, and a blank choice returns
        /// null. "Enter new", or a choice that matches no stored key, falls through to the
        /// free-text prompt, which is also used directly when no keys exist.
        /// </summary>
        private async Task<string?> PromptOrSelectApiKeyAsync(string domain, string providerName, string basemapNames)
        {
            var existingKeys = _baseMapOptionsPort.FindAllApiKeysByDomain(domain);

            if (existingKeys.Count > 0)
            {
                var enterNewOption = _l["ProjectExplorer_EnterNewApiKey"];
                // Only the first 8 characters of each key are shown, with an ellipsis and a leading
                // number so every option is distinct; a shorter key is shown whole. The option
                // order matches existingKeys, so the index maps back to the full key.
                var options = existingKeys
                    .Select((k, i) => $"{i + 1}. " + k.Substring(0, Math.Min(8, k.Length)) + "...")
                    .Append(enterNewOption)
                    .ToArray();

                var choice = await _dialogs.ShowActionSheetAsync(
                    _l["ProjectExplorer_ApiKeyPromptTitle"],
                    _l["ProjectExplorer_ApiKeyPromptCancel"],
                    null,
                    options);

                // A null or whitespace choice is treated as cancelling the whole flow, so the text
                // prompt is not shown.
                if (string.IsNullOrWhiteSpace(choice))
                    return null;

                if (choice != enterNewOption)
                {
                    var selectedIndex = Array.IndexOf(options, choice);
                    // The "enter new" option sits at index existingKeys.Count, so the bound check
                    // also keeps it from mapping to a key.
                    if (selectedIndex >= 0 && selectedIndex < existingKeys.Count)
                        return existingKeys[selectedIndex];
                }
            }

            // The prompt result is returned unchecked; the caller treats a blank value as no key.
            return await _dialogs.ShowPromptAsync(
                _l["ProjectExplorer_ApiKeyPromptTitle"],
                string.Format(_l["ProjectExplorer_ApiKeyPromptMessage"], basemapNames, providerName),
                _l["ProjectExplorer_ApiKeyPromptAccept"],
                _l["ProjectExplorer_ApiKeyPromptCancel"]);
        }

        private void NotifyBasemapProvidersChanged()
        {
            // Each provider is reduced to a snapshot of name, opacity and default flag before the
            // event is raised.
            var options = _baseMapOptionsPort.GetOptions()
                .Select(o => new BasemapOptionSnapshot(o.Name, o.Opacity, o.IsDefault))
                .ToList();

            // The flag is true only while the event is raised and is reset in finally even if a
            // subscriber throws.
            _suppressBasemapEvents = true;
            try
            {
                _events.Raise(new BasemapProvidersChangedEvent(Guid.Empty, options));
            }
            finally
            {
                _suppressBasemapEvents = false;
            }
        }

        private async Task AddNewProviderForBasemapAsync(BasemapListItemViewModel? item)
        {
            // Uses the same guard as AddApiKeyForBasemapAsync, since the dialog is prefilled from
            // the item's URL template.
            if (item == null || item.IsAvailable || string.IsNullOrWhiteSpace(item.UrlTemplate))
                return;

            await _basemapManagerDialog.ShowWithPrefillAsync(
                item.Name,
                item.UrlTemplate,
                GetCurrentBasemapProviderNames());

            // The list is reloaded after the dialog closes whatever the user did in it, so a newly
            // added provider becomes available.
            ReloadBasemaps(_baseMapOptionsPort.GetOptions(), preserveState: true);
        }

        public void ReorderBasemaps(BasemapListItemViewModel dragged, BasemapListItemViewModel target, bool insertAbove)
        {
            // Dropping an item onto itself, or with a null end, does nothing, as does any item no
            // longer in Basemaps.
            if (dragged == null || target == null || ReferenceEquals(dragged, target))
                return;

            var oldIndex = Basemaps.IndexOf(dragged);
            var targetIndex = Basemaps.IndexOf(target);
            if (oldIndex < 0 || targetIndex < 0)
                return;

            // The destination is computed from both indices, the drop side and the list count,
            // then applied with Move, which keeps the same instances.
            var newIndex = ReorderDestination(oldIndex, targetIndex, insertAbove, Basemaps.Count);
            Basemaps.Move(oldIndex, newIndex);
            // The dragged item becomes the selection, and the new order is raised and persisted.
            SelectedBasemap = dragged;
            PublishBasemapOrder();
        }

        /// <summary>
        /// With persist false only the state event is raised and the saved order is left untouched.
        /// </summary>
        private void PublishBasemapOrder(bool persist = true)
        {
            RaiseBasemapState();
            if (persist)
                PersistBasemapOrder();
        }

        private void RaiseBasemapState(bool opacityOnly = false)
        {
            // Only available basemaps are reported, so unavailable entries never reach
            // subscribers.
            var checkedStates = Basemaps
                .Where(b => b != null && b.IsAvailable)
                .Select(b => new BasemapItemState(b!.Name, b.IsChecked, b.Opacity))
                .ToList();

            // No event is raised when the list is empty or every entry is unavailable.
            if (checkedStates.Count > 0)
                _events.Raise(new BasemapStateChangedEvent(checkedStates, opacityOnly));
        }

        // === BULK DELETE: Context-sensitive generic command + tab dispatch ===
        public IRelayCommand DeleteSelectedContextCommand { get; private set; } = null!;

        /// <summary>True when the current selection can be deleted.</summary>
        public bool CanBulkDelete
        {
            get => _canBulkDelete;
            set => SetProperty(ref _canBulkDelete, value);
        }

        /// <summary>Public entry point for the View's SelectionChanged.</summary>
        public void UpdateCanBulkDelete(int selectedCount)
        {
            // Any positive selection count enables the command, independent of the tab-based rule
            // in CanDeleteSelectedContext.
            CanBulkDelete = selectedCount > 0;
            DeleteSelectedContextCommand?.NotifyCanExecuteChanged();
        }

        private void InitializeBulkDeleteCommand()
        {
            // The command's CanExecute is the tab rule, and the refresh right after syncs
            // CanBulkDelete with it at construction.
            DeleteSelectedContextCommand = new RelayCommand(DeleteSelectedContext, CanDeleteSelectedContext);
            RefreshDeleteSelectedContextState();
        }

        private void RefreshDeleteSelectedContextState()
        {
            // Overwrites any value set by UpdateCanBulkDelete; whichever method runs last decides
            // CanBulkDelete.
            CanBulkDelete = CanDeleteSelectedContext();
            DeleteSelectedContextCommand?.NotifyCanExecuteChanged();
        }

        private bool CanDeleteSelectedContext()
        {
            // Tab 0 needs a real project with a positive Id (not a loading placeholder), tabs 1 to
            // 3 need any selection, and any other tab index disables delete.
            return SelectedTabIndex switch
            {
                0 => SelectedProject is { IsLoadingPlaceholder: false, Id: > 0 },
                1 => SelectedModelNode != null,
                2 => SelectedBasemap != null,
                3 => SelectedProfile != null,
                _ => false
            };
        }

        private void DeleteSelectedContext()
        {
            // Fire-and-forget: the async method catches and reports its own exceptions.
            _ = DeleteSelectedContextAsync();
        }

        private async Task DeleteSelectedContextAsync()
        {
            try
            {
                switch (SelectedTabIndex)
                {
                    case 0:
                        if (SelectedProject is { IsLoadingPlaceholder: false, Id: > 0 } project)
                        {
                            await DeleteProjectAsync(project);
                            // Close the now-empty editor only if the project was actually removed
                            // (delete can fail or be cancelled, in which case the selection stays valid).
                            if (!Projects.Contains(project))
                                SelectedProject = null;
                        }
                        break;

                    case 1:
                        if (SelectedModelNode is { } modelNode)
                        {
                            // A single node goes through the bulk path so it gets the same
                            // confirmation and cleanup as a multi-selection.
                            await BulkDeleteModelNodesAsync(new List<ModelNodeViewModel> { modelNode });
                            // If the user cancels the confirmation, the node is still in the
                            // collection and stays selected.
                            if (!ModelNodes.Contains(modelNode))
                                SelectedModelNode = null;
                        }
                        break;

                    case 2:
                        if (SelectedBasemap is { } basemap)
                        {
                            await BulkDeleteBasemapsAsync(new List<BasemapListItemViewModel> { basemap });
                            if (!Basemaps.Contains(basemap))
                                SelectedBasemap = null;
                        }
                        break;

                    case 3:
                        if (SelectedProfile is { } profile)
                        {
                            await BulkDeleteProfilesAsync(new List<ProfileNodeViewModel> { profile });
                            if (!ProfileNodes.Contains(profile))
                                SelectedProfile = null;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete the selected Project Explorer item");
                // The exception message is shown to the user, and the finally block below still
                // runs after the dialog.
                await _dialogs.ShowAsync(_l["Dialog_ErrorTitle"], ex.Message, _l["Button_OK"]);
            }
            finally
            {
                // Keep the button's enabled state fresh even when this was triggered
                // programmatically (not via a selection-changed event from the view).
                RefreshDeleteSelectedContextState();
            }
        }

        public async Task BulkDeleteSelectedAsync(IList selectedItems)
        {
            // An empty selection returns before any tab dispatch or confirmation.
            if (selectedItems.Count == 0) return;

            switch (SelectedTabIndex)
            {
                case 0:
                    // OfType drops items of other types, so a selection mixing kinds deletes only
                    // those matching the current tab.
                    await BulkDeleteProjectsAsync(selectedItems.OfType<ProjectItemViewModel>().ToList());
                    break;
                case 1:
                    await BulkDeleteModelNodesAsync(selectedItems.OfType<ModelNodeViewModel>().ToList());
                    break;
                case 2:
                    await BulkDeleteBasemapsAsync(selectedItems.OfType<BasemapListItemViewModel>().ToList());
                    break;
                case 3:
                    await BulkDeleteProfilesAsync(selectedItems.OfType<ProfileNodeViewModel>().ToList());
                    break;
            }
        }

        private Task<bool> ConfirmBulkDeleteAsync(IEnumerable<string> names)
        {
            // For names "A" and "B" the message is the localized confirmation, a blank line, then
            // "• A" and "• B" on separate lines.
            var nameList = string.Join("\n", names.Select(name => "• " + name));
            var message = _l["ProjectExplorer_BulkDeleteConfirmation"] + "\n\n" + nameList;
            return _dialogs.ShowConfirmAsync(_l["ProjectExplorer_BulkDeleteTitle"], message, _l["Button_Delete"], _l["Button_Cancel"]);
        }

        private async Task BulkDeleteProjectsAsync(IReadOnlyList<ProjectItemViewModelBase> items)
        {
            if (items.Count == 0) return;
            if (!await ConfirmBulkDeleteAsync(items.Select(i => i.Name))) return;

            // Iterates over a snapshot, so removing from Projects cannot change the sequence being
            // walked.
            foreach (var item in items.ToList())
            {
                if (item is ProjectItemViewModel pv && pv.ShowGpsOnMap)
                    pv.ShowGpsOnMap = false; // unwire map subscription before removal
                Projects.Remove(item);
                // Runs for each removed id so the active project is moved off any deleted one
                // before the single selection publish below.
                FallbackActiveProjectIfRemoved(item.Id);
            }
            PublishProjectSelection();

            var projectIds = items.Select(i => i.Id).ToList();
            // The database delete runs on the thread pool after the UI has already been updated.
            await Task.Run(() => _deleteProjects.ExecuteAsync(projectIds));
        }

        private async Task BulkDeleteModelNodesAsync(IReadOnlyList<ModelNodeViewModel> items)
        {
            if (items.Count == 0) return;
            if (!await ConfirmBulkDeleteAsync(items.Select(i => i.Name))) return;

            var inversionRunIds = items.Select(n => n.InversionRunId).ToList();

            // 1) UI first (also pauses run-status refresh for these runs)
            foreach (var id in inversionRunIds)
            {
                // Marking runs as pending stops their run-status refresh before the nodes are torn
                // down.
                _modelNodesPendingDeletion.Add(id);
            }

            foreach (var node in items)
            {
                // The node is removed without invoking its callback, its handlers are detached and
                // it is disposed, all before it leaves ModelNodes.
                node.RemoveFromUI(invokeCallback: false);
                DetachModelNodeHandlers(node);
                node.Dispose();
                ModelNodes.Remove(node);
            }

            // Captured before the await, so the deletion events carry the project that was active
            // when the delete started.
            var projectId = ActiveProjectId;

            // 2) DB phase — frees file handles before files are removed.
            var dbDeletedIds = await _deleteModelNodes.ExecuteAsync(inversionRunIds);

            // Restore run-status refresh for any run that failed to delete
            foreach (var id in inversionRunIds.Except(dbDeletedIds))
            {
                // For ids [5, 6, 7] where the database reports [5, 7] deleted, only 6 leaves the
                // pending set and resumes refreshing.
                _modelNodesPendingDeletion.Remove(id);
            }

            foreach (var runId in dbDeletedIds)
            {
                // Deletion events are raised only for runs the database confirmed as deleted.
                _events.Raise(new InversionDeletedEvent(runId, projectId));
            }

            // The profile reload is scheduled without being awaited.
            ScheduleProfileNodesReloadAsync();
        }

        private async Task BulkDeleteBasemapsAsync(IReadOnlyList<BasemapListItemViewModel> items)
        {
            if (items.Count == 0) return;
            if (!await ConfirmBulkDeleteAsync(items.Select(i => i.Name))) return;

            foreach (var basemap in items.ToList())
            {
                // Basemaps are only removed from the list and the persisted order; no delete use
                // case runs for them.
                Basemaps.Remove(basemap);
                _persistedBasemapOrderByName.Remove(basemap.Name);
            }
            // One publish after the loop raises the new state and persists the shorter order.
            PublishBasemapOrder();
        }

        private async Task BulkDeleteProfilesAsync(IReadOnlyList<ProfileNodeViewModel> items)
        {
            if (items.Count == 0) return;
            if (!await ConfirmBulkDeleteAsync(items.Select(i => i.Name))) return;

            foreach (var item in items)
            {
                // Unchecked before its handlers are detached, so the unchecking is still seen by
                // them.
                if (item.IsChecked) item.IsChecked = false;
                DetachProfileNodeHandlers(item);
                ProfileNodes.Remove(item);
            }

            var profileIds = items.Select(p => p.ProfileId).ToList();
            // Profile rows are deleted on the thread pool, then the profile nodes are scheduled to
            // reload.
            await Task.Run(() => _deleteProfiles.ExecuteAsync(profileIds));
            ScheduleProfileNodesReloadAsync();
        }

        public IAsyncRelayCommand<int> SelectLineCommand { get; }
        public IRelayCommand CancelImportCommand { get; }
        public IAsyncRelayCommand NewProfileCommand { get; }
        public IAsyncRelayCommand DeleteProfilesCommand { get; }
        public IAsyncRelayCommand LoadProjectsCommand { get; }
        public IAsyncRelayCommand<ProjectItemViewModelBase> UpdateCheckedCommand { get; }
        public IAsyncRelayCommand<ProjectItemViewModelBase> DeleteProjectCommand { get; }
        public IAsyncRelayCommand<(ProjectItemViewModelBase Item, string Label)> RenameProjectCommand { get; }
        public IAsyncRelayCommand<Avalonia.Controls.Window> ImportProject { get; }
        public IAsyncRelayCommand AddProjectCommand { get; }
        public IAsyncRelayCommand ImportProjectFromWelcomeCommand { get; }
        public IAsyncRelayCommand CreateDatabaseFromWelcomeCommand { get; }
        public IAsyncRelayCommand<string?> OpenRecentDatabaseFromWelcomeCommand { get; }
        public IRelayCommand DismissWelcomeOverlayCommand { get; }
        public BasemapListItemViewModel? SelectedBasemap
        {
            get => _selectedBasemap;
            set
            {
                // Command states are refreshed only when the selection actually changed.
                if (SetProperty(ref _selectedBasemap, value))
                {
                    MoveBasemapUpCommand.NotifyCanExecuteChanged();
                    MoveBasemapDownCommand.NotifyCanExecuteChanged();
                    RemoveBasemapFromProjectCommand.NotifyCanExecuteChanged();
                    RefreshDeleteSelectedContextState();
                }
            }
        }
        public IRelayCommand MoveBasemapUpCommand { get; }
        public IRelayCommand MoveBasemapDownCommand { get; }
        public IRelayCommand RemoveBasemapFromProjectCommand { get; }
        public IAsyncRelayCommand AddBasemapToProjectCommand { get; }
        public IAsyncRelayCommand<BasemapListItemViewModel> ResolveUnavailableBasemapCommand { get; }
        public IAsyncRelayCommand<BasemapListItemViewModel> RemoveUnavailableBasemapCommand { get; }
        public IAsyncRelayCommand<BasemapListItemViewModel> AddApiKeyForBasemapCommand { get; }
        public IAsyncRelayCommand<BasemapListItemViewModel> AddNewProviderForBasemapCommand { get; }
        public IAsyncRelayCommand<BasemapListItemViewModel> DismissUnavailableBasemapHintCommand { get; }
        public IAsyncRelayCommand OpenBasemapManagerCommand { get; }
        /// <summary>
        /// True when at least one model node is running.
        /// </summary>
        public bool HasInversionJobs => ModelNodes.Count(m => m.IsRunning) > 0;


		private void OnProjectRemoveRequested(ProjectItemViewModelBase item)
		{
			// Fire-and-forget; the delete is neither awaited nor wrapped here.
			_ = DeleteProjectAsync(item);
		}

        /// <summary>
        /// async void as an event handler, so every exception is caught here; none escapes to the
        /// caller.
        /// </summary>
        private async void OnProjectRenameRequested(ProjectItemViewModel item)
        {
            try
            {
                await RenameProjectFromPromptAsync(item);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to complete project rename request for {ProjectUid}", item.Id);
                // The error text is the localized rename error, formatted with the exception
                // message.
                await _dialogs.ShowAsync(
                    _l["Dialog_ErrorTitle"],
                    _l.GetString("ProjectExplorer_RenameProjectError", ex.Message),
                    _l["Button_OK"]);
            }
        }
    }
}

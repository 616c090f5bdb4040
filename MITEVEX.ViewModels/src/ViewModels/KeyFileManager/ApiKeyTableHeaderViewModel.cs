/*
 * Drives the toolbar above the API key grid. It follows the grid's row selection, exposes
 * selection flags and the merged tags of the selected keys, and offers commands that tag, load,
 * delete, edit or add keys through the key file manager held by the source. The constructor wires
 * three feeds: changes to the available tags and the grid's selection event both rebuild
 * SelectedItemsTags, and changes to the source's key list rebuild the last-loaded menu on the main
 * thread. Commands that act on a selection first expand selected group rows into their descendant
 * rows with GetChildItemsForAction, then keep only rows that carry a key. Dispose detaches the
 * selection handler and ends both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;
using VirtualGrid.Avalonia.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;
using ReactiveUI;

public partial class ApiKeyTableHeaderViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Grid whose SelectedRows and SelectionChanged event drive the selection flags, the tag list
    /// and every selection-based command.
    /// </summary>
    private readonly DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> _apiKeys;
    private readonly ApiKeyWithExchangeSource _apiKeyViewModelSource;
    /// <summary>
    /// Read from the source once, at construction; some methods use this field and others read the
    /// source's KeyFileManager property again.
    /// </summary>
    private readonly MITEVEX.Models.Interfaces.IKeyFileManager _keyFileManager;

    /// <summary>
    /// Assigned the source's own collection instance, so tag changes made anywhere through the
    /// source show up here without copying.
    /// </summary>
    public ReadOnlyObservableCollection<string> AvailableTags { get; init; }
    /// <summary>
    /// Union of the tags of the selected keys, cleared and refilled in place so bound views keep
    /// the same collection instance.
    /// </summary>
    public ObservableCollection<string> SelectedItemsTags { get; } = [];
    /// <summary>
    /// Holds a "Load All" entry, a separator, then one entry per key whose LastLoaded flag is set.
    /// </summary>
    public ObservableCollection<MenuItemViewModel> LastLoadedMenuItems { get; } = [];

    /// <summary>
    /// Owns the two constructor subscriptions; disposed in Dispose.
    /// </summary>
    private readonly CompositeDisposable _disposables = new CompositeDisposable();

    public ApiKeyTableHeaderViewModel(
        DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> apiKeys,
        ApiKeyWithExchangeSource apiKeyViewModelSource
    )
    {
        _apiKeys = apiKeys;
        _apiKeyViewModelSource = apiKeyViewModelSource;
        _keyFileManager = apiKeyViewModelSource.KeyFileManager;
        AvailableTags = apiKeyViewModelSource.AvailableTags;

        // A change to the set of tags can change the selection's tags, so the list is rebuilt; the
        // exception is caught inside Do because an exception escaping there would end the
        // subscription.
        AvailableTags.ObserveCollectionChanges()
            .Do(_ =>
            {
                try
                {
                    UpdateSelectedItemTags();
                }
                catch (Exception ex)
                {
                    GlobalServices.Logger.Error_UI(ex, ".ctor");
                }
            })
            .Subscribe()
            .DisposeWith(_disposables);

        // Connect emits the current items first and then each change set; ObserveOn moves the
        // rebuild to the main thread because LastLoadedMenuItems is an ObservableCollection bound
        // to the view.
        apiKeyViewModelSource.AllApiKeys
            .Connect()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(_ =>
            {
                UpdateLastLoadedItems();
            })
            .Subscribe()
            .DisposeWith(_disposables);

        // Fills the menu right away, since the scheduled emission above arrives only later on the
        // main thread.
        UpdateLastLoadedItems();

        _apiKeys.SelectionChanged += SelectionChanged;

        // Sets the flags and tags from whatever the grid already has selected before the first
        // SelectionChanged event.
        UpdateOnSelectionChanged();
    }

    [ObservableProperty]
    public partial bool HasSelection { get; set; }

    [ObservableProperty]
    public partial bool IsSingleSelected { get; set; }

    [ObservableProperty]
    public partial bool CanEditSelected { get; set; }

    /// <summary>
    /// Exceptions are logged here so none escape into the grid code that raises the event.
    /// </summary>
    private void SelectionChanged(object? sender, EventArgs args)
    {
        try
        {
            UpdateOnSelectionChanged();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(SelectionChanged));
        }
    }

    private void UpdateOnSelectionChanged()
    {
        // For example, 0 rows gives all three flags false; 1 row gives all true; 3 rows gives
        // HasSelection true and the other two false.
        HasSelection = _apiKeys.SelectedRows.Count > 0;
        IsSingleSelected = _apiKeys.SelectedRows.Count == 1;
        CanEditSelected = _apiKeys.SelectedRows.Count == 1;

        // The generated commands only re-query their CanExecute members (HasSelection,
        // CanEditSelected) when told, so this must follow the flag updates.
        LoadSelectedCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        EditSelectedKeyCommand.NotifyCanExecuteChanged();

        UpdateSelectedItemTags();
    }

    /// <summary>
    /// Collects tags from each selected row and, for group rows, from all their descendant rows,
    /// then removes duplicates; for example key A with tags x, y and a selected group holding key B
    /// with y, z yields x, y, z in first-seen order.
    /// </summary>
    private void UpdateSelectedItemTags()
    {
        SelectedItemsTags.Clear();

        if (_apiKeys.SelectedRows.Count > 0)
        {
            List<string> allTags = [];

            foreach (var selectedItem in _apiKeys.SelectedRows)
            {
                // Group rows may have no Row or no ApiKey, so they add nothing here and only
                // contribute through their descendants below.
                if (selectedItem.Row?.ApiKey is not null)
                {
                    allTags.AddRange(selectedItem.Row.ApiKey.Groups);
                }

                if (selectedItem.IsGroup)
                {
                    var descendantRows = _apiKeys.Grid.GetDescendantRows(selectedItem.EffectiveKey);

                    foreach (var descendantRow in descendantRows)
                    {
                        if (descendantRow.ApiKey?.Groups is not null)
                        {
                            allTags.AddRange(descendantRow.ApiKey.Groups);
                        }
                    }
                }
            }

            SelectedItemsTags.AddRange(allTags.Distinct());
        }
    }

    /// <summary>
    /// Rebuilds the whole menu on every change rather than applying the individual change set.
    /// </summary>
    private void UpdateLastLoadedItems()
    {
        LastLoadedMenuItems.Clear();

        LastLoadedMenuItems.Add(
            new MenuItemViewModel()
            {
                Command = LoadAllLastLoadedCommand,
                Header = "Load All",
            }
        );
        LastLoadedMenuItems.Add(MenuItemViewModel.Separator);

        // Reads the source's current items, not the change set that triggered the rebuild.
        var items = _apiKeyViewModelSource.AllApiKeys.Items.Where(x => x.LastLoaded);

        foreach (var apiKey in items)
        {
            // Each entry passes its key as CommandParameter to LoadByKeyCommand, shows the account
            // name and uses the exchange name as the icon resource name.
            LastLoadedMenuItems.Add(
                new MenuItemViewModel()
                {
                    Command = LoadByKeyCommand,
                    Header = apiKey.Account,
                    CommandParameter = apiKey,
                    IconResourceName = apiKey.ExchangeName.ToString(),
                }
            );
        }
    }

    [RelayCommand]
    private async Task AddNewTag()
    {
        try
        {
            // Input is limited to 25 characters.
            var textInput = new TextInputViewModel(null, "Enter tag", maxCharacters: 25);

            var result = await DesktopServices.WindowDialogService.ShowDialog("New Tag", textInput, "OK", "Cancel");
            // Cancel, or text that is empty or only whitespace, leaves all keys unchanged.
            if (result != DialogResult.OK || string.IsNullOrWhiteSpace(textInput.Text))
            {
                return;
            }

            await AddTagToSelectedApiKeys(textInput.Text);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(AddNewTag));
        }
    }

    [RelayCommand]
    private async Task AddExistingTag(string tag)
    {
        try
        {
            await AddTagToSelectedApiKeys(tag);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(AddExistingTag));
        }
    }

    /// <summary>
    /// Shared by AddNewTag and AddExistingTag, whose handlers catch its exceptions. Only
    /// ApiKeyFullDTO instances are changed; other key types are skipped. Each key is saved on its
    /// own, so a failure partway leaves the earlier keys already updated.
    /// </summary>
    private async Task AddTagToSelectedApiKeys(string tag)
    {
        // ToList takes a snapshot of the selection before awaiting; the second value of the
        // returned tuple is not used.
        var (childItems, _) = await _apiKeys
            .SelectedRows.ToList()
            .GetChildItemsForAction(_apiKeys.Grid.GetDescendantRows);

        var listToChange = childItems
            .Where(x => x.ApiKey is not null)
            .Select(x => x.ApiKey)
            .Cast<ApiKeyDTO>()
            .ToList();

        foreach (var fullDTO in listToChange)
        {
            if (fullDTO is ApiKeyFullDTO fullKey)
            {
                fullKey.Groups.Add(tag);
                await _apiKeyViewModelSource.KeyFileManager.UpdateKey(fullKey);
            }
        }
    }

    [RelayCommand]
    private async Task RemoveExistingTag(string tag)
    {
        try
        {
            var (childItems, _) = await _apiKeys
                .SelectedRows.ToList()
                .GetChildItemsForAction(_apiKeys.Grid.GetDescendantRows);

            var listToChange = childItems
                .Where(x => x.ApiKey is not null)
                .Select(x => x.ApiKey)
                .Cast<ApiKeyDTO>()
                .ToList();

            foreach (var fullDTO in listToChange)
            {
                if (fullDTO is ApiKeyFullDTO fullKey)
                {
                    // Remove returns false when the key did not have the tag, so UpdateKey runs
                    // only for keys that really changed.
                    var changed = fullKey.Groups.Remove(tag);

                    if (changed)
                    {
                        await _apiKeyViewModelSource.KeyFileManager.UpdateKey(fullKey);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(RemoveExistingTag));
        }
    }

    [RelayCommand]
    private async Task RemoveAllTags()
    {
        try
        {
            var (childItems, _) = await _apiKeys
                .SelectedRows.ToList()
                .GetChildItemsForAction(_apiKeys.Grid.GetDescendantRows);

            var listToChange = childItems
                .Where(x => x.ApiKey is not null)
                .Select(x => x.ApiKey)
                .Cast<ApiKeyDTO>()
                .ToList();

            foreach (var fullDTO in listToChange)
            {
                if (fullDTO is ApiKeyFullDTO fullKey)
                {
                    // Every full key is saved, including keys that had no tags.
                    fullKey.Groups.Clear();
                    await _apiKeyViewModelSource.KeyFileManager.UpdateKey(fullKey);
                }
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(RemoveAllTags));
        }
    }

    [RelayCommand]
    private async Task LoadAll()
    {
        try
        {
            // Returns without loading when the key file is not unlocked.
            if (!await KeyLoaderHelper.EnsureKeyFileUnlocked(_keyFileManager))
            {
                return;
            }

            // Takes every key in the key file, not only the rows shown in the grid.
            var keysToLoad = _apiKeyViewModelSource.KeyFileManager.GetApiKeyDTOs().ToList();

            // More than five keys needs confirmation; for example 6 keys opens the dialog, while 5
            // load directly.
            if (keysToLoad.Count > 5)
            {
                if (
                    await DesktopServices.WindowDialogService.ShowDialog(
                        "Load Many Keys",
                        "You are about to load many keys. Are you sure you want to continue?",
                        "Load Keys",
                        "Cancel"
                    ) != DialogResult.OK
                )
                {
                    return;
                }
            }
            await KeyLoaderHelper.LoadKeysWithChecks(
                keysToLoad,
                _apiKeyViewModelSource.ApiKeyPreLoadService,
                _keyFileManager
            );
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(LoadAll));
        }
    }

    /// <summary>
    /// Allowing concurrent runs lets several last-loaded menu entries start loading at once instead
    /// of the command being disabled while one load runs.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task LoadByKey(ApiKeyWithExchange apiKey)
    {
        try
        {
            // A row without a key has nothing to load.
            if (apiKey.ApiKey is null)
            {
                return;
            }

            await KeyLoaderHelper.LoadKeysWithChecks(
                [apiKey.ApiKey],
                _apiKeyViewModelSource.ApiKeyPreLoadService,
                _keyFileManager
            );
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(LoadByKey));
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task LoadSelected()
    {
        try
        {
            var (childItems, _) = await _apiKeys
                .SelectedRows.ToList()
                .GetChildItemsForAction(_apiKeys.Grid.GetDescendantRows);

            // Selected group rows load all their descendant keys; rows without a key are dropped.
            var keysToLoad = childItems
                .Where(x => x.ApiKey is not null)
                .Select(x => x.ApiKey)
                .Cast<ApiKeyDTO>()
                .ToList();

            await KeyLoaderHelper.LoadKeysWithChecks(
                keysToLoad,
                _apiKeyViewModelSource.ApiKeyPreLoadService,
                _keyFileManager
            );
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(LoadSelected));
        }
    }

    [RelayCommand]
    private async Task LoadAllLastLoaded()
    {
        try
        {
            if (!await KeyLoaderHelper.EnsureKeyFileUnlocked(_keyFileManager))
            {
                return;
            }

            // Uses the key file's last-loaded list at run time rather than the menu built earlier.
            await KeyLoaderHelper.LoadKeysWithChecks(
                _keyFileManager.GetLastLoaded(),
                _apiKeyViewModelSource.ApiKeyPreLoadService,
                _keyFileManager
            );
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(LoadAllLastLoaded));
        }
    }

    [RelayCommand]
    private async Task LoadByTag(string tag)
    {
        try
        {
            if (!await KeyLoaderHelper.EnsureKeyFileUnlocked(_keyFileManager))
            {
                return;
            }

            // Loads the keys the key file manager returns for the tag, whether or not they are
            // selected in the grid.
            await KeyLoaderHelper.LoadKeysWithChecks(
                _keyFileManager.GetApiKeyDTOsByTag(tag),
                _apiKeyViewModelSource.ApiKeyPreLoadService,
                _keyFileManager
            );
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(LoadByTag));
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteSelected()
    {
        try
        {
            var (childItems, _) = await _apiKeys
                .SelectedRows.ToList()
                .GetChildItemsForAction(_apiKeys.Grid.GetDescendantRows);

            var keysToDelete = childItems
                .Where(x => x.ApiKey is not null)
                .Select(x => x.ApiKey)
                .Cast<ApiKeyDTO>()
                .ToList();

            // The confirmation lists each account name on its own line after a blank line.
            var toStr = "Are you sure you want to delete the following key(s)?";
            toStr += Environment.NewLine;

            foreach (var key in keysToDelete)
            {
                toStr += Environment.NewLine + key.AccountName;
            }

            var result = await DesktopServices.WindowDialogService.ShowDialog(
                "Delete Keys",
                toStr,
                "Delete",
                "Cancel"
            );

            if (result != DialogResult.OK)
            {
                return;
            }

            List<string> names = [];

            // Each deletion is tried separately; a failure is logged and its account name kept so
            // the remaining keys are still processed.
            foreach (var key in keysToDelete)
            {
                try
                {
                    await _apiKeyViewModelSource.KeyFileManager.DeleteKey(key.UniqueId);
                }
                catch (Exception ex)
                {
                    await GlobalServices.Logger.Error(ex, nameof(DeleteSelected));
                    names.Add(key.AccountName);
                }
            }

            // The message is always built but only shown when at least one deletion failed.
            var str = $"The following key(s) could not be deleted." + Environment.NewLine +Environment.NewLine + "Please ensure they are not loaded." + Environment.NewLine ;

            foreach (var name in names)
            {
                str += Environment.NewLine + name;
            }

            if (names.Count > 0)
            {
                await DesktopServices.WindowDialogService.ShowDialog("Keys Not Deleted", str, "OK");
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(DeleteSelected));
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditSelected))]
    private async Task EditSelectedKey()
    {
        try
        {
            // Editing uses the tab-scoped overlay; without one the command does nothing.
            var overlayDialogService = GetService<IOverlayDialogService>(OverlayScope.Tab);
            if (overlayDialogService is null)
            {
                return;
            }

            // Checks again for exactly one selected row, because the selection can change between
            // the CanExecute check and execution.
            if (
                _apiKeys.SelectedRows.Count == 1
                && _apiKeys.SelectedRows.SingleOrDefault() is not null
            )
            {
                // Only accounts whose status is NotLoaded are edited; any other status shows a
                // dialog asking the user to unload first.
                if (_apiKeys.SelectedRows.Single().Row!.LoadedStatus == MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.NotLoaded)
                {
                    await ApiKeyWithExchangeViewModel.DoEditAsync(
                        null,
                        overlayDialogService,
                        _apiKeys.SelectedRows.Single().Row!,
                        _apiKeyViewModelSource.KeyFileManager,
                        _apiKeyViewModelSource.ApiKeyPreLoadService,
                        _apiKeyViewModelSource.AlgoManager
                    );
                }
                else
                {
                    await DesktopServices.WindowDialogService.ShowDialog(
                        "Unload Account To Edit",
                        "Please unload the account before trying to edit it.",
                        "OK"
                    );
                }
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(EditSelectedKey));
        }
    }

    [RelayCommand]
    private async Task AddNewApiKey()
    {
        // Declared outside the try so the finally block can dispose it even when construction or
        // the dialog throws.
        ApiKeyViewModel? newApiKey = null;
        try
        {
            newApiKey = new(
                _apiKeyViewModelSource.KeyFileManager,
                _apiKeyViewModelSource.ApiKeyPreLoadService,
                _apiKeyViewModelSource.AlgoManager
            );
            // Stays Cancel unless a dialog returns another result.
            var result = DialogResult.Cancel;

            // Prefers the tab overlay and falls back to a window dialog when no overlay is found.
            var overlayDialogService = GetService<IOverlayDialogService>(OverlayScope.Tab);

            if (overlayDialogService is not null)
            {
                result = await overlayDialogService.ShowMessage(
                    string.Empty,
                    newApiKey,
                    "Save",
                    null!,
                    "Cancel"
                );
            }
            else
            {
                result = await DesktopServices.WindowDialogService.ShowDialog(
                    "New API Key",
                    newApiKey,
                    "Save",
                    "Cancel"
                );
            }

            // Only Save writes the new key to the key file.
            if (result == DialogResult.OK)
            {
                await newApiKey.AddToKeyFile();
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(AddNewApiKey));

            // Shows the exception message when there is one, otherwise a generic message pointing
            // to the logs.
            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                await DesktopServices.WindowDialogService.ShowDialog(
                    "Failed to add new key",
                    ex.Message,
                    "OK"
                );
            }
            else
            {
                await DesktopServices.WindowDialogService.ShowDialog(
                    null,
                    "Failed to add new key. Check logs for more details",
                    "OK"
                );
            }
        }
        finally
        {
            newApiKey?.Dispose();
        }
    }

    /// <summary>
    /// Declared with new, so it hides the base Dispose: it runs only when called through this type.
    /// It detaches the grid event so the grid no longer holds this instance, then ends both
    /// subscriptions.
    /// </summary>
    public new void Dispose()
    {
        _apiKeys.SelectionChanged -= SelectionChanged;
        _disposables.Dispose();
    }
}

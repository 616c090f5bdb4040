/*
 * Side-bar view model that shows the exchange API keys in use, offers commands to load, unload and
 * reload them, and gates the view behind a key-file overlay. The constructor sets the first
 * overlay, subscribes to key-file change events and to the AllApiKeys change stream, and builds a
 * grid connected to that same stream. Key-file events are moved to the UI thread to recompute
 * Overlay, while AllApiKeys changes rebuild the last-loaded menu. Each command catches its own
 * exceptions and logs them, and most of them route loading through KeyLoaderHelper and unloading
 * through DesktopServices.Subway. Dispose removes both subscriptions and the grid, and the
 * _disposed flag turns later key-file callbacks into no-ops.
 */
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Common;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using DynamicData;
using System.Reactive.Linq;
using System.Collections.ObjectModel;
using MITEVEX.Models.EngineModels;
using System.Runtime.Serialization;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using System.ComponentModel;
using System.Reactive.Disposables.Fluent;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager
{
    [DataContract]
    public partial class LoadedExchangesViewModel : SideBarItemContentBase, ICanRequestToTrade, IDisposable
    {
        /// <summary>
        /// Key file manager taken from the source object, passed to the overlay view models and to
        /// every KeyLoaderHelper call.
        /// </summary>
        readonly IKeyFileManager _keyFileManager;
        readonly ApiKeyWithExchangeSource _apiKeyWithExchangeSource;
        readonly DataGridConfigurationManager _dataGridConfigurationManager;
        readonly IBranTheBuilder _branTheBuilder;
        readonly IExecutionAlgoManager _algoManager;
        /// <summary>
        /// Set only by Dispose and read by KeyFileChanged before and after it moves to the UI
        /// thread, so callbacks that arrive or run late do nothing.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Generated Overlay property: a create-key-file view model, a password view model, or null
        /// once the key file is loaded and validated (see UpdatePasswordBoxViewModel).
        /// </summary>
        [ObservableProperty]
        object? _overlay;

        /// <summary>
        /// Holds the key-file unsubscription and the AllApiKeys subscription, so one Dispose call
        /// releases both.
        /// </summary>
        private readonly CompositeDisposable _disposables = [];

        /// <summary>
        /// Menu entries used to reload earlier keys: "Load All", a separator, then one entry per
        /// key flagged LastLoaded, rebuilt on each AllApiKeys change.
        /// </summary>
        public ObservableCollection<MenuItemViewModel> LastLoadedMenuItems
        {
            get;
            init;
        } = [];

        public LoadedExchangesViewModel(
            ApiKeyWithExchangeSource apiKeyWithExchangeSource,
            DataGridConfigurationManager dataGridConfigurationManager,
            IBranTheBuilder branTheBuilder
        )
        {
            _keyFileManager = apiKeyWithExchangeSource.KeyFileManager;
            _apiKeyWithExchangeSource = apiKeyWithExchangeSource;
            _dataGridConfigurationManager = dataGridConfigurationManager;
            _branTheBuilder = branTheBuilder;
            _algoManager = apiKeyWithExchangeSource.AlgoManager;
            AvailableTags = apiKeyWithExchangeSource.AvailableTags;

            // Sets the overlay from the current key-file state so the view is right before any
            // change event arrives.
            UpdatePasswordBoxViewModel();

            // The matching unsubscribe is wrapped as a disposable with the same KeyFileChanged
            // delegate, so disposing _disposables detaches this handler from the manager.
            _keyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.Subscribe, KeyFileChanged);
            Disposable
                .Create(() =>
                    _keyFileManager.SubscribeToOnKeyFileChanged(
                        SWSubscribeType.UnSubscribe,
                        KeyFileChanged
                    )
                )
                .DisposeWith(_disposables);

            // Each change set from AllApiKeys rebuilds the menu on the UI thread, because
            // LastLoadedMenuItems is an ObservableCollection bound to the view.
            _apiKeyWithExchangeSource
                .AllApiKeys.Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(_ => UpdateLastLoadedItems())
                .Subscribe()
                .DisposeWith(_disposables);

            // Grid rows come from the same AllApiKeys source but are filtered to keys whose status
            // is not NotLoaded, then sorted by exchange name and then by account.
            LoadedExchanges = ApiKeyWithExchangeGridMetadata
                .CreateDataGrid()
                .ConfigureRow(ConfigureRow)
                .WithColumns(
                    ApiKeyWithExchangeGridMetadata.Columns.All,
                    [
                        ApiKeyWithExchangeGridMetadata.Columns.ExchangeName,
                        ApiKeyWithExchangeGridMetadata.Columns.LoadStatus,
                        ApiKeyWithExchangeGridMetadata.Columns.Account,
                        ApiKeyWithExchangeGridMetadata.Columns.LoadErrorMessage
                    ]
                )
                .WithFilter(x => x.LoadedStatus != SWExchangeLoadingStatus.NotLoaded)
                .Configure(x =>
                {
                    x.ShowHeader = false;
                    x.ShowToolbox = false;
                    x.HeaderSize = GridElementSize.Small;
                    x.UserCanGroupColumns = false;
                    x.UserCanArrangeColumns = false;
                    x.ShowColumnSeparators = false;
                })
                .ConfigureAllColumns(x =>
                {
                    x.ColumnSettings.ShowSettingsIcon = false;
                    x.ColumnSettings.ShowSortIcon = false;
                    x.ColumnSettings.CanUserResize = false;
                })
                .ConfigureColumn(ApiKeyWithExchangeGridMetadata.Columns.ExchangeName, x =>
                {
                    // The exchange-name and load-status columns get blank names and fixed widths
                    // of 25 and 28, with minimum widths to match, so they hold only narrow
                    // content.
                    x.Name = "";
                    x.ColumnSettings.MinWidth = 25;
                    x.ColumnSettings.ColumnWidth = new GridLength(25);
                })
                .ConfigureColumn(ApiKeyWithExchangeGridMetadata.Columns.LoadStatus, x =>
                {
                    x.Name = "";
                    x.ColumnSettings.MinWidth = 28;
                    x.ColumnSettings.ColumnWidth = new GridLength(28);
                })
                .ConfigureColumn(ApiKeyWithExchangeGridMetadata.Columns.LoadErrorMessage, x =>
                {
                    x.Name = "";
                    // Star width lets the error-message column take whatever width the fixed
                    // columns leave.
                    x.ColumnSettings.ColumnWidth = GridLength.Star;
                })
                .WithSort(
                    (ApiKeyWithExchangeGridMetadata.Columns.ExchangeName, ListSortDirection.Ascending),
                    (ApiKeyWithExchangeGridMetadata.Columns.Account, ListSortDirection.Ascending)
                )
                .Connect(_apiKeyWithExchangeSource.AllApiKeys);

            LoadedExchanges.ResumeUpdates();

            // Builds the menu straight away instead of waiting for the first change set, which the
            // subscription above only handles on the main-thread scheduler.
            UpdateLastLoadedItems();
        }

        /// <summary>
        /// Runs for each row view model and hands it the shared services, the grid and this
        /// instance; the overlay dialog service is resolved from the BuyAndSell scope on each call.
        /// </summary>
        private void ConfigureRow(ApiKeyWithExchangeViewModel x)
        {
            var overlayDialog = GetService<IOverlayDialogService>(OverlayScope.BuyAndSell);

            x.SetServices(
                _apiKeyWithExchangeSource.KeyFileManager,
                _apiKeyWithExchangeSource.AlgoManager,
                _apiKeyWithExchangeSource.AutomationManager,
                _apiKeyWithExchangeSource.ApiKeyPreLoadService,
                _apiKeyWithExchangeSource.JsonErrors,
                LoadedExchanges,
                overlayDialog,
                this
            );
        }

        /// <summary>
        /// Rebuilds the whole list by clearing first, so entries never pile up; with two keys
        /// flagged LastLoaded the list ends with four items: Load All, separator and two key
        /// entries.
        /// </summary>
        void UpdateLastLoadedItems()
        {
            LastLoadedMenuItems.Clear();

            var allMenuItem = new MenuItemViewModel()
            {
                Command = LoadAllLastLoadedCommand,
                Header = "Load All",
            };

            LastLoadedMenuItems.Add(allMenuItem);

            LastLoadedMenuItems.Add(MenuItemViewModel.Separator);

            foreach (
                var item in _apiKeyWithExchangeSource.AllApiKeys.Items.Where(x => x.LastLoaded)
            )
            {
                var itemMenuItem = new MenuItemViewModel()
                {
                    Command = LoadByKeyCommand,
                    Header = item.Account,
                    CommandParameter = item,
                    IconResourceName = item.ExchangeName.ToString(),
                };

                LastLoadedMenuItems.Add(itemMenuItem);
            }
        }

        public ReadOnlyObservableCollection<string> AvailableTags { get; init; }

        public DataGridViewModel<
            ApiKeyWithExchange,
            string,
            ApiKeyWithExchangeViewModel
        > LoadedExchanges
        {
            get;
        }

        public ICommand? RequestInstrumentCommand { get; set; }
        public string? RequestInstrumentMenuHeader { get; set; }

        /// <summary>
        /// Returns a completed task at once and moves the work to the UI thread, since it sets
        /// Overlay, a bound property; exceptions inside the scheduled lambda are logged, not passed
        /// back.
        /// </summary>
        Task KeyFileChanged(EventArgs args)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            RxApp.MainThreadScheduler.Schedule(
                async () =>
                {
                    try
                    {
                        // Checked again because Dispose may run between scheduling and execution.
                        if (_disposed)
                        {
                            return;
                        }

                        UpdatePasswordBoxViewModel();
                    }
                    catch (Exception ex)
                    {
                        await GlobalServices.Logger.Error_UI(ex, nameof(KeyFileChanged));
                    }
                }
            );

            return Task.CompletedTask;
        }

        /// <summary>
        /// Three states: no key file loaded gives the create overlay; loaded and validated gives no
        /// overlay; loaded but not validated gives a password overlay.
        /// </summary>
        private void UpdatePasswordBoxViewModel()
        {
            if (_keyFileManager!.GetLoadedKeyFileProperties() is null)
            {
                Overlay = new CreateKeyFileOverlayViewModel(
                    _apiKeyWithExchangeSource,
                    _dataGridConfigurationManager
                );
            }
            else if (_keyFileManager.Validated)
            {
                Overlay = null;
            }
            else if (Overlay is not KeyFilePasswordViewModel)
            {
                Overlay = new KeyFilePasswordViewModel(_keyFileManager, true);
            }
        }

        /// <summary>
        /// Only a password overlay is reset when the side bar closes; the create overlay and a null
        /// overlay are left as they are.
        /// </summary>
        public override void OnSideBarClosed()
        {
            if (Overlay is KeyFilePasswordViewModel key)
            {
                key.Reset();
            }
        }

        /// <summary>
        /// The new key is written to the key file only when the dialog returns Primary (Save), and
        /// the key view model is disposed in finally whether it was saved, cancelled or threw.
        /// </summary>
        [RelayCommand]
        async Task AddNewApiKey()
        {
            ApiKeyViewModel? newApiKey = null;

            try
            {
                newApiKey = new ApiKeyViewModel(_keyFileManager!, _branTheBuilder, _algoManager);

                var result = await DesktopServices.WindowDialogService.ShowDialog(
                    "API Keys",
                    newApiKey,
                    "Save",
                    "Cancel"
                );

                if (result is DialogResult.Primary)
                {
                    await newApiKey.AddToKeyFile();
                }
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(AddNewApiKey));

                // Shows the exception message when there is one, and otherwise a generic text that
                // points to the logs.
                if (!String.IsNullOrWhiteSpace(ex.Message))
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
        /// Stops if the key file cannot be unlocked; lists of more than five keys need
        /// confirmation, so six keys prompt and five do not, and any answer other than Primary
        /// loads nothing.
        /// </summary>
        [RelayCommand]
        async Task LoadAllKeys()
        {
            try
            {
                if (!await KeyLoaderHelper.EnsureKeyFileUnlocked(_keyFileManager!))
                {
                    return;
                }

                var keysToLoad = _keyFileManager!.GetApiKeyDTOs().ToList();

                if (keysToLoad.Count > 5)
                {
                    var promptResult = await DesktopServices.WindowDialogService.ShowDialog(
                        "Warning",
                        "You are about to load many keys. Are you sure you want to continue?",
                        "Yes",
                        "Cancel"
                    );

                    if (promptResult != DialogResult.Primary)
                    {
                        return;
                    }
                }

                await KeyLoaderHelper.LoadKeysWithChecks(
                    keysToLoad,
                    _apiKeyWithExchangeSource.ApiKeyPreLoadService,
                    _keyFileManager
                );
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(LoadAllKeys));
            }
        }

        /// <summary>
        /// Opens the key-file and API-key table in a 980 by 575 dialog and disposes it in finally,
        /// even if showing the dialog throws.
        /// </summary>
        [RelayCommand]
        public async Task ManageKeyFile()
        {
            KeyFileAndApiKeyTableViewModel? vm = null;

            try
            {
                vm = new KeyFileAndApiKeyTableViewModel(
                                    _apiKeyWithExchangeSource,
                                    _dataGridConfigurationManager
                                );

                await DesktopServices.WindowDialogService.ShowDialog(
                            "API Keys",
                            vm,
                            new DialogSize(980, 575)
                        );
            }
            catch(Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(ManageKeyFile));
            }
            finally
            {
                vm?.Dispose();
            }
        }

        /// <summary>
        /// Opens the API key selection grid as a dialog; its view model is disposed after the
        /// dialog returns.
        /// </summary>
        [RelayCommand]
        private async Task LoadFromSelectionDialog()
        {
            try
            {
                var vm = new ApiKeyGridViewModel(
                                _apiKeyWithExchangeSource,
                                _dataGridConfigurationManager
                            );

                await DesktopServices.WindowDialogService.ShowDialog(
                    "API Keys",
                    vm,
                    new DialogSize(980, 575),
                    new DialogSize(980, 575)
                );

                vm.Dispose();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(LoadFromSelectionDialog));
            }
        }

        /// <summary>
        /// Unlocks the key file first, then loads only the keys the manager returns for the given
        /// tag.
        /// </summary>
        [RelayCommand]
        private async Task LoadByTag(string tag)
        {
            try
            {
                if (!await KeyLoaderHelper.EnsureKeyFileUnlocked(_keyFileManager!))
                {
                    return;
                }

                await KeyLoaderHelper.LoadKeysWithChecks(
                    _keyFileManager!.GetApiKeyDTOsByTag(tag),
                    _apiKeyWithExchangeSource.ApiKeyPreLoadService,
                    _keyFileManager
                );
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(LoadByTag));
            }
        }

        /// <summary>
        /// Invoked from the per-key menu entries with the key as parameter, and allowed to run
        /// concurrently so several entries can start loads at once; unlike the other load commands
        /// it does not call EnsureKeyFileUnlocked.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        async Task LoadByKey(ApiKeyWithExchange? apiKey)
        {
            try
            {
                if (apiKey!.ApiKey is null)
                {
                    return;
                }

                await KeyLoaderHelper.LoadKeysWithChecks(
                    [apiKey.ApiKey],
                    _apiKeyWithExchangeSource.ApiKeyPreLoadService,
                    _keyFileManager
                );
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(LoadByKey));
            }
        }

        /// <summary>
        /// Bound to the "Load All" menu entry and loads every key the manager reports as last
        /// loaded, after the unlock check.
        /// </summary>
        [RelayCommand]
        async Task LoadAllLastLoaded()
        {
            try
            {
                if (!await KeyLoaderHelper.EnsureKeyFileUnlocked(_keyFileManager!))
                {
                    return;
                }

                await KeyLoaderHelper.LoadKeysWithChecks(
                    _keyFileManager!.GetLastLoaded(),
                    _apiKeyWithExchangeSource.ApiKeyPreLoadService,
                    _keyFileManager
                );
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(LoadAllLastLoaded));
            }
        }

        /// <summary>
        /// Collects the ApiKey of each selected row, skipping rows without one, then lets the
        /// source check the list and show its own message; a false result cancels the whole unload.
        /// </summary>
        [RelayCommand]
        async Task UnloadSelected()
        {
            try
            {
                var keys = new List<ApiKeyDTO>();

                var selectedRows = LoadedExchanges.SelectedRows.ToList();

                // With no selection the empty list still goes through the check, and nothing is
                // unloaded afterwards.
                if (selectedRows.Count > 0)
                {
                    foreach (var row in selectedRows)
                    {
                        if (row.Row?.ApiKey != null)
                        {
                            keys.Add(row.Row.ApiKey);
                        }
                    }
                }

                var result = await _apiKeyWithExchangeSource.CanUnloadKeysWithShowMessage(keys);

                if (!result)
                {
                    return;
                }

                // Keys are unloaded one at a time through Subway.
                keys.ForEach(x => DesktopServices.Subway.UnloadKey(x));
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(UnloadSelected));
            }
        }

        /// <summary>
        /// The check covers the key DTOs of every exchange Subway reports as loaded, and a single
        /// UnloadAllKeys call follows only if it passes.
        /// </summary>
        [RelayCommand]
        async Task UnloadAll()
        {
            try
            {
                var result = await _apiKeyWithExchangeSource.CanUnloadKeysWithShowMessage(
                    DesktopServices
                        .Subway.GetLoadedSWExchanges()
                        .Select(x => x.SWExchangeInfo.KeyDTO)
                        .ToList()
                );

                if (!result)
                {
                    return;
                }

                DesktopServices.Subway.UnloadAllKeys();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(UnloadAll));
            }
        }

        /// <summary>
        /// Collects the selected keys the same way as UnloadSelected and runs the same unload
        /// check; unloading comes before loading so each key is loaded again from a clean state.
        /// </summary>
        [RelayCommand]
        public async Task ReloadSelected()
        {
            try
            {
                var selectedRows = LoadedExchanges.SelectedRows.ToList();

                var keysToReloadLoad = new List<ApiKeyDTO>();

                if (selectedRows.Count > 0)
                {
                    foreach (var row in selectedRows)
                    {
                        if (row.Row?.ApiKey != null)
                        {
                            keysToReloadLoad.Add(row.Row.ApiKey);
                        }
                    }
                }

                var result = await _apiKeyWithExchangeSource.CanUnloadKeysWithShowMessage(
                    keysToReloadLoad
                );

                if (!result)
                {
                    return;
                }

                keysToReloadLoad.ForEach(x => DesktopServices.Subway.UnloadKey(x));

                await KeyLoaderHelper.LoadKeysWithChecks(
                    keysToReloadLoad,
                    _apiKeyWithExchangeSource.ApiKeyPreLoadService,
                    _keyFileManager
                );
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(ReloadSelected));
            }
        }

        /// <summary>
        /// Hands the whole reload to Subway; any exception is logged.
        /// </summary>
        [RelayCommand]
        async Task ReloadAll()
        {
            try
            {
                await DesktopServices.Subway.ReloadAll(false);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(ReloadAll));
            }
        }

        /// <summary>
        /// Safe to call more than once; the flag is set first so queued KeyFileChanged work exits,
        /// and both subscriptions are released before the grid is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            _disposables.Dispose();

            LoadedExchanges.Dispose();
        }
    }
}

/*
 * Builds the hotkey and menu commands shared by the host and floating windows, and exposes them as
 * a list of shortcut-to-command bindings. Most hotkey commands can execute only while a
 * BehaviorSubject seeded from the UI settings holds true, and a settings subscription pushes later
 * HotKeysEnabled changes into it. DMA dashboards are opened by finding the sidebar item whose
 * content is the TradeViewModel and calling its AddNewDashboard, with a dock context taken from
 * the hotkey parameter, a grid context or the caller. Tab commands go through the tab manager,
 * targeting the shell's current document dock when one is set. Dispose removes the toast and
 * settings subscriptions and empties both lists.
 */
using System.Reactive.Subjects;
using System.Windows.Input;
using Dock.Model.Controls;
using Dock.Model.Avalonia.Controls;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.ViewModels.Trade;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels;

public class ShellViewModelCommands : IDisposable
{
    private readonly ITabManager _tabManager;
    /// <summary>
    /// Holds the current HotKeysEnabled value. A BehaviorSubject replays its latest value to each
    /// new subscriber, so every command that takes it as its can-execute observable starts in the
    /// state the settings had at construction.
    /// </summary>
    private readonly BehaviorSubject<bool> _shortcutsEnabled;
    /// <summary>
    /// Copied to a list once so the repeated FirstOrDefault lookups for the TradeViewModel and
    /// LoadedExchangesViewModel do not re-enumerate the caller's sequence; cleared in Dispose.
    /// </summary>
    private readonly List<SideBarItemViewModel> _sideBarViewModels;
    private readonly IToastService _toastService;
    private readonly ShellViewModel _shell;

    /// <summary>
    /// Filled once by SetCommandKeyBindings during construction and cleared in Dispose.
    /// </summary>
    public List<KeyBindingInfo> KeyBindingInfos { get; } = new();
    public bool IsHost { get; set; }

    public ICommand? UserSettingsNativeMenuCommand { get; }
    
    /// <summary>
    /// These hotkey commands are private and are reached only through the entries added to
    /// KeyBindingInfos.
    /// </summary>
    private ICommand? AddNewDmaHotkeyCommand { get; }
    private ICommand? AddOrSelectDmaHotkeyCommand { get; }
    private ICommand? OpenOrSelectTabHotkeyCommand { get; }
    private ICommand? KeyFileManagerHotkeyCommand { get; }
    private ICommand? NextTabHotkeyCommand { get; }
    private ICommand? PrevTabHotkeyCommand { get;  }
    /// <summary>
    /// Takes the grid context together with the API key row it came from and runs the private tuple
    /// overload of AddNewDma, which checks the account before opening a dashboard.
    /// </summary>
    public ICommand AddNewDMAFromGrid { get; }
    
    
    /// <summary>
    /// This ViewModel serves as all the commands used by the host and floating windows
    /// As they both use the same Viewmodel and they are set up by dockvm properties is the best way as native menus were bugging out
    /// </summary>
    /// <param name="shell"></param>
    /// <param name="tabManager"></param>
    /// <param name="sideBarViewModels"></param>
    /// <param name="isUserSignedIn"></param>
    public ShellViewModelCommands(ShellViewModel shell, ITabManager tabManager, IEnumerable<SideBarItemViewModel> sideBarViewModels, IObservable<bool> isUserSignedIn, IToastService toastService)
    {
        _shell = shell;
        _tabManager = tabManager;
        _sideBarViewModels = sideBarViewModels.ToList();
        _toastService = toastService;
        // Removed again in Dispose; the handler opens user settings on the toast notifications
        // page.
        _toastService.SettingsRequested += ToastServiceOnSettingsRequested;
        
        // The clone is read once only to seed the subject below; later changes arrive through
        // SubscribeToUISettings, registered on the next line.
        var uiSettings = DesktopServices.UISettingsService.GetUISettingsClone();
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.AddOrUpdate, SubscribeToUISettings);
        
        _shortcutsEnabled = new BehaviorSubject<bool>(uiSettings.HotKeysEnabled);
        
        // The ShellCommandParameter carries an argument plus a callback that yields the dock
        // context; the callback is only invoked when the command runs, so the context reflects
        // that moment rather than binding time.
        AddNewDmaHotkeyCommand = ReactiveCommand.CreateFromTask<ShellCommandParameter>(
            async  parameter => await AddNewDmaFromHotKey(parameter.Argument, parameter.GetDockContext), _shortcutsEnabled);
        
        AddOrSelectDmaHotkeyCommand = ReactiveCommand.CreateFromTask<ShellCommandParameter>(
            async  parameter => await SelectOrCreateDma(parameter.Argument, parameter.GetDockContext), _shortcutsEnabled);
        
        OpenOrSelectTabHotkeyCommand = ReactiveCommand.Create<ShellCommandParameter>(parameter => OpenOrSelectTab(parameter.Argument), _shortcutsEnabled);
        // These two are not gated by _shortcutsEnabled, so tab cycling still works with hotkeys
        // switched off. Both call the same method; the direction is the parameter's Argument, and
        // the bindings below pair these commands with 1 and -1.
        NextTabHotkeyCommand = ReactiveCommand.Create<ShellCommandParameter>(parameter => CycleTab(parameter.Argument));
        PrevTabHotkeyCommand = ReactiveCommand.Create<ShellCommandParameter>(parameter => CycleTab(parameter.Argument));

        AddNewDMAFromGrid = ReactiveCommand.CreateFromTask<ValueTuple<VirtualGrid.Avalonia.ViewModels.DataGrid.GridContext, ApiKeyWithExchangeViewModel>>(AddNewDma);

        // Enabled only while isUserSignedIn emits true; it does not follow the hotkey toggle.
        UserSettingsNativeMenuCommand = ReactiveCommand.CreateFromTask(async () => await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.General), isUserSignedIn);
        
        //KeyManager have to be created on loadedExchanges as it doesn't always yet exist on first time load
        var loadedExchangesViewModel = _sideBarViewModels.FirstOrDefault(x => x.Content is LoadedExchangesViewModel)?.Content as LoadedExchangesViewModel;
        
        // When no sidebar item holds a LoadedExchangesViewModel this command stays null, and
        // SetCommandKeyBindings then adds no KeyFileManager binding.
        if (loadedExchangesViewModel != null)
            KeyFileManagerHotkeyCommand = ReactiveCommand.CreateFromTask<ShellCommandParameter>(
                async parameter => await ManageKeyFile(loadedExchangesViewModel), _shortcutsEnabled);
        
        // Must run after every command property is assigned, because each binding captures the
        // command reference as it is at this point.
        SetCommandKeyBindings();
    }

    /// <summary>
    /// Adds one binding per shortcut. Tab shortcuts pass the document view model Type that
    /// OpenOrSelectTab selects or creates. If any Add throws, the error is logged and construction
    /// continues with whatever bindings were added before the failure.
    /// </summary>
    private void SetCommandKeyBindings()
    {
        try
        {
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(ExposuresDocumentViewModel), Shortcut = ShellShortcut.Exposures });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(BalancesDocumentViewModel), Shortcut = ShellShortcut.Balances });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(PositionsDocumentViewModel), Shortcut = ShellShortcut.Positions });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(OrdersDocumentViewModel), Shortcut = ShellShortcut.Orders });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(AlgoManagerDocumentViewModel), Shortcut = ShellShortcut.Algos });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(Automations.AutomationsDocumentViewModel), Shortcut = ShellShortcut.Automations });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(DMAViewModel), Shortcut = ShellShortcut.Dma });
            // The new object() argument is never read; AddNewDmaFromHotKey and SelectOrCreateDma
            // use only the dock-context callback.
            KeyBindingInfos.Add(new KeyBindingInfo { Command = AddNewDmaHotkeyCommand, CommandParameter = new object(), Shortcut = ShellShortcut.NewDma });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = AddOrSelectDmaHotkeyCommand, CommandParameter = new object(), Shortcut = ShellShortcut.SelectOrCreateDma });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = OpenOrSelectTabHotkeyCommand, CommandParameter = typeof(WatchlistDocumentViewModel), Shortcut = ShellShortcut.Watchlist });
            // 1 and -1 are offsets handed to TabManager.CycleTab; any argument that is not a boxed
            // int makes CycleTab return without acting.
            KeyBindingInfos.Add(new KeyBindingInfo { Command = NextTabHotkeyCommand, CommandParameter = 1, Shortcut = ShellShortcut.NextTab });
            KeyBindingInfos.Add(new KeyBindingInfo { Command = PrevTabHotkeyCommand, CommandParameter = -1, Shortcut = ShellShortcut.PreviousTab });
            
            if (KeyFileManagerHotkeyCommand != null)
            {
                KeyBindingInfos.Add(new KeyBindingInfo { Command = KeyFileManagerHotkeyCommand, Shortcut = ShellShortcut.KeyFileManager });
            }
        }
        catch (Exception e)
        {
            //still allows app to load even if there is a keybinding issue
            GlobalServices.Logger.Error(e, nameof(SetCommandKeyBindings));
        }
    }

    /// <summary>
    /// Ignores c and resolves the dock context at the moment the hotkey fires, then opens a
    /// dashboard with no preset instrument or key.
    /// </summary>
    private Task AddNewDmaFromHotKey(object? c, Func<object?> getDockContext)
    {
        return AddNewDma(getDockContext());
    }

    /// <summary>
    /// If the shell's current document already contains a DMA tab, moves to the next DMA tab there
    /// instead of creating another; otherwise opens a new dashboard. Exceptions are logged and the
    /// logging task is returned in place of the result.
    /// </summary>
    private Task SelectOrCreateDma(object? c, Func<object?> getDockContext)
    {
        try
        {
            // The tab-type check and type-based cycling are called on the concrete TabManager, so
            // any other ITabManager makes this hotkey do nothing.
            if (_tabManager is not TabManager tabManager)
                return Task.CompletedTask;
            
            var windowDock = _shell.Document;
            
            if (tabManager.TabTypeExistsOnWindow(typeof(DMAViewModel), windowDock))
            {
                tabManager.CycleTab(typeof(DMAViewModel), windowDock);
                return Task.CompletedTask;
            }
            
            return AddNewDma(getDockContext());
        }
        catch (Exception e)
        {
            return GlobalServices.Logger.Error_UI(e, nameof(SelectOrCreateDma));
        }
    }

    /// <summary>
    /// Static because it only forwards to the view model captured when the command was created in
    /// the constructor.
    /// </summary>
    private static Task ManageKeyFile(LoadedExchangesViewModel loadedExchangesViewModel)
    {
        return loadedExchangesViewModel.ManageKeyFile();
    }

    /// <summary>
    /// Pushing HotKeysEnabled into the subject flips CanExecute on the four gated commands; for
    /// example, turning hotkeys off disables tab opening, DMA creation and key file management
    /// while next and previous tab keep working.
    /// </summary>
    private Task SubscribeToUISettings(UISettingsDTO uiSettingsDTO)
    {
        _shortcutsEnabled.OnNext(uiSettingsDTO.HotKeysEnabled);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only a Type argument is acted on; anything else returns silently. When the shell has a
    /// current document dock the tab is selected or created there, otherwise the overload without a
    /// dock is used.
    /// </summary>
    private void OpenOrSelectTab(object? requestedType)
    {
        try
        {
            if (requestedType is not Type type) return;

            if (_shell.Document != null)
            {
                _tabManager.SelectOrCreateTab(_shell.Document, type);
            }
            else
            {
                _tabManager.SelectOrCreateTab(type);
            }
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(OpenOrSelectTab));
        }
    }

    private void CycleTab(object? direction)
    {
        try
        {
            // The as-cast yields a value only for a boxed int: 1 gives offset 1, while a boxed
            // long or a string gives null and the method returns.
            int? directionValue = direction as int?;
            if (directionValue is not int offset) return;

            var windowDock = _shell.Document;

            // Offset-based cycling lives on the concrete TabManager, so any other ITabManager
            // leaves this a no-op.
            if (_tabManager is not TabManager tabManager) return;

            tabManager.CycleTab(offset, windowDock);
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(CycleTab));
        }
    }

    /// <summary>
    /// Opens a dashboard with no preset info. It returns quietly when no sidebar item holds the
    /// TradeViewModel, and has no catch, so exceptions from AddNewDashboard reach the caller.
    /// </summary>
    public async Task AddNewDma(object? dropContext)
    {
        var sideBar = _sideBarViewModels.FirstOrDefault(x => x.Content is TradeViewModel);

        if (sideBar == null)
        {
            return;
        }


        var tradeViewModel = (TradeViewModel) sideBar.Content;

        await tradeViewModel.AddNewDashboard(dropContext);
    }

    /// <summary>
    /// Checks run in order: exchange permission, instrument lookup, tradeable flag, then API key.
    /// Each failing check shows an explanatory dialog and stops before anything is created;
    /// unexpected exceptions are logged through Error_UI.
    /// </summary>
    public async Task AddNewDma(object? dropContext, string symbolSW, ExchangeName exchangeName, string apiKeyUniqueId)
    {
        try
        {
            if (!DesktopServices.Credentials.GetPermissionedCateredForExchanges().Contains(exchangeName))
            {
                await DesktopServices.WindowDialogService.ShowDialog($"Instrument Unavailable",
                    $"{exchangeName} is currently not supported.", "OK");
                return;
            }
            
            var instrumentViewModel = await DesktopServices.InstrumentsService.GetInstrumentViewModel(symbolSW, exchangeName);
            
            if (instrumentViewModel == null)
            {
                await DesktopServices.WindowDialogService.ShowDialog($"Instrument Unavailable",
                    $"{symbolSW} could not be found. {Environment.NewLine}{Environment.NewLine}It may no longer be listed on {exchangeName}.", "OK");
                return;
            }

            if (!instrumentViewModel.Instrument.SWInstrumentTradeable)
            {
                await DesktopServices.WindowDialogService.ShowDialog($"Instrument Unavailable",
                    $"{symbolSW} is currently not tradeable on {exchangeName}", "OK");
                return;
            }

            // With no key id supplied, the user is asked through TryGetAPIKeyForExchange; a false
            // result cancels, otherwise the returned key's UniqueId is used and stays null if no
            // key object came back.
            if (String.IsNullOrEmpty(apiKeyUniqueId))
            {
                var (result, apiKeyDTO) = await DMAViewModel.TryGetAPIKeyForExchange(exchangeName, null);
                if (result == false) return;

                apiKeyUniqueId = apiKeyDTO?.UniqueId;
            }

            // Unlike the grid overload, no LayoutId is set here.
            var dmaDashboardInfo = new Dashboards.DmaDashboardInfo
            {
                ExchangeName = exchangeName,
                SymbolSW = symbolSW,
                ApiKeyUniqueId = apiKeyUniqueId
            };

            var sideBarViewModel = _sideBarViewModels.FirstOrDefault(x => x.Content is TradeViewModel);

            if (sideBarViewModel == null)
            {
                return;
            }


            var tradeViewModel = (TradeViewModel)sideBarViewModel.Content;

            await tradeViewModel.AddNewDashboard(dropContext, dmaDashboardInfo);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(AddNewDma));
        }
    }

    /// <summary>
    /// Requires, in order, a Loaded account, a non-null exchange name, membership in
    /// GetPermissionedFullTradeExchanges (a different list from the catered-for list checked by the
    /// public overload) and a non-null grid context.
    /// </summary>
    private async Task AddNewDma((VirtualGrid.Avalonia.ViewModels.DataGrid.GridContext CurrentContext, ApiKeyWithExchangeViewModel vm) tuple)
    {
        try
        {
            if (tuple.vm.LoadStatus != SWExchangeLoadingStatus.Loaded)
            {
                // Default for any non-Loaded status not matched below. Error and
                // InstrumentLoadingFailed get the failure text, Connecting, LoadingInstrument and
                // Initial get the wait text, and every other status keeps this one.
                var statusMessage = "This account is not fully loaded.";
                if (tuple.vm.LoadStatus is SWExchangeLoadingStatus.Error or SWExchangeLoadingStatus.InstrumentLoadingFailed)
                {
                    statusMessage = $"This account has failed to load." +
                                    $"{Environment.NewLine}Please check the logs for more information.";
                }

                if (tuple.vm.LoadStatus is SWExchangeLoadingStatus.Connecting or SWExchangeLoadingStatus.LoadingInstrument or SWExchangeLoadingStatus.Initial)
                {
                    statusMessage = $"This account has not finished loading." +
                                    $"{Environment.NewLine}Please wait until the account is fully loaded.";
                }

                await DesktopServices.WindowDialogService.ShowDialog("Account Not Fully Loaded",
                    statusMessage, "OK");
                return;
            }

            if (tuple.vm.ExchangeName == null)
            {
                await GlobalServices.Logger.Warn("Could not create new DMA as Exchange name is null");
                return;
            }

            var permissionedFullTradeExchanges = DesktopServices.Credentials.GetPermissionedFullTradeExchanges();
            
            if (permissionedFullTradeExchanges.Contains(tuple.vm.ExchangeName.Value) == false)
            {
                await DesktopServices.WindowDialogService.ShowDialog($"Not supported", $"Trading on {tuple.vm.ExchangeName} is not supported.{Environment.NewLine}Consider adding a feature request.", "OK");
                return;
            }

            // Returns without a dialog, unlike the earlier checks.
            if (tuple.CurrentContext == null) return;

            // Each call gets a new Guid as its LayoutId.
            var dmaDashboardInfo = new Dashboards.DmaDashboardInfo
            {
                ExchangeName = tuple.vm.ExchangeName.Value,
                ApiKeyUniqueId = tuple.vm.UniqueId,
                LayoutId = Guid.NewGuid()
            };

            // Only a MainViewModel or RootDock window context is passed on as the dock context;
            // any other value, including null, becomes null.
            object? dockContext = tuple.CurrentContext.WindowContext switch
            {
                MainViewModel mainViewModel => mainViewModel,
                RootDock x => x,
                _ => null
            };

            var sideBarItemViewModel = _sideBarViewModels.FirstOrDefault(x => x.Content is TradeViewModel);

            if (sideBarItemViewModel == null)
            {
                return;
            }

            var tradeViewModel = (TradeViewModel)sideBarItemViewModel.Content;
            
            await tradeViewModel.AddNewDashboard(dockContext, dmaDashboardInfo);

        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error_UI(exception, nameof(AddNewDma)); 
        }
    }

    /// <summary>
    /// Bound to the toast service's SettingsRequested event in the constructor and unbound in
    /// Dispose; async void because event handlers must return void.
    /// </summary>
    private async void ToastServiceOnSettingsRequested(object? sender, EventArgs e)
    {
        await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.ToastNotifications);
    }
    
    /// <summary>
    /// The settings subscription is removed before the subject is disposed, so a later settings
    /// change does not call OnNext on a disposed BehaviorSubject, which throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _toastService.SettingsRequested -= ToastServiceOnSettingsRequested;
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Remove, SubscribeToUISettings);
        _shortcutsEnabled.Dispose();
        _sideBarViewModels.Clear();
        KeyBindingInfos.Clear();
    }
}

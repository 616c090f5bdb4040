/*
 * Backs one row of the API-key grid, where a row is either a single key or a group of keys, and
 * offers load, unload, reload, edit, view and diagnostic actions on the grid's selection. The
 * constructor ties each command's enabled state to the row's loading-status stream. SetServices
 * must then supply the managers and the owning grid before a command or menu item runs, because
 * the selection is read from that grid. A selection is turned into a list of ApiKeyDTO: for a
 * single non-group row it is this row's own key, and otherwise it is the descendant keys after a
 * check against running algos. That list is then unloaded through Subway or loaded through
 * KeyLoaderHelper. Command and menu handlers catch their exceptions and log them through the UI
 * logger rather than passing them to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI.Binding.Observables;
using ReactiveUI;
using MITEVEX.ViewModels;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;
using VirtualGrid.Common.Rows;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;

[AdaptModel(typeof(ApiKeyWithExchange))]
[RowKeyProperty(nameof(UniqueId))]
[RowChildrenProperty(nameof(ExchangeName), toArray: true)]
[CoreModel(typeof(ApiKeyExcludingPublicAndSecret), nameof(ApiKey))]
[ProjectionRoot(typeof(ApiKeyWithExchange))]
public sealed partial class ApiKeyWithExchangeViewModel : VirtualizedRowViewModel<ApiKeyWithExchange, string>, IMenuItemsProvider
{
    /// <summary>
    /// True while the row's status is Loaded, Loading or TimedOut. The Unload and Reload menu
    /// commands share it, so both are disabled for an Unloaded row.
    /// </summary>
    private IObservable<bool> _canUnloadReload;
    
    /// <summary>
    /// Starts as null and is only set by SetServices. Until then, any read of the selection throws,
    /// and the surrounding catch blocks log that exception.
    /// </summary>
    private DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> _dataGridViewModel = null!;

    public ApiKeyWithExchangeViewModel()
    {
        // ObserveLoadUnload is called for each command, so every command gets its own subscription
        // to the status stream instead of sharing one.
        _canUnloadReload = ObserveLoadUnload().Select(static status =>
            status is SWExchangeLoadingStatus.Loaded 
                or SWExchangeLoadingStatus.Loading 
                or SWExchangeLoadingStatus.TimedOut);

        ShowLoadErrorMessageCommand = ReactiveCommand.CreateFromTask(ShowExchangeLoadFeedback);

        // Acts as a toggle on this row's status. Unloaded loads the selection, while Loaded,
        // Loading or TimedOut unloads it. Any other status matches no case and does nothing.
        LoadCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // The selection is copied when the command runs, so changes to the grid selection
                // during the awaits do not affect this call.
                var selection = _dataGridViewModel.SelectedRows.ToList();
                switch (LoadUnload)
                {
                    case SWExchangeLoadingStatus.Unloaded:
                        await Load(selection);
                        break;
                    case SWExchangeLoadingStatus.Loaded:
                    case SWExchangeLoadingStatus.Loading:
                    case SWExchangeLoadingStatus.TimedOut:
                        await Unload(selection);
                        break;
                }
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }, ObserveLoadUnload().Select(x => x is SWExchangeLoadingStatus.Loading or SWExchangeLoadingStatus.Loaded
                                           or SWExchangeLoadingStatus.TimedOut or SWExchangeLoadingStatus.Unloaded));

        // Editing is allowed only while the row is Unloaded, so a key is never changed while it is
        // in use.
        EditCommand = ReactiveCommand.CreateFromTask(DoEditAsyncCommand, canExecute: ObserveLoadUnload()
            .Select(x => x == SWExchangeLoadingStatus.Unloaded));
    }


    /// <summary>
    /// Builds the context menu from the selection taken at the moment the menu is built. The
    /// commands act on that captured list even if the grid selection changes while the menu is
    /// open.
    /// </summary>
    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
    {
        try
        {
            IEnumerable<IMenuItemViewModel> menuItems = [];

            var selection = _dataGridViewModel.SelectedRows.ToList();
            // An empty selection gives an empty menu, with no Unload or Reload entries.
            if (selection.Count == 0) return menuItems;

            menuItems = menuItems.Append(new MenuItemViewModel
            {
                Header = "Unload",
                IconResourceName = "iconUnload",
                Command = ReactiveCommand.CreateFromTask(async () =>
                {
                    try
                    {
                        await Unload(selection);
                    }
                    catch (Exception ex)
                    {
                        await GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
                    }
                }, _canUnloadReload)
            });
            menuItems = menuItems.Append(new MenuItemViewModel
            {
                Header = "Reload",
                IconResourceName = "iconReload",
                Command = ReactiveCommand.CreateFromTask(async () =>
                {
                    try
                    {
                        // Reload validates the descendant keys against running algos first. It
                        // then unloads and loads the same list in that order, and stops silently
                        // when validation returns null.
                        var apiKeys = await GetValidatedApiKeysAsync(selection);
                        if (apiKeys is null) return;
                        await Unload(apiKeys);
                        await LoadKeysWithBuilderCodeCheck(apiKeys);
                    }
                    catch (Exception ex)
                    {
                        await GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
                    }
                }, _canUnloadReload)
            });

            // The per-key entries need exactly one non-group row, because each of them reads this
            // view model's own Row.
            if (selection.Count == 1 && !selection.Single().IsGroup)
            {
                menuItems = menuItems.Append(MenuItemViewModel.Separator);
                menuItems = menuItems.Append(new MenuItemViewModel
                {
                    Header = "View Key",
                    IconResourceName = "iconViewKey",
                    Command = ReactiveCommand.CreateFromTask(ViewKey)
                });
                // The Trade DMA entry appears only when SetServices received a trade requester.
                // Its parameter pairs the grid context with this row.
                if (CanRequestToTrade is not null)
                {
                    menuItems = menuItems.Append(new MenuItemViewModel
                    {
                        Header = "Trade DMA",
                        IconResourceName = "iconDmaOutline",
                        Command = CanRequestToTrade.RequestInstrumentCommand,
                        CommandParameter = (gridContext, this)
                    });
                }

                menuItems = menuItems.Append(new MenuItemViewModel
                {
                    Header = "Rest Request Details",
                    IconResourceName = "iconRestRequest",
                    Command = ReactiveCommand.CreateFromTask(ShowRestRequestDetails)
                });

                // Load feedback is offered only after a load has been attempted, meaning any
                // status other than Unloaded.
                if (LoadUnload != SWExchangeLoadingStatus.Unloaded)
                {
                    menuItems = menuItems.Append(MenuItemViewModel.Separator);
                    menuItems = menuItems.Append(new MenuItemViewModel
                    {
                        Header = "Load Feedback",
                        IconResourceName = "iconMegaphoneOutline",
                        Command = ShowLoadErrorMessageCommand
                    });
                }
            }

            return menuItems;
        }
        catch (Exception e)
        {
            // Any failure while building the menu is logged and yields an empty menu rather than a
            // partial one.
            GlobalServices.Logger.Error_UI(e, nameof(BuildMenuItems));
        }

        return [];
    }
    
    private async Task DoEditAsyncCommand()
    {
        try
        {
            // If any required service is missing, the edit is skipped without a message. The
            // preload service is passed as the builder argument of DoEditAsync.
            if (AlgoManager is null || KeyFileManager is null || ApiKeyPreLoadService is null) return;
            await DoEditAsync(null, OverlayDialogService, Row, KeyFileManager, ApiKeyPreLoadService, AlgoManager);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(DoEditAsyncCommand));
        }
    }

    /// <summary>
    /// Handles the editing of an API key, if editableKey is null the editableKey will be determined from the keyToEdit
    /// </summary>
    public static async Task DoEditAsync(ApiKeyViewModel? editableKey, 
        IOverlayDialogService overlayDialogService,
        ApiKeyWithExchange keyToEdit, IKeyFileManager keyFileManager, IBranTheBuilder branTheBuilder, 
        IExecutionAlgoManager algoManager)
    {
        try
        {
            // When the caller passes an existing view model, that one is used. Otherwise a fresh
            // one is built from the key file's current DTO.
            if (editableKey == null)
            {
                editableKey = CreateViewModelForEditing(keyToEdit, keyFileManager, branTheBuilder, algoManager);
            }
 
            // The key file is written only when the dialog returns Yes. Cancel or No leaves it
            // unchanged.
            if (await Show(overlayDialogService, string.Empty, editableKey, "Save") != DialogResult.Yes) return;
            await editableKey.UpdateInKeyFile();
        }
        catch (Exception ex)
        {
            // A failure in the logger itself is swallowed, so DoEditAsync does not throw to its
            // caller.
            try
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(DoEditAsync));
            }
            catch (Exception)
            {
                // ignored
            }
        }
        finally
        {
            // The view model is disposed whether it was created here or passed in, so a caller
            // must not reuse one it handed over.
            editableKey?.Dispose();
        }
    }
 
    private static ApiKeyViewModel CreateViewModelForEditing(ApiKeyWithExchange keyToEdit, IKeyFileManager keyFileManager, IBranTheBuilder branTheBuilder,
        IExecutionAlgoManager algoManager)
    {
        // Throws when any manager or desktop service is missing. DoEditAsync catches and logs
        // this.
        if (keyFileManager is null || algoManager is null || DesktopServices.Subway is null || DesktopServices.Credentials is null)
            throw new InvalidOperationException($"Cannot clone viewmodel. Instance represents aggregated data and not an actual model.");

        // SingleOrDefault throws if two DTOs share the UniqueId, and yields null if none match.
        // Both cases end in an exception that DoEditAsync logs.
        var currentDto = keyFileManager.GetApiKeyFullDTOs().SingleOrDefault(x => x.UniqueId == keyToEdit.UniqueId);
        if (currentDto is null) throw new Exception("Could not get a new DTO for this key");
        return new ApiKeyViewModel(currentDto, keyFileManager, branTheBuilder, algoManager);
    }

    /// <summary>
    /// Gets the API keys of the descendant rows of the selection and checks them
    /// against the running algos.
    /// Returns null when the unload/reload is blocked by running algos or the services are missing.
    /// </summary>
    private async Task<List<ApiKeyDTO>?> GetValidatedApiKeysAsync(List<RowPresentation<ApiKeyWithExchange, string>> selection)
    {
        // Shows a warning and returns null if the algo or automation manager is missing, so
        // callers stop before touching any key.
        if (AlgoManager is null || AutomationManager is null)
        {
            await DesktopServices.WindowDialogService!.ShowDialog("Warning", "Cannot action account(s)", "OK");
            return null;
        }

        // Expands group rows into their descendant rows, so a selected group acts on every key
        // beneath it.
        var childItemsResult = await selection.GetChildItemsForAction(_dataGridViewModel.Grid.GetDescendantRows);

        // Rows without a key are dropped. Cast throws if any remaining key is not an ApiKeyDTO,
        // and the caller's catch block logs that.
        var apiKeys = childItemsResult.childItems
            .Where(x => x?.ApiKey is not null)
            .Select(x => x!.ApiKey!)
            .Cast<ApiKeyDTO>()
            .ToList();

        // When running algos block the action, the manager's message is shown and null is
        // returned, so nothing is unloaded or reloaded.
        if (!AlgoManager.CanUnloadOrReloadKeysBecauseOfRunningAlgos(apiKeys, out var message))
        {
            await DesktopServices.WindowDialogService!.ShowDialog("Warning", message, "OK");
            return null;
        }

        return apiKeys;
    }

    /// <summary>
    /// Gets the ApiKeyDTOs either of the current row or of the validated selection
    /// </summary>
    private async Task<List<ApiKeyDTO>> GetKeysFromRowPresentations(List<RowPresentation<ApiKeyWithExchange, string>> selection)
    {
        // A single non-group selection uses this row's own key and skips the running-algo check.
        // Groups and multiple rows go through GetValidatedApiKeysAsync.
        if (selection.Count == 1 && !selection.Single().IsGroup)
        {
            if (Row?.ApiKey is null) return [];
            return [Row.ApiKey];
        }
        // A blocked or failed validation becomes an empty list, so the later load or unload loops
        // over nothing.
        return await GetValidatedApiKeysAsync(selection) ?? [];
    }

    private async Task LoadKeysWithBuilderCodeCheck(List<ApiKeyDTO> apiKeys)
    {
        // Loading needs both services. Without them a warning is shown and no key is loaded.
        if (ApiKeyPreLoadService is null || KeyFileManager is null)
        {
            await DesktopServices.WindowDialogService!.ShowDialog("Warning", "Cannot load account(s)", "OK");
            return;
        }

        await KeyLoaderHelper.LoadKeysWithChecks(apiKeys, ApiKeyPreLoadService, KeyFileManager);
    }

    private async Task Load(List<RowPresentation<ApiKeyWithExchange, string>> selection)
    {
        try
        {
            var apiKeys = await GetKeysFromRowPresentations(selection);
            // This is checked after the awaited key lookup, so the load is skipped if this row's
            // status left Unloaded in the meantime.
            if (LoadUnload != SWExchangeLoadingStatus.Unloaded) return;
            await LoadKeysWithBuilderCodeCheck(apiKeys);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(Load));
        }
    }

    /// <summary>
    /// Resolves the selection to keys and unloads them only after CanUnloadKeysWithShowMessage
    /// agrees. That method shows its own message when it refuses.
    /// </summary>
    private async Task Unload(List<RowPresentation<ApiKeyWithExchange, string>> selection)
    {
        try
        {
            if (AlgoManager is null || AutomationManager is null)
            {
                await DesktopServices.WindowDialogService!.ShowDialog("Warning", "Cannot unload account(s)", "OK");
                return;
            }
            var toUnload = await GetKeysFromRowPresentations(selection);
            if (!await ApiKeyWithExchangeSource.CanUnloadKeysWithShowMessage(toUnload, AlgoManager,
                    AutomationManager)) return;
            // This overload resolution picks the List<ApiKeyDTO> overload, which does the actual
            // unloading.
            await Unload(toUnload);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(Unload));
        }
    }

    private async Task Unload(List<ApiKeyDTO> apiKeys)
    {
        try
        {
            if (AlgoManager is null || AutomationManager is null)
            {
                await DesktopServices.WindowDialogService!.ShowDialog("Warning", "Cannot unload account(s)", "OK");
                return;
            }

            // This reads this row's status, not the status of each key. It is read once before
            // the loop, so every key is unloaded when the row was Loaded, Loading or TimedOut.
            var rowCanUnload = LoadUnload is SWExchangeLoadingStatus.Loaded or SWExchangeLoadingStatus.Loading 
                or SWExchangeLoadingStatus.TimedOut;
            // Keys are unloaded one after another. An exception stops the remaining keys and is
            // logged below.
            foreach (var apiKey in apiKeys)
            {
                if (rowCanUnload)
                {
                    await DesktopServices.Subway!.UnloadKey(apiKey);
                }
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(Unload));
        }
    }

    private async Task ViewKey()
    {
        try
        {
            // Only a full DTO on a non-group row can be shown. Any other case returns without a
            // message.
            if (IsGroup || Row?.ApiKey is not ApiKeyFullDTO apiKey || KeyFileManager is null ||
                AlgoManager is null || ApiKeyPreLoadService is null) return;

            // The read-only view model is shown in a window dialog and disposed once that dialog
            // has closed.
            var keyVM = new ApiKeyViewModel(apiKey, KeyFileManager, ApiKeyPreLoadService, AlgoManager,
                isReadOnly: true);

            await DesktopServices.WindowDialogService!.ShowDialog("View Key", keyVM, "OK");
            keyVM.Dispose();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(ViewKey));
        }
    }

    private async Task ShowRestRequestDetails()
    {
        try
        {
            if (IsGroup || Row?.ApiKey is not ApiKeyFullDTO || KeyFileManager is null ||
                AlgoManager is null || this.JsonErrors == null) return;

            // An empty id is used when UniqueId is null. If no exchange is found, a not-loaded
            // notice is shown instead of the details.
            if (DesktopServices.Subway!.TryGetSWExchange(UniqueId ?? "", out var exchange) is false || exchange is null)
            {
                await DesktopServices.WindowDialogService!.ShowDialog("Account Not Fully Loaded", 
                    "This account has not finished loading." + Environment.NewLine + "Please wait until the account is fully loaded.", "OK");
                return;
            }

            // The using declaration disposes the details view model when the method exits, after
            // the dialog has closed.
            using var restRequestDetails = new RestRequestDetailsViewModel(exchange, this.JsonErrors);

            await DesktopServices.WindowDialogService!.ShowDialog("Account Detail", restRequestDetails,
                new DialogSize(1000, 1000));
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(ShowRestRequestDetails));
        }
    }

    private async Task ShowExchangeLoadFeedback()
    {
        try
        {
            if (IsGroup || Row?.ApiKey is not ApiKeyFullDTO || KeyFileManager is null || AlgoManager is null) return;

            // The Boolean result is ignored, and a null exchange alone decides the not-loaded
            // path.
            DesktopServices.Subway!.TryGetSWExchange(UniqueId ?? "", out var exchange );
            if (exchange is null)
            {
                await DesktopServices.WindowDialogService!.ShowDialog("Account Not Fully Loaded", 
                    "This account has not finished loading." + Environment.NewLine + "Please wait until the account is fully loaded.", "OK");
                return;
            }

            // Joins every initialization error onto its own line. For example, two errors give two
            // lines, and no errors give an empty string.
            var content = string.Join(Environment.NewLine, exchange.GetAccountInitializationErrors());

            // Blank content is replaced by a placeholder. Content containing the exact,
            // case-sensitive text "builder code" gets a reload hint appended after a blank line.
            if (string.IsNullOrWhiteSpace(content)) content = "No feedback available";
            else if (content.Contains("builder code"))
            {
                content += $"{Environment.NewLine}{Environment.NewLine}Please reload the account to sign the builder code.";
            }
            await DesktopServices.WindowDialogService!.ShowDialog("Account Load Feedback", content, "OK");
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(ShowExchangeLoadFeedback));
        }
    }

    // Show messages inside UI and fall back to WindowDlg when no overlay dialog service is available
    private static async Task<DialogResult> Show(IOverlayDialogService? overlayDialogService,
        string title, object content, string yesText, string? noText = null, string cancelText = "Cancel")
    {
        // The overlay service returns its result directly. Otherwise the same texts go into a
        // window dialog configuration, with No omitted when noText is null.
        if (overlayDialogService is not null)
        {
            return await overlayDialogService.ShowMessage(title, content, yesText, noText, cancelText); 
        }
        
        var windowDialogService = DesktopServices.WindowDialogService!;
        var windowDialogConfig = new WindowDialogConfig
        {
            Title = title,
            Content = content,
            YesText = yesText,
            NoText = noText,
            CancelText = cancelText
        };
        return await windowDialogService.ShowDialog(windowDialogConfig);
    }

    /// <summary>
    /// Must run before any command, menu or edit path. The overlay service and the trade requester
    /// are optional: without the overlay, edit dialogs open as window dialogs, and without the
    /// trade requester, Trade DMA is hidden.
    /// </summary>
    public void SetServices(IKeyFileManager keyFileManager, IExecutionAlgoManager algoManager, IAutomationManager automationManager,
        IApiKeyPreLoadService apiKeyPreLoadService, IJsonErrors jsonErrors, 
        DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> dataGrid, IOverlayDialogService? overlayDialogService = null,
        ICanRequestToTrade? canRequestToTrade = null)
    {
        KeyFileManager = keyFileManager;
        ApiKeyPreLoadService = apiKeyPreLoadService;
        AlgoManager = algoManager;
        AutomationManager = automationManager;
        JsonErrors = jsonErrors;
        _dataGridViewModel = dataGrid;
        OverlayDialogService = overlayDialogService;
        CanRequestToTrade = canRequestToTrade;
    }

    public ICommand ShowLoadErrorMessageCommand { get; }

    public ICommand LoadCommand { get; }

    public ICommand EditCommand { get; }

    public IKeyFileManager? KeyFileManager { get; private set; }

    public IApiKeyPreLoadService? ApiKeyPreLoadService { get; private set; }

    public IJsonErrors? JsonErrors { get; private set; }

    public IExecutionAlgoManager? AlgoManager { get; private set; }

    public IAutomationManager? AutomationManager { get; private set; }

    public IOverlayDialogService? OverlayDialogService { get; private set; }

    public ICanRequestToTrade? CanRequestToTrade { get; private set; }
}

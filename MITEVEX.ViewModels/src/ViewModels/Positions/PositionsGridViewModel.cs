/*
 * Drives a positions grid: it builds a filtered, exportable data grid over position DTOs, and
 * supplies context menus that close selected, long, short or all positions at market or through an
 * execution algo. A menu click runs a command that calls a deferred position getter, groups the
 * positions by account, and builds trade actions against each account's loaded exchange. Those
 * actions are then either shown in a confirmation dialog and executed here, or wrapped as
 * automation actions in an add-automation dialog. The close-percentage editor is one shared
 * instance that every close command reads when it runs. The constructor only builds the grid;
 * InitializeAsync connects data and starts auto-save, and StopAsync disposes both.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Input;
using DynamicData;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Enums;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using PositionUtils = MITEVEX.Utilities.PositionUtilities.PositionUtils;
using ConstructAlgoParametersForClosingPositionResult = MITEVEX.Utilities.PositionUtilities.ConstructAlgoParametersForClosingPositionResult;
using CreateCloseWithAlgoActionsResult = MITEVEX.Utilities.PositionUtilities.CreateCloseWithAlgoActionsResult;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Positions;

[DataContract]
public sealed partial class PositionsGridViewModel : GridViewModelBase, IDockableContent, ICanRequestToTrade
{
    #region Serialization
    /// <summary>
    /// Key under which the grid layout is loaded and auto-saved in InitializeAsync. It defaults to
    /// a new Guid for each instance, and deserialization overwrites it, so a restored pane points
    /// back to the configuration saved under the same id.
    /// </summary>
    [DataMember(IsRequired = true)] public Guid TableConfigId { get; set; } = Guid.NewGuid();
    #endregion Serialization

    /// <summary>
    /// Supplies the Cache that the grid connects to in InitializeAsync, and is handed to the header
    /// view model in the constructor.
    /// </summary>
    private readonly PositionsDTOSource _provider;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    /// <summary>
    /// Used both when market-close actions are built and when each action is resized into concrete
    /// orders in PlaceOrders.
    /// </summary>
    private readonly ITheCurrencyConverter _currencyConverter;
    /// <summary>
    /// Receives order feedback only on the error path of PlaceOrders.
    /// </summary>
    private readonly ISWFunnel _swFunnel;
    /// <summary>
    /// Builds algo parameters for TWAP and AdaptiveChase closes, and instantiates the session algos
    /// that CreateAndStartAlgo starts.
    /// </summary>
    private readonly IExecutionAlgoHelper _executionAlgoHelper;
    /// <summary>
    /// Passed to every AddEditAutomationViewModel this class opens when closes are routed through
    /// automation.
    /// </summary>
    private readonly  UIAutomationRepresentationSource _automationSource;
    /// <summary>
    /// Set in InitializeAsync and disposed in StopAsync; it stays null until InitializeAsync runs,
    /// which is why StopAsync uses a null-conditional call.
    /// </summary>
    private IDisposable? _autoSaveDisposable;

    /// <summary>
    /// One instance is shared by every close submenu this class builds, and is shown as each
    /// submenu's custom header. Both close commands read its value when they execute, not when the
    /// menu is built, so the percentage in effect is whatever the user set just before clicking.
    /// </summary>
    private readonly PercentageOfPositionToCloseViewModel _percentageOfPositionToClose = new();
    public const string Header = "Positions";
    public const string IconKey = "iconPositions";

    /// <summary>
    /// Only assembles the grid pipeline and the header. No data flows until InitializeAsync
    /// connects the grid to the provider's cache.
    /// </summary>
    public PositionsGridViewModel(PositionsDTOSource dtoSource, DataGridConfigurationManager dataGridConfigurationManager, ITheCurrencyConverter currencyConverter, ISWFunnel swFunnel, IExecutionAlgoHelper executionAlgoHelper, ApiKeyWithExchangeSource apiKeyWithExchangeSource, IClassificationHelper classificationHelper, UIAutomationRepresentationSource automationSource)
    {
        _provider = dtoSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _currencyConverter = currencyConverter;
        _swFunnel = swFunnel;
        _executionAlgoHelper = executionAlgoHelper;
        _automationSource = automationSource;
                    // Rows whose IsNonZero is false are filtered out before any other filter
                    // applies.
                    DataGrid = SWPositionGridMetadata.CreateDataGrid()
            .ConfigureRow(ConfigureRow)
            .WithPrefilter(x => x.IsNonZero())
            .WithAccountsFilter(apiKeyWithExchangeSource, x => x.ApiKeyUniqueId)
            .WithCoinFilter(x => x.SWDisplayBaseCurrency, x => x.BaseCurrency, x => classificationHelper.GetCoinClassification(x.BaseCurrency ?? string.Empty), x => x.CurrentValueUserCurrency, "Base Currency")
            .WithSideFilter(x => MapBuySellToSide(x.QuantityExchange), "Side")
            .WithExpiryFilter(x => x.ExpiryDateTime, "Expiry")
            .WithLiquidationFilter(x => x.AbsoluteLiquidationPercentageFromMark)
              .WithColumnChooser()    
                  .WithExportableColumns(
                [
                    SWPositionGridMetadata.Columns.Exchange,
                    SWPositionGridMetadata.Columns.Site,
                    SWPositionGridMetadata.Columns.AccountName,
                    SWPositionGridMetadata.Columns.Type,
                    SWPositionGridMetadata.Columns.Side,
                    SWPositionGridMetadata.Columns.BuySell,
                    SWPositionGridMetadata.Columns.SymbolSW,
                    SWPositionGridMetadata.Columns.SymbolExchange,
                    SWPositionGridMetadata.Columns.EntryQuantityInCurrentUserCurrency,
                    SWPositionGridMetadata.Columns.CurrentValueUserCurrency,
                    SWPositionGridMetadata.Columns.EntryPriceQuoteCurrency,
                    SWPositionGridMetadata.Columns.MarkPriceQuoteCurrency,
                    SWPositionGridMetadata.Columns.Leverage,
                    SWPositionGridMetadata.Columns.LiquidationPriceQuoteCurrency,
                    SWPositionGridMetadata.Columns.LiquidationPercentageFromMark,
                    SWPositionGridMetadata.Columns.MarginMode,
                    SWPositionGridMetadata.Columns.ExpiryDateTime,
                    SWPositionGridMetadata.Columns.Delta,
                    SWPositionGridMetadata.Columns.Multiplier,
                    SWPositionGridMetadata.Columns.QuantityExchangeUnit,
                    SWPositionGridMetadata.Columns.QuantityExchange,
                    SWPositionGridMetadata.Columns.EntryQuantityBaseCurrency,
                    SWPositionGridMetadata.Columns.EntryQuantityQuoteCurrency,
                    SWPositionGridMetadata.Columns.ExposureUserCurrency,
                    SWPositionGridMetadata.Columns.ExposureBaseCurrency,
                    SWPositionGridMetadata.Columns.ExposureQuoteCurrency,
                    SWPositionGridMetadata.Columns.LastPriceQuoteCurrency,
                    SWPositionGridMetadata.Columns.UnrealisedPnLUserCurrency,
                    SWPositionGridMetadata.Columns.UnrealisedPnLBaseCurrency,
                    SWPositionGridMetadata.Columns.UnrealisedPnLQuoteCurrency,
                    SWPositionGridMetadata.Columns.UnrealisedPnLSettlementCurrency,
                    SWPositionGridMetadata.Columns.RealisedPnLUserCurrency,
                    SWPositionGridMetadata.Columns.RealisedPnLBaseCurrency,
                    SWPositionGridMetadata.Columns.RealisedPnLQuoteCurrency,
                    SWPositionGridMetadata.Columns.RealisedPnLSettlementCurrency,
                    SWPositionGridMetadata.Columns.TotalPnLUserCurrency,
                    SWPositionGridMetadata.Columns.TotalPnLBaseCurrency,
                    SWPositionGridMetadata.Columns.TotalPnLQuoteCurrency,
                    SWPositionGridMetadata.Columns.TotalPnLSettlementCurrency,
                    SWPositionGridMetadata.Columns.MarginInitialUserCurrency,
                    SWPositionGridMetadata.Columns.MarginInitialBaseCurrency,
                    SWPositionGridMetadata.Columns.MarginInitialQuoteCurrency,
                    SWPositionGridMetadata.Columns.MarginInitialSettlementCurrency,
                    SWPositionGridMetadata.Columns.MarginMaintenanceUserCurrency,
                    SWPositionGridMetadata.Columns.MarginMaintenanceBaseCurrency,
                    SWPositionGridMetadata.Columns.MarginMaintenanceQuoteCurrency,
                    SWPositionGridMetadata.Columns.MarginMaintenanceSettlementCurrency,
                    SWPositionGridMetadata.Columns.MarginTotalUserCurrency,
                    SWPositionGridMetadata.Columns.MarginTotalBaseCurrency,
                    SWPositionGridMetadata.Columns.MarginTotalQuoteCurrency,
                    SWPositionGridMetadata.Columns.MarginTotalSettlementCurrency,
                    SWPositionGridMetadata.Columns.UserCurrency,
                    SWPositionGridMetadata.Columns.BaseCurrency,
                    SWPositionGridMetadata.Columns.QuoteCurrency,
                    SWPositionGridMetadata.Columns.SettlementCurrency,
                    SWPositionGridMetadata.Columns.ROMSW,
                    SWPositionGridMetadata.Columns.RON,
                    SWPositionGridMetadata.Columns.ROIExchange
                ])
            .WithCsvExportDialog(GetExportPathAsync);

        // The header receives both the data source and this view model, so it can read positions
        // and reach back into this grid.
        DataGrid.HeaderContent = new PositionsTableHeaderViewModel(_provider, this);
    }

    /// <summary>
    /// The sign of the exchange quantity alone picks the side: -2.5 maps to S, while 0 and 3 map to
    /// L. The return type is nullable, but this method always returns a value.
    /// </summary>
    private static PositionSide? MapBuySellToSide(decimal quantityExchange) =>
        quantityExchange >= 0m ? PositionSide.L : PositionSide.S;

    /// <summary>
    /// Each row view model the grid creates gets a reference to this view model through
    /// SetServices.
    /// </summary>
    private void ConfigureRow(SWPositionDTOViewModel x) => x.SetServices(this);

    /// <summary>
    /// Exposes the same typed grid to the base class, so base behaviour and this class act on one
    /// instance.
    /// </summary>
    protected override DataGridViewModel DataGridBase => DataGrid;
    public DataGridViewModel<SWPositionDTO, int, SWPositionDTOViewModel> DataGrid { get; }

    #region ContextMenus
    /// <summary>
    /// Reads the trading-defaults clone once, so all four submenus share one snapshot of the algo
    /// templates. Templates changed later appear only when the menu is built again. useAutomation
    /// is captured into every command and decides whether actions run now or go into an automation
    /// dialog.
    /// </summary>
    public List<IMenuItemViewModel> BuildClosePositionsMenuItems(bool useAutomation)
    {
        var settingsClosePositionsAlgoParams = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams;
        return new List<IMenuItemViewModel>
        {
            CreateClosePositionsMenuItem("Selected", GetSelectedPositions, settingsClosePositionsAlgoParams, useAutomation), 
            CreateClosePositionsMenuItem("Longs", GetLongPositions,  settingsClosePositionsAlgoParams, useAutomation),
            CreateClosePositionsMenuItem("Shorts", GetShortPositions, settingsClosePositionsAlgoParams, useAutomation),
            CreateClosePositionsMenuItem("All", GetAllPositions, settingsClosePositionsAlgoParams, useAutomation)
        };
    }
    

    /// <summary>
    /// Builds one submenu in a fixed order: the percentage editor, Market, one entry per algo
    /// template, a separator, then Manage Algo Templates. getPositionsMethod is stored rather than
    /// called, so the positions are collected at click time.
    /// </summary>
    public IMenuItemViewModel CreateClosePositionsMenuItem(string header, Func<Task<List<SWPositionDTO>>> getPositionsMethod, Dictionary<Guid, ClosePositionWithAlgoConfiguration> settingsClosePositionsAlgoParams, bool useAutomation, string? icon = null)
    {
        var menuItem = new MenuItemViewModel
        {
            Header = header,
            IconResourceName = icon,
            MenuItems = new List<IMenuItemViewModel>()
        };
        // HasCustomHead marks this entry's header as a view model rendered as a control, rather
        // than as text.
        menuItem.MenuItems.Add(new MenuItemViewModel { Header = _percentageOfPositionToClose, HasCustomHead = true });
        // The command parameter carries the position getter and the automation flag as a tuple,
        // which ClosePositionsAtMarket unpacks as Item1 and Item2.
        menuItem.MenuItems.Add(new MenuItemViewModel
        {
            Header = "Market",
            Command = ReactiveCommand.CreateFromTask<ValueTuple<Func<Task<List<SWPositionDTO>>>, bool>>(ClosePositionsAtMarket),
            CommandParameter = (getPositionsMethod, useAutomation)
        });
        menuItem.MenuItems.AddRange(BuildAlgoMenuItemsFromUserSettings(getPositionsMethod, settingsClosePositionsAlgoParams, useAutomation));
        menuItem.MenuItems.Add(MenuItemViewModel.Separator);
        menuItem.MenuItems.Add(new MenuItemViewModel
        {
            Header = "Manage Algo Templates",
             Command = ReactiveCommand.CreateFromTask(ShowUserSettings),
            IconResourceName = "CogOutline"
        });

        return menuItem;
    }

    /// <summary>
    /// Produces one menu item per template, in dictionary enumeration order, labelled with
    /// DisplayName. The dictionary key is not used. An InvalidOperationException during the loop is
    /// logged and yields an empty list, so the submenu still shows Market and Manage Algo
    /// Templates.
    /// </summary>
    private List<MenuItemViewModel> BuildAlgoMenuItemsFromUserSettings(Func<Task<List<SWPositionDTO>>> getPositionsMethod, Dictionary<Guid, ClosePositionWithAlgoConfiguration> settingsClosePositionsAlgoParams, bool useAutomation)
    {
        try
        {
            List<MenuItemViewModel> menuItems = [];
            foreach (var algoSetting in settingsClosePositionsAlgoParams)
            {
                // A fresh tuple is built on each pass, so each item's parameter holds its own
                // template. ClosePositionsWithAlgo reads these values as Item1, Item2 and Item3.
                var param = (getPositionsMethod, algoSetting.Value, useAutomation);
                var menuItem = new MenuItemViewModel
                {
                    Header = algoSetting.Value.DisplayName,
                    Command = ReactiveCommand.CreateFromTask<ValueTuple<Func<Task<List<SWPositionDTO>>>, ClosePositionWithAlgoConfiguration, bool>>(ClosePositionsWithAlgo),
                    CommandParameter = param
                };
                menuItems.Add(menuItem);
            }
            return menuItems;
        }
        catch (InvalidOperationException _)
        {
            GlobalServices.Logger.Error(_, nameof(BuildAlgoMenuItemsFromUserSettings));
            return [];
        }
    }
    #endregion ContextMenus

    #region Close Positions
    /// <summary>
    /// Closes positions with market orders. An empty position list ends the command with no dialog.
    /// Accounts whose exchange is not loaded are logged and skipped, while the other accounts still
    /// get actions. Any exception is logged here and not rethrown, so a failing click never escapes
    /// the command.
    /// </summary>
    [RelayCommand]
    private async Task ClosePositionsAtMarket(ValueTuple<Func<Task<List<SWPositionDTO>>>, bool> closePosAtMarketParams)
    {
        try
        {
            // Read before the await, so the percentage matches the moment of the click even if the
            // getter takes time.
            var percentageToClose = _percentageOfPositionToClose.PercentageOfPositionToCloseAsDecimal;
            var positions = await closePosAtMarketParams.Item1();
            if (positions.Count == 0) return;
            // Grouping by account lets each group's actions be built against that account's own
            // exchange and instrument data.
            var positionsPerAccount = PositionUtils.GroupByUniqueAccountId(positions);
            var placeOrderTradeActions = new List<ClosePositionPlaceOrderTradeAction>();
            foreach (var accountId in positionsPerAccount.Keys)
            {
                if (!DesktopServices.Subway.TryGetSWExchange(accountId, out var swExchange) || swExchange == null)
                {
                    await GlobalServices.Logger.Error($"Could not close positions for account {accountId} which is not loaded", nameof(ClosePositionsAtMarket));
                    continue;
                }
                // Each account contributes its actions in turn, tagged with the market-closure
                // creation source. For example, two accounts with three and one positions give up
                // to four actions in this one list.
                placeOrderTradeActions.AddRange(await PositionUtils.CreateCloseAtMarketActions(percentageToClose, positionsPerAccount[accountId], swExchange, OrderCreationSource.SBTPPositionsMarketClosure, _currencyConverter, swExchange.IBob));
            }

            // Item2 is the useAutomation flag captured when the menu was built.
            if (closePosAtMarketParams.Item2)
            {
                await ClosePositionsAtMarketWithAutomation(placeOrderTradeActions);
            }
            else
            {
                await ClosePositionsAtMarketWithoutAutomations(placeOrderTradeActions);
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(ClosePositionsAtMarket));
        }
    }

    /// <summary>
    /// Wraps each market-close order and its account in a place-order action parameter, then opens
    /// the add-automation dialog on them. The dialog result is not inspected here; the view model
    /// is disposed after the dialog closes, whatever the user chose.
    /// </summary>
    private async Task ClosePositionsAtMarketWithAutomation(List<ClosePositionPlaceOrderTradeAction> placeOrderTradeActions)
    {
        var createParameters = new AutomationParameters();
        foreach (var slaTradeAction in placeOrderTradeActions)
        {
            var actionParameters = new PlaceOrderActionParameters
            {
                PlaceOrder = slaTradeAction.Order,
                Account = slaTradeAction.ApiKeyDTO
            };
            createParameters.ActionParameters.Add(actionParameters);
        }

        // clone and wasRunning are false and no existing automation is passed, so the dialog opens
        // for a new automation prefilled with these actions.
        var vm = new AddEditAutomationViewModel(createParameters, null, _automationSource, clone: false, wasRunning: false, _dataGridConfigurationManager);
        var config = new WindowDialogConfig
        {
            Title = "Add Automation",
            YesText = "Add Automation",
            NoText = "Cancel",
            Content = vm,
            InitialSize = new DialogSize(700, 700)
        };
        await DesktopServices.WindowDialogService.ShowDialog(config);
        vm.Dispose();
    }

    /// <summary>
    /// Runs market closes directly. When the ConfirmCloseAtMarket UI setting is on, the user must
    /// answer Yes or nothing is placed. The confirmation view model gets an empty algo list because
    /// only market orders exist on this path.
    /// </summary>
    private async Task ClosePositionsAtMarketWithoutAutomations(List<ClosePositionPlaceOrderTradeAction> placeOrderTradeActions)
    {
        if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmCloseAtMarket)
        {
            var confirmationVM = new ClosePositionsConfirmationViewModel([], placeOrderTradeActions);
            var dialogResult = await DesktopServices.WindowDialogService.ShowDialog(string.Empty, confirmationVM, "Confirm", "Cancel");
            if (dialogResult != DialogResult.Yes) return;
        }
        // Order placement runs on the thread pool, and this method still awaits it to completion.
        await Task.Run(async()=>await PlaceOrders(placeOrderTradeActions));
    }

    /// <summary>
    /// Closes positions through the chosen algo template. Positions whose algo can't be built are
    /// collected with their validation feedback, and CheckAlgoFailedAndCreateCloseAtMarket may turn
    /// some of them into market orders. The algo actions and those market orders then run or go to
    /// automation together. Exceptions are logged, not rethrown.
    /// </summary>
    [RelayCommand]
    private async Task ClosePositionsWithAlgo(ValueTuple<Func<Task<List<SWPositionDTO>>>, ClosePositionWithAlgoConfiguration, bool> closePosWithAlgoParams)
    {
        try
        {
            var percentageToClose = _percentageOfPositionToClose.PercentageOfPositionToCloseAsDecimal;
            var positions = await closePosWithAlgoParams.Item1();
            if (positions.Count == 0) return;
            var positionsPerAccount = PositionUtils.GroupByUniqueAccountId(positions);
            var algoCreationResults = new List<CreateCloseWithAlgoActionsResult>();
            foreach (var accountId in positionsPerAccount.Keys)
            {
                if (!DesktopServices.Subway.TryGetSWExchange(accountId, out var swExchange) || swExchange == null)
                {
                    await GlobalServices.Logger.Error($"Could not close positions for account which is not loaded", nameof(ClosePositionsWithAlgo));
                    continue;
                }
                // Each result carries its position and either an algo trade action or the feedback
                // explaining why none was made.
                algoCreationResults.AddRange(await CreateCloseWithAlgoActions(closePosWithAlgoParams.Item2, positionsPerAccount[accountId], swExchange, percentageToClose));
            }
            var algoTradeActions = new List<ClosePositionAlgoTradeAction>();
            var placeOrderTradeActions = new List<ClosePositionPlaceOrderTradeAction>();

            // The failed results become a map from position to feedback. ToDictionary throws on a
            // repeated position, and the outer catch logs that.
            Dictionary<SWPositionDTO, List<ValidationFeedback>> positionsThatCantBeClosedWithAlgo = algoCreationResults.Where(x => x.ClosePositionAlgoTradeAction == null).ToDictionary(x => x.Position, y => y.ValidationFeedback);
            if (positionsThatCantBeClosedWithAlgo.Count() != 0)
            {
                // Only the market-close actions the user accepts for size-related failures come
                // back. Positions that failed for other reasons get no action.
                placeOrderTradeActions.AddRange(await CheckAlgoFailedAndCreateCloseAtMarket(positionsThatCantBeClosedWithAlgo, percentageToClose));
            }

            // The null filter is repeated by OfType, which also narrows the nullable type for the
            // list.
            algoTradeActions.AddRange(algoCreationResults.Where(x => x.ClosePositionAlgoTradeAction != null).Select(x => x.ClosePositionAlgoTradeAction).OfType<ClosePositionAlgoTradeAction>());

            // Nothing is left to do when every algo failed and no market fallback was accepted,
            // for example when the user answered No to the minimum-size dialog.
            if (placeOrderTradeActions.Count == 0 && algoTradeActions.Count == 0) return;

            // Item3 is the useAutomation flag captured when the menu was built.
            if (closePosWithAlgoParams.Item3)
            {
                await ClosePositionsWithAlgoWithAutomations(algoTradeActions, placeOrderTradeActions);
            }
            else
            {
                await ClosePositionsWithAlgoWithoutAutomations(algoTradeActions, placeOrderTradeActions);
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(ClosePositionsWithAlgo));
        }
    }

    /// <summary>
    /// Starts the algos and places any fallback market orders directly. The sleep-risk confirmation
    /// applies only when at least one algo will run. Declining either that check or the optional
    /// close confirmation stops everything, including the market orders.
    /// </summary>
    private async Task ClosePositionsWithAlgoWithoutAutomations(List<ClosePositionAlgoTradeAction> algoTradeActions, List<ClosePositionPlaceOrderTradeAction> placeOrderTradeActions)
    {
        if (algoTradeActions.Count > 0)
        {
            var sleepState = await DesktopServices.SleepHelper.ComputerIsSetToSleep();
            if (!await UIAlgoRepresentationViewModel.ConfirmRiskIfNeeded(UIAlgoRepresentationViewModel.IsRiskState(sleepState.ComputerIsSetToSleep, sleepState.ACLineStatus), true)) return;
        }
        if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmCloseAtMarket)
        {
            var confirmationVM = new ClosePositionsConfirmationViewModel(algoTradeActions, placeOrderTradeActions);
            var dialogResult = await DesktopServices.WindowDialogService.ShowDialog(string.Empty,confirmationVM,"Confirm", "Cancel");
            if (dialogResult != DialogResult.Yes) return;
        }

        // All algo starts and the market batch run concurrently. WhenAll with aggregated
        // exceptions surfaces their failures to ClosePositionsWithAlgo, which logs them.
        var allTasks = new List<Task>();
        foreach (var closePosWithParam in algoTradeActions)
        {
            allTasks.Add(CreateAndStartAlgo(closePosWithParam));
        }

        // PlaceOrders returns at once for an empty list, so this is harmless when there are no
        // fallback market orders.
        allTasks.Add(PlaceOrders(placeOrderTradeActions));


        await Task.WhenAll(allTasks).WithAggregatedExceptions();
    }

    /// <summary>
    /// Turns algo actions into start-algo action parameters and market orders into place-order
    /// action parameters, both tagged with the algo-closure automation source. It then opens one
    /// add-automation dialog holding all of them and disposes its view model afterwards.
    /// </summary>
    private async Task ClosePositionsWithAlgoWithAutomations(List<ClosePositionAlgoTradeAction> algoTradeActions, List<ClosePositionPlaceOrderTradeAction> placeOrderTradeActions)
    { 
        var createParameters = new AutomationParameters();
        foreach (var algoTradeAction in algoTradeActions)
        {
            var actionParameters = new StartAlgoActionParameters
            {
                AlgoParameters = algoTradeAction.Parameters,
                ExecutionAlgoName = algoTradeAction.AlgoName,
                Account = algoTradeAction.ApiKeyDTO,
                CreationSource = OrderCreationSource.SBTPPositionsAlgoClosureAutomation
            };
            createParameters.ActionParameters.Add(actionParameters);
        }

        foreach (var placeOrderTradeAction in placeOrderTradeActions)
        {
            // Mutates the order object held by the trade action, so the tag stays on that order
            // after this method returns.
            placeOrderTradeAction.Order.AddOrderCreationSource(OrderCreationSource.SBTPPositionsAlgoClosureAutomation);
            var actionParameters = new PlaceOrderActionParameters
            {
                PlaceOrder = placeOrderTradeAction.Order,
                Account = placeOrderTradeAction.ApiKeyDTO
            };
            createParameters.ActionParameters.Add(actionParameters);
        }
        
        var vm = new AddEditAutomationViewModel(createParameters, null, _automationSource, clone: false, wasRunning: false, _dataGridConfigurationManager);
        var config = new WindowDialogConfig
        {
            Title = "Add Automation",
            YesText = "Add Automation",
            NoText = "Cancel",
            Content = vm,
            InitialSize = new DialogSize(700, 700)
        };
        await DesktopServices.WindowDialogService.ShowDialog(config);
        vm.Dispose();
    }

    /// <summary>
    /// Target of the Manage Algo Templates menu item; it opens the settings dialog on the
    /// AlgoDefaults page. Failures are logged instead of thrown.
    /// </summary>
    [RelayCommand]
    private async Task ShowUserSettings()
    {
        try
        {
            await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.AlgoDefaults);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(ShowUserSettings));
        }
    }
    #endregion
    #region ICanRequestToTrade
    /// <summary>
    /// The generated observable property raises change notification when the command is replaced.
    /// Both members here satisfy ICanRequestToTrade and are not set anywhere in this class.
    /// </summary>
    [ObservableProperty]
    public partial global::System.Windows.Input.ICommand? RequestInstrumentCommand { get; set; }
    public string RequestInstrumentMenuHeader { get; set; }
    #endregion ICanRequestToTrade

    #region User Data Actions
    /// <summary>
    /// Looks up each distinct instrument once, using InstrumentHashCode, through the bob for its
    /// exchange and site. Positions whose symbol isn't found are skipped silently, and the rest are
    /// added in a single call. Any failure is reported through Error_UI.
    /// </summary>
    public async Task AddFavourites(List<SWPositionDTO> positions)
    {
        try
        {
            List<SWInstrumentDTO> swInstrumentDtos = [];

            foreach (var position in positions.DistinctBy(x => x.InstrumentHashCode))
            {
                var bob = await DesktopServices.Subway.GetBob(position.ExchangeName, position.ExchangeSite);
                if (bob.TryGetSWInstrument(position.SymbolSW, out var swInstrumentDto))
                    swInstrumentDtos.Add(swInstrumentDto);
            }

            await DesktopServices.FavouriteInstrumentsService.AddFavourites(swInstrumentDtos);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(AddFavourites));
        }
    }

    /// <summary>
    /// Removes favourites by distinct instrument hash code without any lookup. It has no try/catch,
    /// so failures reach the caller.
    /// </summary>
    public async Task RemoveFavourites(List<SWPositionDTO> positions) =>
        await DesktopServices.FavouriteInstrumentsService.RemoveFavourites(positions.Select(x => x.InstrumentHashCode).Distinct());
    #endregion


    /// <summary>
    /// Places the market-close orders, grouped by account. Accounts whose exchange isn't loaded are
    /// logged and skipped, and a failure in one account is caught inside the loop, so later
    /// accounts are still attempted. An empty list returns before the grid is read.
    /// </summary>
    private async Task PlaceOrders(List<ClosePositionPlaceOrderTradeAction> placeOrderTradeActions)
    {
        if (placeOrderTradeActions.Count == 0) return;
        List<SWPlaceOrderFeedback>? orderFeedback = null;
        // Snapshots the grid data rows whose position UniqueId matches any action, before any
        // order is sent.
        var positions = DataGrid.Grid.ReadRows(rowProjections => rowProjections.Where(x => x.IsDataRow && placeOrderTradeActions.Any(y => y.Position.UniqueId == x.Row.UniqueId)).ToList());
        try
        {
            var ordersPerAccount = placeOrderTradeActions.GroupBy(x => x.ApiKeyDTO.UniqueId);
            foreach (var placeOrdersForExchange in ordersPerAccount)
            {
                if (!DesktopServices.Subway.TryGetSWExchange(placeOrdersForExchange.Key, out var swExchange) || swExchange == null)
                {
                    await GlobalServices.Logger.Error("Cannot place batch orders for null account", nameof(PlaceOrders));
                    continue;
                }

                try
                {
                    foreach (var placeOrder in placeOrdersForExchange)
                    {
                        if (positions.SingleOrDefault(y => y.Row?.UniqueId == placeOrder.Position.UniqueId) != null)
                        {
                            await GlobalServices.Logger.LogDebugMessageOnce(
                                "Developer must come back and figure out how to position.IsBeingTraded = placeOrder.Order is SWPlaceMarketOrder");
                        }
                    }

                    // One trade action can expand into several orders, since
                    // GetCorrectlySizedOrders sizes them against the account's bob. The account's
                    // orders are collected before anything is sent.
                    var placeOrders = new List<SWPlaceOrder>();
                    foreach (var positionToClose in placeOrdersForExchange)
                    {
                        placeOrders.AddRange(await PositionUtils.GetCorrectlySizedOrders(positionToClose, positionToClose.Position, _currencyConverter, swExchange.IBob));
                    }

                    // Exactly one order goes through PlaceOrder, wrapped in a one-item list so
                    // both branches yield a feedback list. Any other count is sent as a single
                    // batch.
                    if (placeOrders.Count == 1)
                    {
                        orderFeedback = [await swExchange.PlaceOrder(placeOrders.First())];
                    }
                    else
                    {
                        orderFeedback = await swExchange.PlaceBatchOrder(placeOrders);
                    }
                }
                catch (Exception e)
                {
                    // The nested try keeps a failure while logging or forwarding feedback from
                    // escaping into the account loop. When orderFeedback holds a result, each
                    // feedback entry is passed to the funnel.
                    try
                    {
                        await GlobalServices.Logger.Error(e, nameof(PlaceOrders));
                        if (orderFeedback != null && _swFunnel != null)
                        {
                            foreach (var feedback in orderFeedback)
                            {
                                await _swFunnel.TradeFeedback(feedback);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //We tried
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Catches failures outside the per-account handler, such as one raised while grouping
            // the actions.
            await GlobalServices.Logger.Error(exception, nameof(PlaceOrders));
        }
        finally
        {
            try
            {
                foreach (var position in positions)
                {
                    await GlobalServices.Logger.LogDebugMessageOnce("Developer must come back and figure out how to position.IsBeingTraded = false");
                }
            }
            catch (Exception exception)
            {
                await GlobalServices.Logger.Error(exception, nameof(PlaceOrders));
            }
        }
    }

    /// <summary>
    /// Builds one algo result per position in a single account. A position whose account instrument
    /// can't be found is logged and gets no result at all, so it is neither closed by algo nor
    /// offered a market close later.
    /// </summary>
    private async Task<List<CreateCloseWithAlgoActionsResult>> CreateCloseWithAlgoActions(ClosePositionWithAlgoConfiguration closeAlgoConfiguration, List<SWPositionDTO> positionsPerAccount, ISWExchange swExchange, decimal percentageToClose)
    {
        var algoTradeActions = new List<CreateCloseWithAlgoActionsResult>();
        foreach (var position in positionsPerAccount)
        {
            if (!swExchange.TryGetAccountInstrument(position.SymbolSW, out var accountInstrument))
            {
                await GlobalServices.Logger.Error($"Could not get AccountInstrument from SWExchange for {position.SymbolSW}! Reload exchange and try again.", nameof(CreateCloseWithAlgoActions));
                continue;
            }

            var algoTradeAction = await CreateCloseWithAlgoAction(position, closeAlgoConfiguration, swExchange.SWExchangeInfo.KeyDTO, accountInstrument, percentageToClose);
            algoTradeActions.Add(algoTradeAction);
        }
        return algoTradeActions;
    }

    /// <summary>
    /// Builds the algo parameters for one position and never throws. Every exception becomes a
    /// result with no trade action and a single feedback whose property name is the result type's
    /// name. That name contains neither "Size" nor "Quantity", so
    /// CheckAlgoFailedAndCreateCloseAtMarket files such failures under other reasons.
    /// </summary>
    private async Task<CreateCloseWithAlgoActionsResult> CreateCloseWithAlgoAction(SWPositionDTO position, ClosePositionWithAlgoConfiguration closeAlgoConfiguration, ApiKeyDTO keyDTO, AccountInstrumentDTO accountInstrument, decimal percentageToClose)
    {
        try
        {
            // Negating gives the closing direction. For example, a long of 10 with a percentage of
            // 0.5 gives -5, selling 5, and a short of -4 at 1 gives 4, buying 4.
            var adjustedQuantity = -position.QuantityExchange * percentageToClose;
            // A missing minimum value becomes 0 rather than stopping the close.
            var minValueInDefaultQuantityCurrency = (await PositionUtils.GetMinValueInDefaultCurrency(_currencyConverter, accountInstrument, position)) ?? 0;
            var algoParams = new ClosePositionWithAlgoParameters
            {
                AccountInstrument = accountInstrument,
                Position = position,
                ApiKey = keyDTO,
                ClosePositionWithAlgoConfiguration = closeAlgoConfiguration,
                MinValueInDefaultQuantityCurrency = minValueInDefaultQuantityCurrency,
                Quantity = adjustedQuantity
            };
            // AdaptiveChase needs a current price and an AdaptiveChase-specific configuration.
            // When either is missing, the exception is caught below and the position lands in the
            // other-reasons group.
            if (closeAlgoConfiguration.ExecutionAlgoName == ExecutionAlgoName.AdaptiveChase)
            {
                if (!PositionUtils.TryGetPrice(position, out var price)) throw new Exception("Could not get price");
                if (closeAlgoConfiguration is not ClosePositionWithAdaptiveChaseConfiguration castedConfig) throw new Exception("Trying to ConstructAdaptiveChaseAlgoParameters but ClosePositionWithAlgoConfiguration is not ClosePositionWithAdaptiveChaseConfiguration");
                // The adaptive-chase parameters replace the base ones. Max and min clip sizes come
                // from the trading defaults for the template's aggression levels, scaled by the
                // adjusted quantity and minimum value, then rounded to the instrument's quantity
                // step. The chase distance is an orderbook level derived from the current price,
                // rounded up to the price step.
                var defaults = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone();
                algoParams = new ClosePositionWithAdaptiveChaseParameters
                {
                    AccountInstrument = accountInstrument,
                    Position = position,
                    ApiKey = keyDTO,
                    ClosePositionWithAlgoConfiguration = closeAlgoConfiguration,
                    MinValueInDefaultQuantityCurrency = minValueInDefaultQuantityCurrency,
                    Quantity = adjustedQuantity,
                    MaxOrderSize = InstrumentHelper.RoundToQuantityStepSize(accountInstrument, AlgoUIHelper.GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(AlgoUIHelper.GetAdaptiveChaseMaxClipSizeFromAggressionLevel(defaults, castedConfig.MaxSizeAggressionLevel), adjustedQuantity, minValueInDefaultQuantityCurrency, accountInstrument)),
                    MinOrderSize = InstrumentHelper.RoundToQuantityStepSize(accountInstrument, AlgoUIHelper.GetMinClipSizeFromAggressionLevel(AlgoUIHelper.GetAdaptiveChaseMinClipSizeFromAggressionLevel(defaults, castedConfig.MinSizeAggressionLevel), adjustedQuantity, minValueInDefaultQuantityCurrency, accountInstrument)),
                    ChaseDistance = InstrumentHelper.RoundPriceStepSizeUp(accountInstrument, AlgoUIHelper.GetOrderbookLevelFromAgressionLevel(AlgoUIHelper.GetAdaptiveChaseOrderbookLevelFromAggressionLevel(defaults, castedConfig.ChaseAggressionLevel), price.Value)),
                };
            }
            // Only TWAP and AdaptiveChase are handled. Any other saved algo name throws and
            // becomes a failed result. Both construction paths use the manual algo-closure
            // creation source.
            var result = closeAlgoConfiguration.ExecutionAlgoName switch
            {
                ExecutionAlgoName.TWAP => await PositionUtils.ConstructTWAPAlgoParameters(_executionAlgoHelper, algoParams, OrderCreationSource.SBTPPositionsAlgoClosureManual),
                ExecutionAlgoName.AdaptiveChase => await PositionUtils.ConstructAdaptiveChaseAlgoParameters(_executionAlgoHelper, algoParams, OrderCreationSource.SBTPPositionsAlgoClosureManual),
                _ => throw new Exception($"Somehow a {closeAlgoConfiguration.ExecutionAlgoName} algo was saved in user settings but is no longer catered for")
            };
            string errorMessage = $"Error closing {position.ExchangeName} {position.PositionSide} position of {position.SymbolExchange} with algo {closeAlgoConfiguration}.";
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage)) errorMessage += " Error reason: " + result.ErrorMessage;
            // A construction error returns the helper's validation feedback without a trade
            // action. That feedback is what CheckAlgoFailedAndCreateCloseAtMarket inspects for
            // size or quantity problems.
            if (result.HasError)
            {
                await GlobalServices.Logger.Warn(errorMessage);
                await GlobalServices.Logger.Debug($"Failed to close {position.SymbolSW}-{position.PositionSide}-{position.ExchangeName} with algo {closeAlgoConfiguration}");
                return new CreateCloseWithAlgoActionsResult {Position = position, ValidationFeedback = result.ValidationFeedbacks};
            }

            // No parameters and no error flag is treated as a failure. The throw is caught below,
            // and the position ends up in the other-reasons group.
            if (result.AlgoParameters == null)
            {
                await GlobalServices.Logger.Warn(errorMessage);
                await GlobalServices.Logger.Debug($"Failed to close {position.SymbolSW}-{position.PositionSide}-{position.ExchangeName} with algo {closeAlgoConfiguration}");
                throw new Exception(errorMessage);
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                await GlobalServices.Logger.Warn(errorMessage);
            }
            // Success keeps the helper's feedback alongside the trade action built from the algo
            // name, parameters, position and instrument.
            return new CreateCloseWithAlgoActionsResult {Position = position, ClosePositionAlgoTradeAction = new ClosePositionAlgoTradeAction(closeAlgoConfiguration.ExecutionAlgoName,result.AlgoParameters,position, accountInstrument), ValidationFeedback = result.ValidationFeedbacks};
        }
        catch (Exception e)
        {
            return new CreateCloseWithAlgoActionsResult
            {
                Position = position,
                ValidationFeedback = [new ValidationFeedback(nameof(CreateCloseWithAlgoActionsResult), e.Message)]
            };
        }
    }

    /// <summary>
    /// Instantiates a session algo for the action's account, creates it with the parameters, then
    /// starts it. A failed instantiation returns without logging, and a failed create is logged and
    /// the algo is not started. Create and Start both run on the thread pool.
    /// </summary>
    private async Task CreateAndStartAlgo(AlgoTradeAction algoTradeAction)
    {
        var algoName = algoTradeAction.AlgoName;
        var algoParameters = algoTradeAction.Parameters;
        var algoNameString = algoName.ToString().SeparateStringOnCapitalLetters();
        var startingAlgo = await _executionAlgoHelper.InstantiateSessionAlgo(algoName, algoTradeAction.ApiKeyDTO.UniqueId);
        var successfullyInstantiated = startingAlgo.Item1;
        var sessionAlgo = startingAlgo.Item2;
        if (!successfullyInstantiated || sessionAlgo == null) return;
        var algoCreationFeedback = await Task.Run(async () => await sessionAlgo.Create(algoParameters, OrderCreationSource.SBTPPositionsAlgoClosureManual));
        if (!algoCreationFeedback.Success)
        {
            await GlobalServices.Logger.Error(algoCreationFeedback.ErrorMessage ?? "Error", nameof(CreateAndStartAlgo));
            return;
        }
        //Check if need to report sleep risk start
        var sleepState = await DesktopServices.SleepHelper.ComputerIsSetToSleep();
        if (UIAlgoRepresentationViewModel.IsRiskState(sleepState.ComputerIsSetToSleep, sleepState.ACLineStatus))
        {
            var algoInfo = sessionAlgo.GetAlgoInfo();
            UIAlgoRepresentationViewModel.ReportSleepRiskStart(algoInfo.ExchangeName, algoInfo.AlgoName, algoInfo.AccountName);
        }
        await Task.Run(async () => await sessionAlgo.Start());
    }

    /// <summary>
    /// Splits the failed positions into two groups. A position goes in the first group when any of
    /// its feedback property names contains "Size" or "Quantity", case-sensitive; for example, a
    /// property named MinOrderSize qualifies. For that group the user is asked whether to close at
    /// market instead. The second group only gets an information dialog and is never closed.
    /// </summary>
    private async Task<List<ClosePositionPlaceOrderTradeAction>> CheckAlgoFailedAndCreateCloseAtMarket(Dictionary<SWPositionDTO, List<ValidationFeedback>> positionsThatCantBeClosedWithAlgo, decimal percentageToClose)
    {
        var closeAtMarketActions = new List<ClosePositionPlaceOrderTradeAction>();
        if (positionsThatCantBeClosedWithAlgo.Count == 0) return closeAtMarketActions;
        // A lookup returns an empty sequence for a missing key, so both dictionaries below can be
        // built even when every failure falls into one group.
        var positionsAsDictionary = positionsThatCantBeClosedWithAlgo.ToLookup(x => x.Value.Any(v => v.PropertyName.Contains("Size") || v.PropertyName.Contains("Quantity")));

        var positionsThatCantBeClosedBecauseOfMinQuantity = positionsAsDictionary[true].ToDictionary(x => x.Key, y => y.Value);
        var positionsThatCantBeClosedForOtherReasons = positionsAsDictionary[false].ToDictionary(x => x.Key, y => y.Value);
        if (positionsThatCantBeClosedBecauseOfMinQuantity.Count > 0)
        {
            var positionsString = "The following positions are below the minimum algo size:\n\n";
            foreach (var position in positionsThatCantBeClosedBecauseOfMinQuantity.Keys)
            {
                positionsString += $"\t{position.SymbolExchange}-{position.PositionSide}-{position.ExchangeName}\n";
            }
            positionsString += "\n Would you like to close these positions at Market?";
            var dialogResult = await DesktopServices.WindowDialogService.ShowDialog("Positions Below Min Algo Size", positionsString, "Yes", "No");

            // Only a Yes answer creates market actions; any other answer leaves these positions
            // open.
            if (dialogResult == DialogResult.Yes)
            {
                await GlobalServices.Logger.Debug($"User closed {positionsThatCantBeClosedBecauseOfMinQuantity.Count} at market because they were below algo min size");
                var positionsPerAccountForMarket = positionsThatCantBeClosedBecauseOfMinQuantity.Keys.GroupBy(x => x.ApiKeyUniqueId).ToDictionary(g => g.Key, g => g.ToList());

                foreach (var accountId in positionsPerAccountForMarket.Keys)
                {
                    // Accounts whose exchange isn't loaded are skipped here without a log entry.
                    if (DesktopServices.Subway.TryGetSWExchange(accountId, out var swExchange) && swExchange != null)
                    {
                        closeAtMarketActions.AddRange(await PositionUtils.CreateCloseAtMarketActions(percentageToClose, positionsPerAccountForMarket[accountId], swExchange, OrderCreationSource.SBTPPositionsMarketClosure, _currencyConverter, swExchange.IBob));
                    }
                }
            }
        }
        if (positionsThatCantBeClosedForOtherReasons.Count > 0)
        {
            await GlobalServices.Logger.Debug($"{positionsThatCantBeClosedForOtherReasons.Count} algos could not be created and the issues were logged");
            var positionsString = "Algos could not be created for unexpected reasons for the following positions:\n\n";
            foreach (var position in positionsThatCantBeClosedForOtherReasons.Keys)
            {
                positionsString += $"\t{position.SymbolExchange}-{position.PositionSide}-{position.ExchangeName}\n";
            }
            positionsString += "\nSee logs for more info.";
            await DesktopServices.WindowDialogService.ShowDialog("Algo(s) Failed to Create", positionsString, "OK");
        }
        return closeAtMarketActions;
    }
    /// <summary>
    /// Selected rows are expanded through GetDescendantRows, so selecting a grouping row closes
    /// every position beneath it. Items with UniqueId 0 are dropped.
    /// </summary>
    private async Task<List<SWPositionDTO>> GetSelectedPositions()
        => (await this.DataGrid.SelectedRows.ToList().GetChildItemsForAction(DataGrid.Grid.GetDescendantRows)).Item1.Where(x => x.UniqueId != 0).ToList();

    /// <summary>
    /// Zero quantity counts as long, matching MapBuySellToSide. IsDataRow is checked first, so
    /// non-data rows are never read.
    /// </summary>
    private Task<List<SWPositionDTO>> GetLongPositions() =>
        Task.FromResult(DataGrid.Grid.ReadRows(r => r.Where(x => x.IsDataRow && x.Row.QuantityExchange >= 0).Select(x => x.Row).OfType<SWPositionDTO>().ToList()));
    
    /// <summary>
    /// Only strictly negative quantities count as short, so zero-quantity rows go to the Longs menu
    /// instead.
    /// </summary>
    private Task<List<SWPositionDTO>> GetShortPositions() =>
        Task.FromResult(DataGrid.Grid.ReadRows(r => r.Where(x => x.IsDataRow && x.Row.QuantityExchange < 0).Select(x => x.Row).OfType<SWPositionDTO>().ToList()));
    
    /// <summary>
    /// Takes every row without an IsDataRow check. OfType keeps only rows whose Row is a position
    /// DTO, which drops null rows and rows of any other type.
    /// </summary>
    private Task<List<SWPositionDTO>> GetAllPositions() =>
        Task.FromResult(DataGrid.Grid.ReadRows(r => r.Select(x => x.Row).OfType<SWPositionDTO>().ToList()));

    /// <summary>
    /// Must run before the grid shows data. It loads the saved layout for TableConfigId, connects
    /// the grid to the provider's cache, starts auto-saving under the same id, and returns the
    /// header's initialization task when the header is a positions header.
    /// </summary>
    public Task InitializeAsync()
    {
        DataGrid
            .LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
            .Connect(_provider.Cache);

        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

        if (DataGrid.HeaderContent is PositionsTableHeaderViewModel posHeader)
        {
            return posHeader.Initialize();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to start; all setup happens in InitializeAsync.
    /// </summary>
    public Task StartAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops auto-save first, then disposes the grid, then the header if it is disposable.
    /// </summary>
    public Task StopAsync()
    {
        _autoSaveDisposable?.Dispose();
        DataGrid.Dispose();
        if (DataGrid.HeaderContent is IDisposable disposableHeader)
        {
            disposableHeader.Dispose();
        }
        return Task.CompletedTask;
    }
}

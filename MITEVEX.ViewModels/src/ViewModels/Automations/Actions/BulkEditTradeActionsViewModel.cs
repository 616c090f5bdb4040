/*
 * Holds the state of a dialog that applies one set of edits to every action in a shared list of
 * automation actions, and turns those edits into a new list of action view models. Flags choose
 * which edits apply: order type, side, total or per-action volume, and reduce-only.
 * Property-changed hooks keep the two volume modes mutually exclusive and keep the minimum-volume
 * warnings current, and a change subscription on the list recomputes the buy and sell totals and
 * the minimums. CreateAllActionParameters sends each action through GetUpdatedTradeAction, which
 * resolves side, volume and reduce-only, then swaps the type, revalidates an existing algo or
 * rewraps the action. Algos that fail validation become market orders and are reported together in
 * one warning dialog, while DisposeAsync ends the subscription.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData.Binding;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;


#pragma warning disable CS1591,CS1573,CS0419,CS8981,IL2026,IL2055,IL2070,IL2075,IL2091,IL3050

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;

public partial class BulkEditTradeActionsViewModel : ViewModelBase, IDoWorkDialogContent
{
    /// <summary>
    /// Passed to every TradeActionParametersViewModel built here, and used to get the minimum order
    /// value when SmartTWAP or AdaptiveChase parameters are built.
    /// </summary>
    private readonly ITheCurrencyConverter _currencyConverter;

    /// <summary>
    /// Used both to validate algo parameters in GetValidatedTradeAction and to get the per-algo
    /// multiplier that UpdateMinVolumes applies to minimum volumes.
    /// </summary>
    private readonly IExecutionAlgoHelper _executionAlgoHelper;

    /// <summary>
    /// Subscription to change sets of Actions, created in the constructor and disposed in
    /// DisposeAsync; while it is alive, the totals and minimum volumes follow every change to the
    /// list.
    /// </summary>
    private IDisposable? _actionsChangedObservable;

    /// <summary>
    /// Each Edit...Enabled flag decides whether its matching value is applied in
    /// CreateAllActionParameters; a value whose flag is off is ignored even if it is set. Toggling
    /// this one reruns UpdateMinVolumes, because it changes which algo multiplier applies.
    /// </summary>
    [ObservableProperty]
    private bool _editOrderTypeEnabled;

    [ObservableProperty]
    private bool _editOrderSideEnabled;

    [ObservableProperty]
    private bool _editTotalOrderVolumeEnabled;

    /// <summary>
    /// The OnChanged hooks turn the other volume flag off when one is turned on, so at most one of
    /// the two volume modes stays enabled at a time.
    /// </summary>
    [ObservableProperty]
    private bool _editIndividualOrderVolumeEnabled;

    [ObservableProperty]
    private bool _editOptionalParametersEnabled;

    /// <summary>
    /// Starts as the first entry, the market type; every change reruns UpdateMinVolumes so the
    /// minimums use the chosen algo's multiplier.
    /// </summary>
    [ObservableProperty]
    private TradeActionType _editTradeActionType;

    /// <summary>
    /// When the side edit is on but this is null, GetUpdatedTradeAction falls through to its last
    /// branch and each action keeps its own side.
    /// </summary>
    [ObservableProperty]
    private TradeActionSide? _editTradeActionSide;

    /// <summary>
    /// Split evenly over all actions: for example, 90 over 3 actions gives 30 each. Only a value
    /// above zero is used, and it takes priority over IndividualOrderVolume if both flags are on.
    /// </summary>
    [ObservableProperty]
    private decimal? _totalOrderVolume;

    [ObservableProperty]
    private decimal? _individualOrderVolume;

    [ObservableProperty]
    private bool _reduceOnly;

    /// <summary>
    /// Read from the engine settings in the constructor.
    /// </summary>
    [ObservableProperty]
    private string _userCurrency;

    /// <summary>
    /// Sum of OrderVolumeInUserCurrency over buy trade actions, with null counting as zero;
    /// TotalSellVolume is the same sum for sell actions. Both are recomputed on each list change.
    /// </summary>
    [ObservableProperty]
    private decimal _totalBuyVolume;

    [ObservableProperty]
    private decimal _totalSellVolume;

    /// <summary>
    /// True only while the list holds at least one TradeActionParametersViewModel.
    /// </summary>
    [ObservableProperty]
    private bool _showVolumes;

    /// <summary>
    /// Largest per-action minimum found by UpdateMinVolumes; it is set to 0 whenever the minimum
    /// cannot be computed, and 0 never triggers a warning for a positive entry.
    /// </summary>
    [ObservableProperty]
    private decimal _minIndividualOrderVolume;

    [ObservableProperty]
    private bool _showMinIndividualOrderVolumeWarning;

    /// <summary>
    /// MinIndividualOrderVolume times the number of actions, since a total is split evenly across
    /// them.
    /// </summary>
    [ObservableProperty]
    private decimal _minTotalOrderVolume;

    [ObservableProperty]
    private bool _showMinTotalOrderVolumeWarning;

    [ObservableProperty]
    private decimal? _quickFillQuantity1;

    [ObservableProperty]
    private decimal? _quickFillQuantity2;

    [ObservableProperty]
    private decimal? _quickFillQuantity3;

    [ObservableProperty]
    private decimal? _quickFillQuantity4;

    [ObservableProperty]
    private decimal? _quickFillQuantity5;

    /// <summary>
    /// The collection passed to the constructor, held by reference; this class reads it but never
    /// adds or removes items, and changes made by its owner fire the subscription.
    /// </summary>
    public ObservableCollection<ActionParametersViewModelBase> Actions { get; private set; }

    public ObservableCollection<TradeActionType> EditTradeActionTypes { get; private set; }

    public ObservableCollection<TradeActionSide> EditTradeActionSides { get; private set; }

    /// <summary>
    /// Edits the automation's own action list: the types offered are a market order and each
    /// close-position algo of the trading defaults. The totals and minimum volumes follow the list.
    /// </summary>
    public BulkEditTradeActionsViewModel(ObservableCollection<ActionParametersViewModelBase> actions,
                                         ITheCurrencyConverter currencyConverter,
                                         IExecutionAlgoHelper executionAlgoHelper)
    {
        Actions = actions;
        _currencyConverter = currencyConverter;
        _executionAlgoHelper = executionAlgoHelper;
        UserCurrency = DesktopServices.EngineSettingsService.GetUserBaseCurrency();

        // The market entry has no Guid and IsAlgo false. Each algo entry carries the Guid of its
        // close-position configuration, so later code can find the configuration again in a fresh
        // clone of the trading defaults.
        EditTradeActionTypes = [new TradeActionType { Name = "Market" },
            .. DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams.Values
                .Select(x => new TradeActionType { Guid = x.Guid, Name = x.DisplayName, IsAlgo = true })];
        // Offers every value of the side enum: AllBuy, AllSell and Reverse are handled in
        // GetUpdatedTradeAction, and any other value keeps the action's side.
        EditTradeActionSides = [.. Enum.GetValues<TradeActionSide>()];
        EditTradeActionType = EditTradeActionTypes[0];

        // Runs on each change set emitted for the list; the change details are ignored and
        // everything is recomputed from the current contents.
        _actionsChangedObservable = Actions.ToObservableChangeSet().Subscribe(_ =>
        {
            // Non-trade actions are left out of the totals, whereas UpdateMinVolumes sets the
            // minimums to zero as soon as one is present.
            var tradeActions = Actions.OfType<TradeActionParametersViewModel>().ToList();
            TotalBuyVolume = tradeActions.Where(x => x.BuySell == BuySell.Buy).Sum(x => x.OrderVolumeInUserCurrency ?? 0);
            TotalSellVolume = tradeActions.Where(x => x.BuySell == BuySell.Sell).Sum(x => x.OrderVolumeInUserCurrency ?? 0);
            ShowVolumes = tradeActions.Count > 0;
            // UpdateMinVolumes also refreshes both warning flags when it finishes normally.
            UpdateMinVolumes();
        });
    }

    /// <summary>
    /// Returns null when the list is empty, when any action is not a trade action, or when any
    /// single action fails to update. One failure discards the whole edit, so the caller gets
    /// either a full replacement list in the original order or nothing.
    /// </summary>
    public async Task<List<ActionParametersViewModelBase>?> CreateAllActionParameters()
    {
        if (Actions.Count == 0)
        {
            return null;
        }

        List<ActionParametersViewModelBase> allActions = [];

        // Bulk editing is only defined for trade actions; a mixed list is logged and rejected as a
        // whole.
        if (!Actions.All(x => x is TradeActionParametersViewModel))
        {
            await GlobalServices.Logger.Warn("Encountered unexpected ActionParameters type. Could not bulk edit automation actions");
            return null;
        }

        var allTradeActions = Actions.Cast<TradeActionParametersViewModel>().ToList();

        // A null left in any of these four means "keep each action's own value" further down.
        TradeActionType? editTradeActionType = null;
        TradeActionSide? editTradeActionSide = null;
        decimal? individualVolume = null;
        bool? editReduceOnly = null;

        if (EditOrderTypeEnabled)
        {
            editTradeActionType = EditTradeActionType;
        }

        if (EditOrderSideEnabled)
        {
            editTradeActionSide = EditTradeActionSide;
        }
        
        // Zero or a missing total falls through to the per-action volume, and if neither applies,
        // each action keeps its own volume. Dividing by Actions.Count is safe because an empty
        // list returned null above. The amount is later converted as a USDC amount.
        if (EditTotalOrderVolumeEnabled &&
            TotalOrderVolume is > 0)
        {
            individualVolume = TotalOrderVolume.Value / Actions.Count;
        }
        else if (EditIndividualOrderVolumeEnabled &&
                 IndividualOrderVolume is > 0)
        {
            individualVolume = IndividualOrderVolume.Value;
        }

        if (EditOptionalParametersEnabled)
        {
            editReduceOnly = ReduceOnly;
        }

        // Keyed by the text "exchange algo symbol", so actions that share the same exchange,
        // failed algo and symbol merge into one entry of the warning.
        Dictionary<string, List<ValidationFeedback>> actionsErrors = new();

        foreach (var tradeActionParameters in allTradeActions)
        {
            var action = await GetUpdatedTradeAction(tradeActionParameters, editTradeActionType, editTradeActionSide, individualVolume, editReduceOnly);

            if (action != null)
            {
                allActions.Add(action);

                // Only the private subclass carries errors; it is built when algo validation
                // failed and a market order was substituted, and that market order is still added
                // to the result.
                if (action is TradeActionParametersViewModelWithErrors actionWithErrors &&
                    actionWithErrors.Errors.Count > 0)
                {
                    if (actionsErrors.TryGetValue($"{actionWithErrors.ExchangeName} {actionWithErrors.AlgoName} {actionWithErrors.SymbolSW}", out List<ValidationFeedback>? errors))
                    {
                        // Appends only the messages not already in the entry, so a message
                        // repeated by several actions on the same key appears once.
                        errors.AddRange(actionWithErrors.Errors.Where(x => !errors.Any(y => x.Message == y.Message)));
                    }
                    else
                    {
                        actionsErrors.Add($"{actionWithErrors.ExchangeName} {actionWithErrors.AlgoName} {actionWithErrors.SymbolSW}",
                                          actionWithErrors.Errors);
                    }
                }
            }
            else
            {
                // Any failed action aborts the whole bulk edit; results built so far are dropped.
                return null;
            }
        }

        // The warning is shown once, after every action is processed and before the list is
        // returned.
        await HandleAlgoActionErrors(actionsErrors);

        return allActions;
    }

    /// <summary>
    /// Returns without any dialog when no entry has errors; otherwise builds one message and waits
    /// for the dialog to be closed.
    /// </summary>
    private async Task HandleAlgoActionErrors(Dictionary<string, List<ValidationFeedback>> actionErrors)
    {
        if (actionErrors.All(x => x.Value.Count == 0))
        {
            return;
        }

        // Layout: a header, then for each key with errors the key, its messages indented by four
        // spaces, and a note that a market order replaces it.
        string message = "The following start algo trade actions failed:" + Environment.NewLine;

        foreach (var pair in actionErrors)
        {
            if (pair.Value.Any())
            {
                message += Environment.NewLine + pair.Key;

                pair.Value.ForEach(x => message += Environment.NewLine + "    " + x.Message);
                
                message += Environment.NewLine + "A market order will be added instead." + Environment.NewLine;
            }
        }

        await DesktopServices.WindowDialogService.ShowDialog("Warning", message, "Ok");
    }

    /// <summary>
    /// Applies side, volume and reduce-only to the action returned by GetTradeAction through
    /// Update. It then returns a type-changed action, a revalidated algo, or the action wrapped
    /// again. Returns null when the volume cannot be converted, the instrument is not found, or the
    /// type change fails.
    /// </summary>
    private async Task<TradeActionParametersViewModel?> GetUpdatedTradeAction(TradeActionParametersViewModel tradeActionParameters,
                                                                              TradeActionType? tradeActionType,
                                                                              TradeActionSide? tradeActionSide,
                                                                              decimal? individualVolume,
                                                                              bool? editReduceOnly)
    {
        var action = tradeActionParameters.GetTradeAction();

        BuySell buySell;

        // AllBuy gives Buy, AllSell gives Sell, and Reverse flips the current side (a Sell action
        // becomes Buy, a Buy action becomes Sell). A null side or any other value keeps the
        // current side.
        if (tradeActionSide is TradeActionSide.AllBuy ||
            (tradeActionSide is TradeActionSide.Reverse &&
             tradeActionParameters.BuySell == BuySell.Sell))
        {
            buySell = BuySell.Buy;
        }
        else if (tradeActionSide is TradeActionSide.AllSell ||
                 (tradeActionSide is TradeActionSide.Reverse &&
                  tradeActionParameters.BuySell == BuySell.Buy))
        {
            buySell = BuySell.Sell;
        }
        else
        {
            buySell = tradeActionParameters.BuySell;
        }

        decimal bobTotalVolume;

        // Conversion is needed only for a new volume; otherwise the action's own OrderVolume is
        // kept, with null becoming 0.
        if (individualVolume != null)
        {
            // A best bid is required because the price used for the conversion is derived from it;
            // without one the whole edit is aborted.
            if (tradeActionParameters.BestBid == null)
            {
                await GlobalServices.Logger.Warn("Failed to convert to automation action currency. Could not bulk edit automation actions");
                return null;
            }

            // The instrument is looked up per exchange and site, using the action's symbol.
            var bob = await DesktopServices.Subway.GetBob(tradeActionParameters.ExchangeName, tradeActionParameters.ExchangeSite);
            
            if (!bob.TryGetSWInstrument(tradeActionParameters.SymbolSW, out var instrument) || instrument == null)
            {
                return null;
            }

            // Converts the USDC amount into the instrument's default quantity currency; the price
            // is supplied as a delegate that reads the best bid checked above.
            var conversionResult = await DesktopServices.InstrumentsService.ConvertCurrency(instrument,
                                                                                             CurrencyType.USDC,
                                                                                             instrument.DefaultQuantityCurrencyType, 
                                                                                             individualVolume,
                                                                                             () => tradeActionParameters.GetPriceForAction(tradeActionParameters.BestBid!.Value));

            if (conversionResult.ReturnedValue == null)
            {
                await GlobalServices.Logger.Warn("Failed to convert to automation action currency. Could not bulk edit automation actions");
                return null;
            }

            // Rounds to the quantity step size of the action's account instrument, so the order
            // size is one the instrument accepts.
            bobTotalVolume = InstrumentHelper.RoundToQuantityStepSize(action.AccountInstrument, 
                                                                      conversionResult.ReturnedValue.Value);
        }
        else
        {
            bobTotalVolume = tradeActionParameters.OrderVolume ?? 0;
        }

        var hedgeMode = action.AccountInstrument.HedgeMode;
        bool reduceOnly;

        // An explicit reduce-only edit always wins. Otherwise the action keeps its own setting,
        // except in hedge mode, where an action whose side closes a long or short net position is
        // forced to reduce-only.
        if (editReduceOnly.HasValue)
        {
            reduceOnly = editReduceOnly.Value;
        }
        else
        {
            reduceOnly = action.ReduceOnly;

            if (hedgeMode)
            {
                if (action.OrderSide == OrderSide.ClosingLongNetPosition ||
                    action.OrderSide == OrderSide.ClosingShortNetPosition)
                {
                    reduceOnly = true;
                }
            }
        }

        // The volume is stored as a magnitude, and direction is carried by buySell: for example,
        // -5 becomes 5.
        if (bobTotalVolume < 0)
        {
            bobTotalVolume = -bobTotalVolume;
        }

        var updatedTradeActionParameters = new UpdateTradeActionParameters(buySell,
                                                                           bobTotalVolume,
                                                                           reduceOnly,
                                                                           hedgeMode);

        // The update is applied before any type change, so the algo branch below revalidates
        // parameters that already hold the new side and volume.
        action.Update(updatedTradeActionParameters);
        
        // A chosen type replaces the action entirely, even when it matches the action's current
        // type.
        if (tradeActionType != null)
        {
            return await CreateTradeActionWithUpdatedType(action,
                                                          tradeActionType,
                                                          bobTotalVolume,
                                                          buySell,
                                                          reduceOnly,
                                                          tradeActionParameters.BestBid);
        }

        // Existing algo actions are revalidated with their updated parameters, so one that no
        // longer passes falls back to a market order.
        if (action is AlgoTradeAction algoTradeAction)
        {
            return await GetValidatedTradeAction(algoTradeAction,
                                                 algoTradeAction.AlgoName,
                                                 algoTradeAction.Parameters,
                                                 buySell,
                                                 reduceOnly);
        }

        return new TradeActionParametersViewModel(action, _currencyConverter);
    }
    
    /// <summary>
    /// A non-algo type becomes a market order. An algo type looks up its configuration by Guid in a
    /// fresh clone of the trading defaults, and only SmartTWAP and AdaptiveChase configurations are
    /// built. A missing configuration, an unmatched algo, or a parameter builder that returns null
    /// yields null, which aborts the whole bulk edit.
    /// </summary>
    private async Task<TradeActionParametersViewModel?> CreateTradeActionWithUpdatedType(TradeAction tradeAction,
                                                                                         TradeActionType tradeActionType,
                                                                                         decimal orderVolume,
                                                                                         BuySell buySell,
                                                                                         bool isReduceOnly,
                                                                                         decimal? bestBid)
    {
        if (!tradeActionType.IsAlgo)
        {
            if (CreatePlaceMarketOrder(tradeAction,
                                       orderVolume,
                                       buySell,
                                       isReduceOnly) is { } placeMarketOrder)
            {
                // The replacement keeps the original API key and account instrument, so only the
                // order itself changes.
                return new TradeActionParametersViewModel(new PlaceOrderTradeAction(tradeAction.ApiKeyDTO, 
                                                                                    tradeAction.AccountInstrument, 
                                                                                    placeMarketOrder), 
                                                          _currencyConverter);
            }

            await GlobalServices.Logger.Warn("Failed to change automation action to market order. Could not bulk edit automation actions");
            return null;
        }

        if (tradeActionType.Guid == null ||
            !DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams.TryGetValue(tradeActionType.Guid.Value, out var algoConfiguration))
        {
            await GlobalServices.Logger.Warn("Failed to change automation action type. Could not bulk edit automation actions");
            return null;
        }

        // Both the algo name and the configuration class must match; a mismatch skips this branch
        // and ends at the failure dialog below.
        if (algoConfiguration.ExecutionAlgoName == ExecutionAlgoName.SmartTWAP &&
            algoConfiguration is ClosePositionWithTWAPConfiguration twapConfiguration &&
            await CreateSmartTWAPParams(tradeAction,
                                        twapConfiguration,
                                        orderVolume,
                                        buySell,
                                        isReduceOnly,
                                        bestBid) is { } smartTWAPParams)
        {
            return await GetValidatedTradeAction(tradeAction, 
                                                 ExecutionAlgoName.SmartTWAP, 
                                                 smartTWAPParams, 
                                                 buySell, 
                                                 isReduceOnly);
        }

        if (algoConfiguration.ExecutionAlgoName == ExecutionAlgoName.AdaptiveChase &&
            algoConfiguration is ClosePositionWithAdaptiveChaseConfiguration adaptiveChaseConfiguration &&
            await CreateAdaptiveChaseParams(tradeAction,
                                            adaptiveChaseConfiguration,
                                            orderVolume,
                                            buySell,
                                            isReduceOnly,
                                            bestBid) is { } adaptiveChaseParams)
        {
            return await GetValidatedTradeAction(tradeAction, 
                                                 ExecutionAlgoName.AdaptiveChase, 
                                                 adaptiveChaseParams, 
                                                 buySell, 
                                                 isReduceOnly);
        }
        
        // The failure is both shown to the user and logged before null is returned.
        await DesktopServices.WindowDialogService.ShowDialog("Warning", $"Error creating {algoConfiguration.ExecutionAlgoName} for {tradeAction.AccountInstrument.SymbolExchange}.{Environment.NewLine + Environment.NewLine}" +
                                                                        $"Failed to create algo parameters.{Environment.NewLine}" +
                                                                        $"Could not bulk edit automation actions", "Ok");
        await GlobalServices.Logger.Warn($"Failed to change automation action to {algoConfiguration.ExecutionAlgoName}. Could not bulk edit automation actions");

        return null;
    }
    
    /// <summary>
    /// Builds the order through UpdateTradeActionParameters, so its quantity, order side and
    /// reduce-only come from the same rules used by Update. Margin mode is set only when the
    /// instrument requires one, otherwise Undetermined, and the order is tagged with the
    /// ClosePositionWithMarket creation source.
    /// </summary>
    private SWPlaceMarketOrder? CreatePlaceMarketOrder(TradeAction initialAction,
                                                       decimal quantityInDefaultCurrency,
                                                       BuySell buySell, 
                                                       bool reduceOnly)
    {
        var updatedActionParameters = new UpdateTradeActionParameters(buySell,
                                                                      quantityInDefaultCurrency,
                                                                      reduceOnly,
                                                                      initialAction.AccountInstrument.HedgeMode);

        MarginMode marginMode = initialAction.AccountInstrument.MarginModeRequired ? initialAction.AccountInstrument.MarginMode : MarginMode.Undetermined;

        SWPlaceMarketOrder placeOrder = new()
        {
            Quantity = updatedActionParameters.GetOrderVolumeBasedOnBuySell(),
            OrderSide = updatedActionParameters.GetOrderSide(),
            SymbolSW = initialAction.AccountInstrument.SymbolSW,
            ReduceOnly = updatedActionParameters.IsReduceOnly,
            MarginMode = marginMode
        };

        placeOrder.AddOrderCreationSource(OrderCreationSource.ClosePositionWithMarket);

        return placeOrder;
    }
    
    /// <summary>
    /// Returns null when no exchange matches the API key, the account instrument is not found on
    /// it, or there is no best bid. A missing minimum value becomes 0, and the time span and
    /// deviation are copied from the configuration.
    /// </summary>
    private async Task<SmartTWAPParams?> CreateSmartTWAPParams(TradeAction initialAction,
                                                               ClosePositionWithTWAPConfiguration twapConfig,
                                                               decimal quantityInDefaultCurrency,
                                                               BuySell buySell,
                                                               bool reduceOnly,
                                                               decimal? bestBid)
    {
        if (!DesktopServices.Subway.TryGetSWExchange(initialAction.ApiKeyDTO.UniqueId, out var exchange) ||
            exchange == null)
        {
            return null;
        }

        if (!exchange.TryGetAccountInstrument(initialAction.AccountInstrument.SymbolSW, out var accountInstrument))
        {
            return null;
        }
        
        if (bestBid == null)
        {
            return null;
        }
        
        var minValue = await InstrumentHelper.GetMinimumValueInDefaultQuantityCurrency(_currencyConverter, accountInstrument, bestBid.Value);

        UpdateTradeActionParameters updatedActionParameters = new(buySell,
                                                                  quantityInDefaultCurrency,
                                                                  reduceOnly,
                                                                  initialAction.AccountInstrument.HedgeMode);
        
        SmartTWAPParams smartTWAPParams = new()
        {
            ApiKeyDTO = initialAction.ApiKeyDTO,
            OrderSide = updatedActionParameters.GetOrderSide(),
            TotalOrderQuantity = updatedActionParameters.GetOrderVolumeBasedOnBuySell(),
            MinValueInDefaultQuantityCurrency = minValue ?? 0,
            SymbolSW = accountInstrument.SymbolSW,
            ReduceOnly = updatedActionParameters.IsReduceOnly,
            TotalTimeSpanInSeconds = twapConfig.TotalTimeSpanInSeconds,
            DeviationPercent = twapConfig.Deviation,
        };

        return smartTWAPParams;
    }
    
    /// <summary>
    /// Sizes the chase from the magnitude of the quantity. The configuration's aggression levels
    /// are mapped through the trading defaults to maximum and minimum clip sizes and an order-book
    /// level, which together give the order sizes and chase distance. Returns null when the
    /// instrument is not found or there is no best bid.
    /// </summary>
    private async Task<AdaptiveChaseParams?> CreateAdaptiveChaseParams(TradeAction initialAction,
                                                                       ClosePositionWithAdaptiveChaseConfiguration chaseConfig,
                                                                       decimal quantityInDefaultCurrency,
                                                                       BuySell buySell,
                                                                       bool reduceOnly,
                                                                       decimal? bestBid)
    {
        UpdateTradeActionParameters updatedActionParameters = new(buySell,
                                                                  quantityInDefaultCurrency,
                                                                  reduceOnly,
                                                                  initialAction.AccountInstrument.HedgeMode);
        
        // The sign is dropped so that clip sizing works on the quantity's magnitude, whatever the
        // side.
        var absoluteDefaultQuantity = Math.Abs(updatedActionParameters.GetOrderVolumeBasedOnBuySell());

        var bob = await DesktopServices.Subway.GetBob(initialAction.ExchangeName, initialAction.ApiKeyDTO.Site);
        
        if (bob.TryGetSWInstrument(initialAction.SymbolSW, out var instrument) && 
            bestBid != null)
        {
            var minValue = await InstrumentHelper.GetMinimumValueInDefaultQuantityCurrency(_currencyConverter, instrument, bestBid.Value);

            var tradingDefaults = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone();

            // Calculate Max
            var maxClipSize = AlgoUIHelper.GetAdaptiveChaseMaxClipSizeFromAggressionLevel(tradingDefaults, chaseConfig.MaxSizeAggressionLevel);

            var minClipSize = AlgoUIHelper.GetAdaptiveChaseMinClipSizeFromAggressionLevel(tradingDefaults, chaseConfig.MinSizeAggressionLevel);

            var maxOrderSize = AlgoUIHelper.GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(maxClipSize,
                                                                                            absoluteDefaultQuantity,
                                                                                            minValue ?? 0,
                                                                                            initialAction.AccountInstrument);

            var minOrderSize = AlgoUIHelper.GetMinClipSizeFromAggressionLevel(minClipSize,
                                                                              absoluteDefaultQuantity,
                                                                              minValue ?? 0,
                                                                              initialAction.AccountInstrument);

            // The maximum is rounded down and the minimum up to the quantity step, so both stay
            // inside the computed range.
            var roundedMaxOrderSize = InstrumentHelper.RoundQuantityStepSizeDown(initialAction.AccountInstrument, maxOrderSize);
            var roundedMinOrderSize = InstrumentHelper.RoundQuantityStepSizeUp(initialAction.AccountInstrument, minOrderSize);

            // The distance comes from the order-book level for the chase aggression level at the
            // best bid, rounded away from zero to the price step.
            var roundedDistance = InstrumentHelper.RoundPriceStepSizeAwayFromZero(initialAction.AccountInstrument,
                                                                                  AlgoUIHelper.GetOrderbookLevelFromAgressionLevel(AlgoUIHelper.GetAdaptiveChaseOrderbookLevelFromAggressionLevel(
                                                                                      tradingDefaults,
                                                                                      chaseConfig.ChaseAggressionLevel), bestBid.Value));

            var adaptiveChaseParams = new AdaptiveChaseParams()
            {
                ApiKeyDTO = initialAction.ApiKeyDTO,
                OrderSide = updatedActionParameters.GetOrderSide(),
                TotalOrderQuantity = updatedActionParameters.GetOrderVolumeBasedOnBuySell(),
                MinValueInDefaultQuantityCurrency = minValue ?? 0,
                SymbolSW = initialAction.AccountInstrument.SymbolSW,
                ReduceOnly = updatedActionParameters.IsReduceOnly,
                MaxOrderSize = roundedMaxOrderSize,
                MinOrderSize = roundedMinOrderSize,
                ChaseDistance = roundedDistance,
            };

            // A "Strategy" entry is added only when all three aggression levels are equal; the
            // three per-field entries below are always added.
            if (chaseConfig.MaxSizeAggressionLevel == chaseConfig.MinSizeAggressionLevel &&
                chaseConfig.MinSizeAggressionLevel == chaseConfig.ChaseAggressionLevel)
            {
                adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add("Strategy", $"{chaseConfig.MaxSizeAggressionLevel}");
            }
            
            adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add("ChaseDistance", $"{chaseConfig.ChaseAggressionLevel}");
            adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add("MinOrderSize", $"{chaseConfig.MinSizeAggressionLevel}");
            adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add("MaxOrderSize", $"{chaseConfig.MaxSizeAggressionLevel}");

            return adaptiveChaseParams;
        }

        return null;
    }

    /// <summary>
    /// Runs algo validation with the ClosePositionWithIntelligence source, and counts only
    /// currency, volume and paused-instrument feedback as errors. With no errors it returns an
    /// AlgoTradeAction. Otherwise it returns a market order of the algo's total quantity, wrapped
    /// in the subclass that carries the errors.
    /// </summary>
    private async Task<TradeActionParametersViewModel?> GetValidatedTradeAction(TradeAction initialAction,
                                                                                ExecutionAlgoName algoName,
                                                                                ExecutionAlgoParameters algoParams,
                                                                                BuySell buySell,
                                                                                bool reduceOnly)
    {
        var validationFeedback = await _executionAlgoHelper.GetValdidationFeedBack(algoName, algoParams, OrderCreationSource.ClosePositionWithIntelligence);
        
        List<ValidationFeedbackType> errorTypes =
        [
            ValidationFeedbackType.CurrencyError,
            ValidationFeedbackType.VolumeError,
            ValidationFeedbackType.PausedInstrument,
        ];

        // A deferred query, enumerated once by Any and again by ToList.
        var errors = validationFeedback.Where(x => errorTypes.Contains(x.ValidationFeedbackType));

        if (!errors.Any())
        {
            return new TradeActionParametersViewModel(new AlgoTradeAction(algoName,
                                                                          algoParams,
                                                                          initialAction.AccountInstrument),
                                                      _currencyConverter);
        }

        var placeMarketOrder = CreatePlaceMarketOrder(initialAction,
                                                     algoParams.TotalOrderQuantity,
                                                     buySell,
                                                     reduceOnly);

        return new TradeActionParametersViewModelWithErrors(new PlaceOrderTradeAction(algoParams.ApiKeyDTO,
                                                                                      initialAction.AccountInstrument,
                                                                                      placeMarketOrder!),
                                                            errors.ToList(),
                                                            algoName,
                                                            _currencyConverter);
    }

    /// <summary>
    /// For each action, the minimum is the larger of its minimum quantity and minimum value in user
    /// currency, with nulls as zero. It is multiplied by an algo multiplier when the target type is
    /// an algo, or when the type edit is off and the action already starts an algo. Example:
    /// minimums 10 and 15 with multiplier 2 give 20 and 30, so individual 30 and, for two actions,
    /// total 60.
    /// </summary>
    private void UpdateMinVolumes()
    {
        MinIndividualOrderVolume = 0;
        MinTotalOrderVolume = 0;
        
        if (!Actions.All(x => x is TradeActionParametersViewModel))
        {
            MinIndividualOrderVolume = 0;
            MinTotalOrderVolume = 0;
            GlobalServices.Logger.Warn("Could not get min volumes for bulk editing automation. Volume warnings will not be displayed.");
            return;
        }

        var uiSettings = DesktopServices.UISettingsService.GetUISettingsClone();

        foreach (var tradeActionParameters in Actions.Cast<TradeActionParametersViewModel>().ToList())
        {
            decimal? minQuantityOrValue = Math.Max(tradeActionParameters.MinQuantityInUserCurrency ?? 0,
                                                   tradeActionParameters.MinValueInUserCurrency ?? 0);

            // With the type edit on and the market type chosen, no multiplier applies, even to
            // actions that are currently algos.
            if (EditOrderTypeEnabled)
            {
                if (EditTradeActionType.IsAlgo)
                {
                    if (EditTradeActionType.Guid != null &&
                        DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams.TryGetValue(EditTradeActionType.Guid.Value, out var algoConfiguration))
                    {
                        var minVolumeMultiplier = _executionAlgoHelper.GetMinQuantityOrValueMultiplier(algoConfiguration.ExecutionAlgoName);

                        minQuantityOrValue *= minVolumeMultiplier;
                    }
                    else
                    {
                        // An algo type whose configuration cannot be found sets both minimums to 0
                        // and returns before the warning refresh, so the warning flags keep their
                        // previous values.
                        MinIndividualOrderVolume = 0;
                        MinTotalOrderVolume = 0;
                        GlobalServices.Logger.Warn("Could not get min volumes for bulk editing automation. Volume warnings will not be displayed.");
                        return;
                    }
                }
            }
            else if (tradeActionParameters.Parameters is StartAlgoActionParameters algoParameters)
            {
                var minVolumeMultiplier = _executionAlgoHelper.GetMinQuantityOrValueMultiplier(algoParameters.ExecutionAlgoName);

                minQuantityOrValue *= minVolumeMultiplier;
            }
            
            if (minQuantityOrValue == null)
            {
                MinIndividualOrderVolume = 0;
                MinTotalOrderVolume = 0;
                GlobalServices.Logger.Warn("Could not get min volumes for bulk editing automation. Volume warnings will not be displayed.");
                return;
            }

            // Keeps the largest minimum, because one per-action volume must satisfy every action.
            if (MinIndividualOrderVolume < minQuantityOrValue)
            {
                MinIndividualOrderVolume = minQuantityOrValue.Value;
            }
        }

        // Per-action volume times count, matching the even split of a total in
        // CreateAllActionParameters.
        MinTotalOrderVolume = MinIndividualOrderVolume * Actions.Count;

        UpdateMinVolumeWarnings();
    }

    /// <summary>
    /// A warning shows only when its mode is enabled, a value is entered and that value is strictly
    /// below the minimum; a value equal to the minimum raises no warning.
    /// </summary>
    private void UpdateMinVolumeWarnings()
    {
        if (EditTotalOrderVolumeEnabled &&
            TotalOrderVolume != null &&
            TotalOrderVolume < MinTotalOrderVolume)
        {
            ShowMinTotalOrderVolumeWarning = true;
        }
        else
        {
            ShowMinTotalOrderVolumeWarning = false;
        }

        if (EditIndividualOrderVolumeEnabled &&
            IndividualOrderVolume != null &&
            IndividualOrderVolume < MinIndividualOrderVolume)
        {
            ShowMinIndividualOrderVolumeWarning = true;
        }
        else
        {
            ShowMinIndividualOrderVolumeWarning = false;
        }
    }

    partial void OnEditOrderTypeEnabledChanged(bool value)
    {
        UpdateMinVolumes();
    }

    /// <summary>
    /// Turning total volume on also turns individual volume off. That nested change runs the
    /// individual hook with false, which clears the individual warning without turning anything
    /// back.
    /// </summary>
    partial void OnEditTotalOrderVolumeEnabledChanged(bool value)
    {
        if (value &&
            TotalOrderVolume != null &&
            TotalOrderVolume < MinTotalOrderVolume)
        {
            ShowMinTotalOrderVolumeWarning = true;
        }
        else
        {
            ShowMinTotalOrderVolumeWarning = false;
        }
        
        if (value &&
            EditIndividualOrderVolumeEnabled)
        {
            EditIndividualOrderVolumeEnabled = false;
        }
    }

    /// <summary>
    /// Mirror of the total-volume hook: turning individual volume on turns total volume off and
    /// clears the total warning through that hook.
    /// </summary>
    partial void OnEditIndividualOrderVolumeEnabledChanged(bool value)
    {
        if (value &&
            IndividualOrderVolume != null &&
            IndividualOrderVolume < MinIndividualOrderVolume)
        {
            ShowMinIndividualOrderVolumeWarning = true;
        }
        else
        {
            ShowMinIndividualOrderVolumeWarning = false;
        }
        
        if (value &&
            EditTotalOrderVolumeEnabled)
        {
            EditTotalOrderVolumeEnabled = false;
        }
    }

    partial void OnEditTradeActionTypeChanged(TradeActionType value)
    {
        UpdateMinVolumes();
    }

    /// <summary>
    /// Uses the new value, so the warning follows each keystroke while total volume mode is on.
    /// </summary>
    partial void OnTotalOrderVolumeChanged(decimal? value)
    {
        if (EditTotalOrderVolumeEnabled &&
            value != null &&
            value.Value < MinTotalOrderVolume)
        {
            ShowMinTotalOrderVolumeWarning = true;
            return;
        }

        ShowMinTotalOrderVolumeWarning = false;
    }

    partial void OnIndividualOrderVolumeChanged(decimal? value)
    {
        if (EditIndividualOrderVolumeEnabled &&
            value != null &&
            value.Value < MinIndividualOrderVolume)
        {
            ShowMinIndividualOrderVolumeWarning = true;
            return;
        }

        ShowMinIndividualOrderVolumeWarning = false;
    }

    /// <summary>
    /// Quick-add command: adds the amount to the current total, or starts from the amount when no
    /// total is set. Any exception, such as a decimal overflow, is logged instead of thrown.
    /// </summary>
    [RelayCommand]
    private async Task IncrementTotalVolume(decimal value)
    {
        try
        {
            if (TotalOrderVolume != null)
            {
                TotalOrderVolume += value;
                return;
            }

            TotalOrderVolume = value;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Same as IncrementTotalVolume, for the per-action volume.
    /// </summary>
    [RelayCommand]
    private async Task IncrementIndividualVolume(decimal value)
    {
        try
        {
            if (IndividualOrderVolume != null)
            {
                IndividualOrderVolume += value;
                return;
            }

            IndividualOrderVolume = value;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Setting null clears the warning through the change hook and makes CreateAllActionParameters
    /// skip the total.
    /// </summary>
    [RelayCommand]
    private async Task ClearTotalVolume()
    {
        try
        {
            TotalOrderVolume = null;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    [RelayCommand]
    private async Task ClearIndividualVolume()
    {
        try
        {
            IndividualOrderVolume = null;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    public string YesText { get; set; }

    public string CancelText { get; set; }

    /// <summary>
    /// Has no side effects and only decides the dialog result: Accepted when at least one edit is
    /// enabled, where the volume edits count only with a value entered; otherwise Cancelled.
    /// </summary>
    public Task<DialogResult> DoYesWork()
    {
        if (EditOrderTypeEnabled ||
            EditOrderSideEnabled ||
            (EditTotalOrderVolumeEnabled && TotalOrderVolume != null) ||
            (EditIndividualOrderVolumeEnabled && IndividualOrderVolume != null) ||
            EditOptionalParametersEnabled)
        {
            return Task.FromResult(DialogResult.Accepted);
        }

        return Task.FromResult(DialogResult.Cancelled);
    }

    /// <summary>
    /// Ends the list subscription so later list changes no longer update this object; a second call
    /// does nothing because the field is set to null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            _actionsChangedObservable?.Dispose();
            _actionsChangedObservable = null;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// A market-order replacement that also remembers which algo failed and its validation errors,
    /// used by CreateAllActionParameters to build the warning key and messages.
    /// </summary>
    private class TradeActionParametersViewModelWithErrors : TradeActionParametersViewModel
    {
        public TradeActionParametersViewModelWithErrors(TradeAction action, List<ValidationFeedback> errors, ExecutionAlgoName algoName, ITheCurrencyConverter currencyConverter) :
            base(action, currencyConverter)
        {
            AlgoName = algoName;
            Errors = errors;
        }

        public List<ValidationFeedback> Errors { get; }

        public ExecutionAlgoName AlgoName { get; }
    }
}

/*
 * Hosts a quantity orderbook panel that lets the user trade a preset quantity from a chosen row,
 * as a market order, a limit order or an execution algo template. On each selection or settings
 * change, ObserveSelections raises the shared _contextVersion counter and emits, and _lifecycle
 * passes each emission to SelectAsync. SelectAsync rebuilds or adjusts the data context and, when
 * no newer change arrived meanwhile, sets _readyVersion to match. Buy and Sell go through
 * CreateAndPlaceOrder, which trades only while _readyVersion equals the version it captured. It
 * then re-checks the version through ensureCurrent after each await, so a selection change during
 * a conversion, a dialog or an algo setup stops the order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;
using MITEVEX.WebService.Models;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

[DataContract]
public partial class QuantityOrderbookViewModel : ViewModelBase, IDockableContent
{
    /// <summary>
    /// Drives SelectAsync and DisposeDataAsync on the dispatcher and routes their exceptions to the
    /// logger; its Unit payload carries no data, only the fact that something changed.
    /// </summary>
    private readonly OrderbookLifecycle<Unit> _lifecycle;
    /// <summary>
    /// Context being torn down; kept apart from the public property so disposal can finish after
    /// the property is already null or replaced.
    /// </summary>
    private QuantityOrderbookDataViewModel? _retiringData;
    /// <summary>
    /// Currency the current context was built for; stays null until the first build, so the first
    /// select never counts as a currency change.
    /// </summary>
    private string? _appliedCurrency;
    /// <summary>
    /// Incremented on every selection, settings, order-option or reduce-only change; orders and
    /// selects compare against it to detect that the state they captured is stale.
    /// </summary>
    private long _contextVersion;

    public const string Header = "Quantity Orderbook";

    private readonly InstrumentSelectionService _selectionService;
    private readonly ITheCurrencyConverter _currencyConverter;
    private readonly IExecutionAlgoHelper _executionAlgoHelper;
    private readonly ICredentialsManager _credentialsManager;
    private readonly IClock _clock;
    /// <summary>
    /// Placeholder command handed to AccountInformationViewModel, which needs one but has nothing
    /// to do here.
    /// </summary>
    private static readonly ICommand NoOpCommand = new RelayCommand(() => { });

    [ObservableProperty]
    public partial QuantityOrderbookDataViewModel? QuantityOrderbookDataViewModel { get; set; }

    [ObservableProperty]
    public partial string? UserCurrency { get; set; }

    [ObservableProperty]
    public partial QuantityOrderbookOrderOption? SelectedOrderOption { get; set; }

    [ObservableProperty]
    public partial bool IsReduceOnly { get; set; }

    [ObservableProperty]
    public partial bool IsReduceOnlySupported { get; private set; }

    public ObservableCollection<QuantityOrderbookOrderOption> OrderOptions { get; } = new();

    public AccountInformationViewModel AccountInformation { get; }
    public ICommand BuyCommand { get; }
    public ICommand SellCommand { get; }

    public QuantityOrderbookViewModel(
        InstrumentSelectionService selectionService,
        ITheCurrencyConverter currencyConverter,
        IExecutionAlgoHelper executionAlgoHelper,
        ICredentialsManager credentialsManager,
        IClock clock)
    {
        _selectionService = selectionService;
        _currencyConverter = currencyConverter;
        _executionAlgoHelper = executionAlgoHelper;
        _credentialsManager = credentialsManager;
        _clock = clock;
        // The lifecycle gets SelectAsync to run per change and DisposeDataAsync to tear down, so
        // both paths share the same retire logic.
        _lifecycle = new OrderbookLifecycle<Unit>(
            PlatformServices.Dispatcher,
            SelectAsync,
            DisposeDataAsync,
            ex => GlobalServices.Logger.Error(ex, ".ctor"));

        AccountInformation = new AccountInformationViewModel(selectionService, NoOpCommand);
        // Trading is enabled only when both an instrument and an account (Item1) are selected.
        // StartWith evaluates this once immediately, and DistinctUntilChanged avoids repeated
        // CanExecute notifications.
        var canTrade = Observable.Merge(
                selectionService.SelectedInstrumentChanged.Select(_ => Unit.Default),
                selectionService.SelectedExchangeAccountChanged.Select(_ => Unit.Default))
            .StartWith(Unit.Default)
            .Select(_ => selectionService.SelectedInstrument?.Instrument is not null &&
                selectionService.SelectedExchangeAccount?.Item1 is not null)
            .DistinctUntilChanged()
            .ObserveOn(RxApp.MainThreadScheduler);
        // Both commands take the clicked row as their parameter and share the same enablement
        // stream.
        var buy = ReactiveCommand.CreateFromTask<QuantityOrderbookViewModelItem>(Buy, canTrade);
        var sell = ReactiveCommand.CreateFromTask<QuantityOrderbookViewModelItem>(Sell, canTrade);
        BuyCommand = buy;
        SellCommand = sell;
        buy.DisposeWith(_disposables);
        sell.DisposeWith(_disposables);
    }

    /// <summary>
    /// Reads the instrument, user base currency and configured quantities at call time, not from
    /// the emission. Any number of queued changes collapse into one evaluation of the latest state.
    /// </summary>
    private async Task SelectAsync(Unit _, Func<bool> isCurrent)
    {
        // Captured before any await so changes arriving during this run can be detected at the
        // end.
        var version = Volatile.Read(ref _contextVersion);
        var instrument = _selectionService.SelectedInstrument?.Instrument;
        var currency = EngineSettingsService.GetUserBaseCurrency();
        var quantities = DesktopServices.UISettingsService.GetUISettingsClone().QuantityOrderbookQuantities;
        // An empty or missing user list falls back to the defaults, so the context always gets
        // some quantities.
        if (quantities is null || quantities.Count is 0)
        {
            quantities = DesktopServices.UISettingsService.GetUISettingsDefaults().QuantityOrderbookQuantities.ToList();
        }
        // Sorted ascending so the comparison with _appliedQuantities ignores the order the user
        // entered them in, e.g. {5, 1, 10} and {1, 10, 5} both become [1, 5, 10].
        var sorted = quantities.Order().ToArray();
        // True only when a currency was already applied and differs; the first build leaves it
        // false.
        var currencyChanged = _appliedCurrency is not null && _appliedCurrency != currency;
        var data = QuantityOrderbookDataViewModel;
        // A full rebuild is needed when there is no active context, the instrument or its price
        // step changed, or the currency changed. Otherwise only the quantity rows are updated in
        // place.
        if (data?.IsActive is not true ||
            data.Instrument?.HashCode != instrument?.HashCode ||
            data.Instrument?.PriceStepSize != instrument?.PriceStepSize ||
            currencyChanged)
        {
            // The old context is retired before the new one is created, so its subscriptions are
            // gone before new ones start.
            await DisposeDataAsync();
            // A newer select may have taken over during disposal; continuing would publish a
            // context for an outdated selection.
            if (!isCurrent())
            {
                return;
            }

            UserCurrency = currency;
            _appliedCurrency = currency;
            _appliedQuantities = sorted;
            if (instrument is not null)
            {
                var context = new QuantityOrderbookDataViewModel(instrument, BuyCommand, SellCommand);
                QuantityOrderbookDataViewModel = context;
                // Current clock time is passed only when the currency changed; otherwise default
                // is passed.
                await context.InitializeAsync(sorted, currencyChanged ? _clock.UTCNow : default);
            }
        }
        else
        {
            // Avoids re-initializing rows when settings fired but the quantity list is unchanged.
            if (!_appliedQuantities.SequenceEqual(sorted))
            {
                _appliedQuantities = sorted;
                await QuantityOrderbookDataViewModel.SetQuantitiesAsync(sorted);
            }
        }

        if (!isCurrent())
        {
            return;
        }

        // Only mark the context ready when no newer change arrived while this select was running.
        var publicationCurrent = version == Volatile.Read(ref _contextVersion);
        // Runs before the ready check below can publish. The option and reduce-only setters it
        // triggers bump _contextVersion, and the final read picks those bumps up.
        RebuildOrderOptions();
        if (publicationCurrent)
        {
            _readyVersion = Volatile.Read(ref _contextVersion);
        }
    }

    /// <summary>
    /// Also runs as the lifecycle teardown. The ??= keeps a context whose earlier disposal has not
    /// finished, instead of losing it to a newer one.
    /// </summary>
    private async Task DisposeDataAsync()
    {
        // Capture the retiring context before clearing the public reference. A
        // deactivate followed by a new select must unsubscribe every service in
        // this order without depending on late old-selection notifications.
        _retiringData ??= QuantityOrderbookDataViewModel;
        QuantityOrderbookDataViewModel = null;
        // Stopping publications first keeps the retiring rows from updating while their
        // subscriptions are being released.
        _retiringData?.StopPublications();
        // Iterates a snapshot because entries are removed from the list inside the loop.
        foreach (var subscription in _tradeSubscriptions.ToArray())
        {
            await subscription.DisposeAsync();
            _tradeSubscriptions.Remove(subscription);
        }
        var data = _retiringData;
        if (data is not null)
        {
            await data.DisposeAsync();
            // Only clear the retiring reference if it was not replaced while disposing.
            if (ReferenceEquals(_retiringData, data))
            {
                _retiringData = null;
            }
        }
    }

    /// <summary>
    /// Reduce-only needs an instrument, a selected option and no hedge mode. Market depends on
    /// instrument support, Limit on whether the option's time in force is listed, and algo
    /// templates ask the helper.
    /// </summary>
    private void UpdateReduceOnlySupport()
    {
        var instrument = _selectionService.SelectedInstrument?.Instrument;
        var option = SelectedOrderOption;
        var hedgeMode = instrument is AccountInstrumentDTO account && account.HedgeMode;
        IsReduceOnlySupported = instrument is not null &&
                                option is not null &&
                                !hedgeMode &&
                                (option.Kind switch
                                {
                                    QuantityOrderbookOrderKind.Market => instrument.ReduceOnlyMarketSupported,
                                    QuantityOrderbookOrderKind.Limit => instrument.ReduceOnlyTIFSupported.Contains(option.TimeInForce),
                                    QuantityOrderbookOrderKind.AlgoTemplate => _executionAlgoHelper.ReduceOnlySupportedForAlgo(option.AlgoName, instrument),
                                    _ => false
                                });
        // Clears a stale reduce-only flag so an order can't carry it after switching to an option
        // that doesn't support it.
        if (!IsReduceOnlySupported)
        {
            IsReduceOnly = false;
        }
    }

    /// <summary>
    /// Lists Market first if supported, then Limit PostOnly, IOC and GTC in that fixed order when
    /// the instrument supports them. Algo templates follow, sorted by display name.
    /// </summary>
    private void RebuildOrderOptions()
    {
        var selectedIdentity = SelectedOrderOption?.Identity;
        var options = new List<QuantityOrderbookOrderOption>();
        var instrument = _selectionService.SelectedInstrument?.Instrument;
        if (instrument is not null)
        {
            if (instrument.MarketOrdersSupported)
            {
                options.Add(new("Market", QuantityOrderbookOrderKind.Market, default, default, default));
            }
            foreach (var tif in new[] { TimeInForce.PostOnly, TimeInForce.IOC, TimeInForce.GTC })
            {
                if (instrument.SupportedTimeInForce.Contains(tif))
                {
                    options.Add(new($"Limit {tif}", QuantityOrderbookOrderKind.Limit, tif, default, default));
                }
            }
            if (_selectionService.SelectedExchangeAccount is { } account)
            {
                // Templates appear only when an account is selected and the algo is permissioned
                // for that account's exchange (Item2).
                foreach (var template in DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams.Values.OrderBy(x => x.DisplayName))
                {
                    if (_credentialsManager.GetPermissionedExchangesForAlgo(template.ExecutionAlgoName).Contains(account.Item2))
                    {
                        options.Add(new(template.DisplayName, QuantityOrderbookOrderKind.AlgoTemplate, default, template.Guid, template.ExecutionAlgoName));
                    }
                }
            }
        }
        // The existing collection is refilled rather than replaced, since the property is get-only
        // and bindings hold this instance.
        OrderOptions.Clear();
        foreach (var option in options)
        {
            OrderOptions.Add(option);
        }
        // Keeps the user's previous choice when its Identity still exists, else falls back to
        // Market, then the first option, else null (no instrument means no options).
        SelectedOrderOption = options.FirstOrDefault(x => x.Identity == selectedIdentity) ?? options.FirstOrDefault(x => x.Kind is QuantityOrderbookOrderKind.Market) ?? options.FirstOrDefault();
        UpdateReduceOnlySupport();
    }

    /// <summary>
    /// Builds algo parameters for a TWAP or adaptive chase template. Any other template type throws
    /// NotSupportedException, which Buy/Sell log.
    /// </summary>
    private async Task<ExecutionAlgoParameters> BuildAlgoParameters(
        ClosePositionWithAlgoConfiguration template, AccountInstrumentDTO instrument, ISWExchange account,
        decimal quantity, BuySell buySell, decimal referencePrice, bool reduceOnly)
    {
        var action = new UpdateTradeActionParameters(buySell, Math.Abs(quantity), reduceOnly, instrument.HedgeMode);
        var totalQuantity = action.GetOrderVolumeBasedOnBuySell();
        // A missing minimum value becomes 0 so the clip size calculations still get a number.
        var minValue = await InstrumentHelper.GetMinimumValueInDefaultQuantityCurrency(_currencyConverter, instrument, referencePrice) ?? 0m;
        ExecutionAlgoParameters parameters = template switch
        {
            ClosePositionWithTWAPConfiguration twap => new SmartTWAPParams
            {
                TotalTimeSpanInSeconds = twap.TotalTimeSpanInSeconds,
                DeviationPercent = twap.Deviation
            },
            ClosePositionWithAdaptiveChaseConfiguration chase => BuildAdaptiveChaseParameters(chase, instrument, Math.Abs(totalQuantity), minValue, referencePrice),
            _ => throw new NotSupportedException($"{template.ExecutionAlgoName} is not supported by the quantity orderbook")
        };
        parameters.ApiKeyDTO = account.SWExchangeInfo.KeyDTO;
        parameters.OrderSide = action.GetOrderSide();
        parameters.TotalOrderQuantity = totalQuantity;
        parameters.MinValueInDefaultQuantityCurrency = minValue;
        parameters.SymbolSW = instrument.SymbolSW;
        // Omit reduce-only while hedge mode is enabled.
        parameters.ReduceOnly = instrument.HedgeMode is false && reduceOnly;
        return parameters;
    }

    /// <summary>
    /// Maps the template's three aggression levels to concrete sizes via the trading defaults. Max
    /// clip is rounded down and min clip rounded up to the quantity step, and chase distance is
    /// rounded away from zero to the price step.
    /// </summary>
    private static AdaptiveChaseParams BuildAdaptiveChaseParameters(ClosePositionWithAdaptiveChaseConfiguration template, AccountInstrumentDTO instrument, decimal quantity, decimal minValueInDefaultQuantityCurrency, decimal referencePrice)
    {
        var settings = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone();
        var maxClipSize = AlgoUIHelper.GetAdaptiveChaseMaxClipSizeFromAggressionLevel(settings, template.MaxSizeAggressionLevel);
        var minClipSize = AlgoUIHelper.GetAdaptiveChaseMinClipSizeFromAggressionLevel(settings, template.MinSizeAggressionLevel);
        var chaseLevel = AlgoUIHelper.GetAdaptiveChaseOrderbookLevelFromAggressionLevel(settings, template.ChaseAggressionLevel);
        var parameters = new AdaptiveChaseParams
        {
            MaxOrderSize = InstrumentHelper.RoundQuantityStepSizeDown(instrument, AlgoUIHelper.GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(maxClipSize, quantity, minValueInDefaultQuantityCurrency, instrument)),
            MinOrderSize = InstrumentHelper.RoundQuantityStepSizeUp(instrument, AlgoUIHelper.GetMinClipSizeFromAggressionLevel(minClipSize, quantity, minValueInDefaultQuantityCurrency, instrument)),
            ChaseDistance = InstrumentHelper.RoundPriceStepSizeAwayFromZero(instrument, AlgoUIHelper.GetOrderbookLevelFromAgressionLevel(chaseLevel, referencePrice))
        };
        // When all three levels are equal, the shared level is recorded under "Strategy" for
        // display; mixed levels add no entry.
        if (template.MaxSizeAggressionLevel == template.MinSizeAggressionLevel &&
            template.MinSizeAggressionLevel == template.ChaseAggressionLevel)
        {
            parameters.ConvenienceDictionaryForUserInterface.Add("Strategy", template.MaxSizeAggressionLevel.ToString());
        }
        return parameters;
    }

    /// <summary>
    /// The ensureCurrent checks are placed before each step that commits something: parameter use,
    /// dialogs, instantiation, creation and start.
    /// </summary>
    private async Task CreateAndStartAlgo(QuantityOrderbookOrderOption option, AccountInstrumentDTO instrument, ISWExchange account, decimal quantity, BuySell buySell, decimal referencePrice, bool reduceOnly, Action ensureCurrent)
    {
        ensureCurrent();
        // Resolves the template by Guid from fresh defaults; it may have been deleted since the
        // options were built.
        var template = option.TemplateId is { } templateId && DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone().ClosePositionsAlgoParams.TryGetValue(templateId, out var found) ? found : throw new Exception("The selected algo template is no longer available");
        var parameters = await BuildAlgoParameters(template, instrument, account, quantity, buySell, referencePrice, reduceOnly);
        ensureCurrent();
        var validation = await _executionAlgoHelper.GetValdidationFeedBack(option.AlgoName, parameters, OrderCreationSource.QuantityOrderbook);
        // Feedback is handled by severity: NotSupported, then Requirement, then Error each show
        // the first or all messages and stop. Warnings only ask for confirmation.
        var notSupported = validation.Where(x => x.ValidationFeedbackType is ValidationFeedbackType.NotSupported).ToList();
        if (notSupported.Count > 0)
        {
            if (GetService<IOverlayDialogService>(OverlayScope.Desktop) is { } dialog)
            {
                await dialog.ShowMessage("Not Supported", notSupported.First().Message);
            }
            return;
        }
        var requirements = validation.Where(static f => f.ValidationFeedbackType is ValidationFeedbackType.Requirement).ToList();
        if (requirements.Count > 0)
        {
            if (GetService<IOverlayDialogService>(OverlayScope.Desktop) is { } dialog)
            {
                await dialog.ShowMessage("System Requirement", requirements.First().Message);
            }
            return;
        }
        var errors = validation.Where(static f => f.ValidationFeedbackType is ValidationFeedbackType.Error).ToList();
        if (errors.Count > 0)
        {
            if (GetService<IOverlayDialogService>(OverlayScope.Desktop) is { } dialog)
            {
                var errorCount = errors.Count;
                var singular = errorCount is 1;
                // For example, two errors give "There were 2 errors: " followed by a blank line,
                // then each message followed by a blank line.
                var message = $"There {(singular ? "was " : "were ")}{errorCount}{(singular ? " error: " : " errors: ")}{Environment.NewLine}{Environment.NewLine}";
                foreach (var error in errors)
                {
                    message = $"{message}{error.Message}{Environment.NewLine}{Environment.NewLine}";
                }
                await dialog.ShowMessage(message: message);
            }
            return;
        }
        var warnings = validation.Where(static f => f.ValidationFeedbackType is ValidationFeedbackType.Warning).ToList();
        // SleepSettings warnings are excluded here because sleep risk is confirmed separately
        // below.
        warnings = warnings.Where(static item => item.PropertyName is not "SleepSettings").ToList();
        if (warnings.Count > 0)
        {
            if (GetService<IOverlayDialogService>(OverlayScope.Desktop) is { } dialog)
            {
                var warningCount = warnings.Count;
                var singular = warningCount is 1;
                var message = $"There {(singular ? "was " : "were ")}{warningCount}{(singular ? " warning: " : " warnings: ")}{Environment.NewLine}{Environment.NewLine}";
                foreach (var warning in warnings)
                {
                    message = $"{message}{warning.Message}{Environment.NewLine}{Environment.NewLine}";
                }
                message = $"{message}Would you like to continue?";
                // Only the first button (Continue) proceeds; closing or Cancel stops. Without a
                // dialog service, warnings don't block.
                if (await dialog.ShowMessage(null, message, "Continue", null, "Cancel") is not DialogResult.First)
                {
                    return;
                }
            }
        }
        ensureCurrent();
        var tradeAction = new AlgoTradeAction(option.AlgoName, parameters, instrument);
        // Item1 and Item3 of the sleep state decide whether the risk prompt is shown and, after
        // creation, whether sleep risk is reported.
        var sleepState = await MITEVEX.ViewModels.Services.DesktopServices.SleepHelper.ComputerIsSetToSleep();
        if (await UIAlgoRepresentationViewModel.ConfirmRiskIfNeeded(UIAlgoRepresentationViewModel.IsRiskState(sleepState.Item1, sleepState.Item3), true) is false)
        {
            return;
        }
        if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmAlgoCreation && GetService<IOverlayDialogService>(OverlayScope.Desktop) is { } algoDialog)
        {
            using var confirmation = new TradeConfirmationViewModel(tradeAction);
            if (await algoDialog.ShowOptionalConfirmationDialog(string.Empty, confirmation, "ConfirmAlgoCreation", "Don't show on algo creation again", "Start " + option.DisplayName, "Cancel") is not DialogResult.First)
            {
                return;
            }
        }
        ensureCurrent();
        // Instantiated under the account's API key id; failure throws so Buy/Sell log it.
        var (ok, algo, _) = await _executionAlgoHelper.InstantiateSessionAlgo(option.AlgoName, account.SWExchangeInfo.KeyDTO.UniqueId);
        if (ok is false || algo is null)
        {
            throw new Exception("Could not instantiate " + option.DisplayName);
        }
        ensureCurrent();
        // Create and Start run on the thread pool, with a last currency check inside each delegate
        // right before the call.
        var created = await Task.Run(() => { ensureCurrent(); return algo.Create(parameters, OrderCreationSource.QuantityOrderbook); });
        if (created.Success is false)
        {
            throw new Exception("Could not create " + option.DisplayName + ": " + created.ErrorMessage);
        }
        if (UIAlgoRepresentationViewModel.IsRiskState(sleepState.Item1, sleepState.Item3))
        {
            UIAlgoRepresentationViewModel.ReportSleepRiskStart(tradeAction.ExchangeName, tradeAction.AlgoName, tradeAction.ApiKeyDTO.AccountName);
        }
        ensureCurrent();
        await Task.Run(() => { ensureCurrent(); return algo.Start(); });
    }

    /// <summary>
    /// Exceptions, including stale-selection aborts, are logged to the UI here so they don't fault
    /// the ReactiveCommand.
    /// </summary>
    private async Task Buy(QuantityOrderbookViewModelItem item) { try { await CreateAndPlaceOrder(BuySell.Buy, item); } catch (Exception e) { await GlobalServices.Logger.Error_UI(e, nameof(Buy)); } }
    private async Task Sell(QuantityOrderbookViewModelItem item) { try { await CreateAndPlaceOrder(BuySell.Sell, item); } catch (Exception e) { await GlobalServices.Logger.Error_UI(e, nameof(Sell)); } }

    // The selection is captured up front; ensureCurrent aborts the order
    // whenever the context has changed while awaiting.
    private async Task CreateAndPlaceOrder(BuySell buySell, QuantityOrderbookViewModelItem item)
    {
        // Re-enters on the dispatcher so all view model state below is read on the UI thread.
        if (!PlatformServices.Dispatcher.CheckAccess())
        {
            await PlatformServices.Dispatcher.InvokeAsync(() => CreateAndPlaceOrder(buySell, item)).Unwrap();
            return;
        }
        var data = QuantityOrderbookDataViewModel;
        var version = Volatile.Read(ref _contextVersion);
        var selectedInstrument = _selectionService.SelectedInstrument?.Instrument;
        // `with { }` makes a new record instance, so later changes to the selected instance don't
        // alter this order's values.
        var instrument = selectedInstrument is not null ? selectedInstrument with { } : null;
        var account = _selectionService.SelectedExchangeAccount;
        var userCurrency = _appliedCurrency ?? string.Empty;
        var reduceOnly = IsReduceOnly;
        var option = SelectedOrderOption ?? throw new Exception("No order type selected");
        // Rejects the click if the context is inactive or replaced, the row is gone, the quantity
        // is not positive, or a change has not finished selecting. It also rejects a changed
        // instrument or base currency since the context was built.
        if (data is not { IsActive: true } || !data.OrderbookViewModelItems.Contains(item) ||
            item.Quantity <= 0 || _readyVersion != version ||
            instrument?.HashCode != data.Instrument?.HashCode ||
            userCurrency != EngineSettingsService.GetUserBaseCurrency())
        {
            throw new InvalidOperationException("The quantity orderbook selection has changed. Please select a current row.");
        }
        // Freezes the row's quantity and prices with the captured version; EnsureCurrent compares
        // it against the live counter.
        var context = new QuantityOrderbookTradeContext(data, item, version, () => Volatile.Read(ref _contextVersion));
        Action ensureCurrent = context.EnsureCurrent;
        var userAccountId = account?.Item1?.UniqueId;
        if (userAccountId is null || instrument is null)
        {
            throw new InvalidOperationException("Account and instrument selection required to trade");
        }
        if (!Subway.TryGetSWExchange(userAccountId, out var accountExchange) || accountExchange is null)
        {
            throw new InvalidOperationException("Could not find selected account");
        }
        if (!accountExchange.TryGetAccountInstrument(instrument.SymbolSW, out var accountInstrument))
        {
            throw new InvalidOperationException("Could not find selected account instrument");
        }
        accountInstrument = accountInstrument with { };
        // Sell quantities are negated before conversion, e.g. a 1000 row sells as -1000 in user
        // currency.
        var quantityInUserCurrency = buySell is BuySell.Sell ? -context.Quantity : context.Quantity;
        // Limit orders use the worst price needed to fill the row's quantity, offer side for Buy
        // and bid side for Sell. Market orders have no price and rely on the best bid or offer.
        decimal? price = option.Kind is QuantityOrderbookOrderKind.Limit
            ? buySell is BuySell.Buy ? context.BuyWorstPrice : context.SellWorstPrice
            : null;
        if (option.Kind is QuantityOrderbookOrderKind.Limit && price is null)
        {
            throw new Exception("There is insufficient orderbook depth to determine a limit price for this quantity");
        }
        var limitPrice = price.GetValueOrDefault();
        // Buy references the best offer and Sell the best bid; with an empty side there is no
        // reference price and the order stops.
        var bbo = buySell is BuySell.Buy ? context.BestOffer : context.BestBid;
        if (bbo is null)
        {
            throw new Exception("Price cannot be determined");
        }
        // The conversion price is the limit price when set, otherwise the best bid or offer.
        Func<Task<(decimal?, string)>> getPrice = () => Task.FromResult((price ?? bbo, string.Empty));
        // Converts the user currency quantity into the instrument's default quantity currency; a
        // null result throws with the conversion path for diagnosis.
        var converted = (await DesktopServices.InstrumentsService.ConvertCurrency(accountInstrument, CurrencyType.User, accountInstrument.DefaultQuantityCurrencyType, quantityInUserCurrency, getPrice));
        ensureCurrent();
        var convertedQuantity = converted.ReturnedValue ?? throw new Exception($"Could not convert from {userCurrency} to {accountInstrument.GetDefaultQuantityCurrency()}. Full path: {converted.Path}");
        // Rounded to the instrument's quantity step before either the algo or the order path uses
        // it.
        var quantity = InstrumentHelper.RoundToQuantityStepSize(instrument, convertedQuantity);
        // Algo templates take the best bid or offer as their reference price and leave here.
        if (option.Kind is QuantityOrderbookOrderKind.AlgoTemplate)
        {
            await CreateAndStartAlgo(option, accountInstrument, accountExchange, quantity, buySell, bbo.Value, reduceOnly, ensureCurrent);
            return;
        }

        Func<Task<decimal?>> getConvertedPrice = async () => (await DesktopServices.InstrumentsService.ConvertCurrency(accountInstrument, CurrencyType.User, CurrencyType.Quantity, quantityInUserCurrency, getPrice)).ReturnedValue;
        Func<Task<decimal?>> minimumPriceInDefaultQuantityCurrency = () => Task.FromResult<decimal?>(price ?? bbo);
        // The snapshot subscription is added to _tradeSubscriptions, so DisposeDataAsync can
        // release it if the context is retired mid-order.
        Func<Task<OrderBookSnapshot>> requestOrderBookTopSnapshot = () => FirstOrderbookSnapshot.ReadAsync(
            (type, callback) => DesktopServices.InstrumentsService.SubscribeToSWFullOrderBook(type, accountInstrument, callback, (OrderbookQuantityCurrencyType)accountInstrument.DefaultQuantityCurrencyType),
            _tradeSubscriptions, ensureCurrent);

        // Reduce-only is dropped in hedge mode, matching the algo path.
        SWPlaceOrder order = option.Kind is QuantityOrderbookOrderKind.Limit
            ? new SWPlaceLimitOrder
            {
                Quantity = quantity,
                Price = limitPrice,
                OrderSide = new UpdateTradeActionParameters(buySell, Math.Abs(quantity), reduceOnly, accountInstrument.HedgeMode).GetOrderSide(),
                SymbolSW = accountInstrument.SymbolSW,
                MarginMode = accountInstrument.MarginMode,
                TimeInForce = option.TimeInForce,
                ReduceOnly = !accountInstrument.HedgeMode && reduceOnly
            }
            : new SWPlaceMarketOrder
            {
                Quantity = quantity,
                OrderSide = new UpdateTradeActionParameters(buySell, Math.Abs(quantity), reduceOnly, accountInstrument.HedgeMode).GetOrderSide(),
                SymbolSW = accountInstrument.SymbolSW,
                MarginMode = accountInstrument.MarginMode,
                ReduceOnly = !accountInstrument.HedgeMode && reduceOnly
            };

        // Sizing may split the order into several; the count decides single versus batch placement
        // below.
        var correctlySizedOrders = await ExchangeUtils.GetCorrectlySizedOrders(
            _currencyConverter,
            accountInstrument,
            order,
            minimumPriceInDefaultQuantityCurrency,
            getConvertedPrice,
            requestOrderBookTopSnapshot);
        ensureCurrent();
        var processedOrderTradeAction = new PlaceOrderTradeActionWithCorrectlySizedOrders(accountExchange.SWExchangeInfo.KeyDTO,
                                                                        accountInstrument,
                                                                        order,
                                                                        correctlySizedOrders);

        // Confirmation is optional per user setting and is skipped when no dialog service is
        // available.
        if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderPlacement &&
            GetService<IOverlayDialogService>(OverlayScope.Desktop) is { } orderPlacementDialogService)
        {
            using var confirmTradeAction = new TradeConfirmationViewModel(processedOrderTradeAction);
            if (await orderPlacementDialogService.ShowOptionalConfirmationDialog(string.Empty, confirmTradeAction, "ConfirmOrderPlacement", "Don't show on place order again") is not DialogResult.First)
            {
                return;
            }
        }

        // Last check before sending, since the confirmation dialog can stay open through selection
        // changes.
        ensureCurrent();
        if (correctlySizedOrders.Count == 1)
        {
            await accountExchange.PlaceOrder(correctlySizedOrders.First());
        }
        else
        {
            await accountExchange.PlaceBatchOrder(correctlySizedOrders);
        }
    }

    public Task InitializeAsync() => Task.CompletedTask;
    public Task StartAsync() => Task.CompletedTask;
    /// <summary>
    /// A fresh observable is built on each resume, so every resume re-subscribes to selections and
    /// settings.
    /// </summary>
    public Task ResumeAsync() => _lifecycle.ResumeAsync(ObserveSelections());
    public Task PauseAsync() => _lifecycle.PauseAsync();

    /// <summary>
    /// Each emission first bumps _contextVersion, so in-flight selects and orders see the change
    /// before SelectAsync runs again.
    /// </summary>
    private IObservable<Unit> ObserveSelections() => Observable.Create<Unit>(observer =>
    {
        var changed = () =>
        {
            Interlocked.Increment(ref _contextVersion);
            observer.OnNext(Unit.Default);
        };
        var disposables = new CompositeDisposable(
            _settingsChanges.Subscribe(_ => changed()),
            _selectionService.SelectedInstrumentChanged.Subscribe(_ => changed()),
            _selectionService.SelectedExchangeAccountChanged.Subscribe(_ => changed()));
        // Settings services use callback registration, so each is undone explicitly in the
        // disposable below when the subscription ends.
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.SubscribeForever, OnUISettingsUpdated);
        DesktopServices.TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.SubscribeForever, OnTradingDefaultsUpdated);
        EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.SubscribeForever, OnEngineSettingsUpdated);
        disposables.Add(Disposable.Create(() =>
        {
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.UnsubscribeForever, OnUISettingsUpdated);
            DesktopServices.TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.UnsubscribeForever, OnTradingDefaultsUpdated);
            EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.UnsubscribeForever, OnEngineSettingsUpdated);
        }));
        // Emits once on subscribe so the panel selects immediately without waiting for a change.
        changed();
        return disposables;
    });

    /// <summary>
    /// Synchronize serializes OnNext calls, so settings callbacks arriving on different threads
    /// can't overlap.
    /// </summary>
    private readonly ISubject<Unit> _settingsChanges = Subject.Synchronize(new Subject<Unit>());
    private Task OnEngineSettingsUpdated(EngineSettingsDTO _) { _settingsChanges.OnNext(Unit.Default); return Task.CompletedTask; }
    private Task OnUISettingsUpdated(UISettingsDTO _) { _settingsChanges.OnNext(Unit.Default); return Task.CompletedTask; }
    private Task OnTradingDefaultsUpdated(TradingDefaultsSettingsDTO _) { _settingsChanges.OnNext(Unit.Default); return Task.CompletedTask; }

    public Task StopAsync()
    {
        // Stopping always runs on the dispatcher, like selection and disposal.
        return PlatformServices.Dispatcher.CheckAccess() ? StopCoreAsync() : PlatformServices.Dispatcher.InvokeAsync(StopCoreAsync).Unwrap();
    }

    private async Task StopCoreAsync()
    {
        // The finally disposes the account panel and commands even if lifecycle teardown throws.
        try { await _lifecycle.StopAsync(); }
        finally
        {
            AccountInformation.Dispose();
            _disposables.Dispose();
        }
    }

    /// <summary>
    /// Starts at -1, below any version, so no trade can pass the ready check before the first
    /// select completes.
    /// </summary>
    private long _readyVersion = -1;
    /// <summary>
    /// Last sorted quantities applied to the context; empty until the first build.
    /// </summary>
    private decimal[] _appliedQuantities = [];
    /// <summary>
    /// Orderbook subscriptions opened while sizing orders, released by DisposeDataAsync.
    /// </summary>
    private readonly List<OrderbookSubscription> _tradeSubscriptions = new();
    private readonly CompositeDisposable _disposables = new();

    // Advancing the version directly from these property notifications gives the
    // user change priority over any selection currently awaiting a service.
    partial void OnSelectedOrderOptionChanged(QuantityOrderbookOrderOption? value) { var publishable = _readyVersion == Volatile.Read(ref _contextVersion); var next = Interlocked.Increment(ref _contextVersion); if (publishable) { _readyVersion = next; } UpdateReduceOnlySupport(); }
    /// <summary>
    /// Like the option handler, a user change advances _contextVersion so in-flight orders abort.
    /// _readyVersion follows only if it was already current. Example: ready 5, version 5 → both 6.
    /// During a pending select, ready 5, version 7 → version 8, ready stays 5.
    /// </summary>
    partial void OnIsReduceOnlyChanged(bool value) { var publishable = _readyVersion == Volatile.Read(ref _contextVersion); var next = Interlocked.Increment(ref _contextVersion); if (publishable) { _readyVersion = next; } }
}

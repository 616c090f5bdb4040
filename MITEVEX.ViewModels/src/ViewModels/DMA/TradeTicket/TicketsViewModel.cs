/*
 * Keeps a set of order-entry tickets for the selected instrument, all sharing one
 * TicketDataViewModel. The constructor builds the tickets and selects the first one enabled for
 * both the purpose and the user's exchange. It then wires reactive pipelines: instrument changes
 * refresh or replace the shared ticket data and re-check the selected ticket, clicked book data
 * fills quantities or the limit price, and the selected ticket's order limits are mirrored onto
 * the ticket data. Quantity commands set or add rounded amounts per currency type, depending on a
 * UI setting. UpdateFromTradeAction selects a ticket, switches the instrument and then prefills
 * the fields.
 */
using MITEVEX.Models.Interfaces.Algos.Execution;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI.Binding.Generated;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo;
using MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.WebService.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using ReactiveUI;

public partial class TicketsViewModel : 
    ViewModelBase, 
    IDisposable
{
    /// <summary>
    /// Used for fiat conversion in SetQuantity and passed into every TicketDataViewModel this class
    /// creates.
    /// </summary>
    private readonly ITheCurrencyConverter _currencyConverter;
    /// <summary>
    /// Source of instrument changes, clicked book data and the selected exchange account used for
    /// the billing check.
    /// </summary>
    private readonly InstrumentSelectionService _selectionService;
    /// <summary>
    /// Order matters: GetFirstAvailableTicket returns the first enabled entry, so list order
    /// decides the default ticket.
    /// </summary>
    public ObservableCollection<TicketViewModelBase> TradeTickets { get; } = new();
    public PremiumButton.PremiumButtonViewModel PremiumButton { get; }
    /// <summary>
    /// Owns the subscriptions and PremiumButton; disposing it in Dispose ends all pipelines set up
    /// in the constructor.
    /// </summary>
    private readonly CompositeDisposable _disposable;

    /// <summary>
    /// NotifyPropertyChangedFor raises a change for QuickFillQuantityCommand, so bindings re-read
    /// which command it returns whenever this flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuickFillQuantityCommand))]
    public partial bool IncrementQuantitiesOnQuickFill { get; private set; }
    [ObservableProperty]
    public partial bool ShowQuantityIncrementButtons { get; private set; }
    public ICommand IncrementQuantityCommand { get; }
    public ICommand SetQuantityCommand { get; }
    /// <summary>
    /// Example: with the flag true, a quick-fill value of 5 adds 5 to the current quantity; with it
    /// false, the quantity becomes 5.
    /// </summary>
    public ICommand QuickFillQuantityCommand => IncrementQuantitiesOnQuickFill ? IncrementQuantityCommand : SetQuantityCommand;
    [ObservableProperty]
    public partial TicketViewModelBase? SelectedTradeTicket { get; set; }
    [ObservableProperty]
    public partial TicketDataViewModel? TicketData { get; set; }
    /// <summary>
    /// Result of the billing policy check in UpdateCanUserTradeTicketType; it reads true until that
    /// asynchronous check first completes.
    /// </summary>
    [ObservableProperty]
    public partial bool UserCanTradeTicketType { get; private set; } = true;
    [ObservableProperty]
    public partial bool IsGuestUser { get; private set; }
    public List<BuySell> BuySellOptions { get; }

    /// <summary>
    /// Order of steps matters: TicketData must exist before the tickets that share it, and the
    /// tickets before GetFirstAvailableTicket picks one.
    /// </summary>
    public TicketsViewModel(ITheCurrencyConverter currencyConverter, IExecutionAlgoHelper algoHelper, InstrumentSelectionService selectionService, TicketsPurpose purpose)
    {
        BuySellOptions =
        [
            BuySell.Buy,
            BuySell.Sell
        ];
        _disposable = [];

        _currencyConverter = currencyConverter;
        _selectionService = selectionService;
        // Both commands take the CurrencyValueViewModelItem passed as the command parameter by the
        // view.
        IncrementQuantityCommand = ReactiveCommand.CreateFromTask<Helpers.CurrencyValueViewModelItem>(IncrementQuantity);
        SetQuantityCommand = ReactiveCommand.CreateFromTask<Helpers.CurrencyValueViewModelItem>(SetQuantity);
        PremiumButton = new PremiumButton.PremiumButtonViewModel()
            .DisposeWith(_disposable);
        // WhenAnyValue emits the current values at once, so the billing check also runs during
        // construction; Property1 is IsGuest, which is copied to IsGuestUser.
        PremiumButton.WhenAnyValue(
                x => x.IsGuest,
                x => x.HasTrialVolume,
                x => x.TrialVolumeExpired)
            .Do(x =>
            {
                IsGuestUser = x.Property1;
            })
            .Subscribe(async x =>
            {
                // The async lambda becomes async void, so any exception is caught and logged here,
                // because it could not reach the observable.
                try
                {
                    await UpdateCanUserTradeTicketType();
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error_UI(e, ".ctor");
                }
            })
            .DisposeWith(_disposable);
        ((IBillingCredentials)DesktopServices.Credentials).SubscribeToBillingAccountBlockedChanged(SWSubscribeType.Subscribe, BillingAccountBlockedChanged);
        // Unsubscribed in Dispose; UpdateSettings is the same delegate in both calls.
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, UpdateSettings);
        var settings = DesktopServices.UISettingsService.GetUISettingsClone();
        // Applies the current settings at start; because UpdateSettings posts to the dispatcher,
        // the two flags change after this call returns.
        _ = UpdateSettings(settings);
        // One instance is shared by every ticket; UpdateTicketData may replace it and then hands
        // the new one to each ticket.
        TicketData = new(currencyConverter, selectionService.SelectedInstrument);
        TradeTickets.Add(new LimitOrderTicketViewModel(TicketData, purpose));
        TradeTickets.Add(new MarketOrderTicketViewModel(TicketData, purpose));
        TradeTickets.Add(new SmartTWAPTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new AdaptiveChaseTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new LimitChaseTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new TimeSliceTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new WickCatcherTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new IcebergTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new SwarmTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new ScaleTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new POVTicketViewModel(TicketData, purpose, algoHelper));
        TradeTickets.Add(new QuickTradeTicketViewModel(TicketData, purpose));
        // A missing signed-in user yields false, so this ticket is added only when the permission
        // is present.
        if (((IBillingCredentials)DesktopServices.Credentials).SignedInUser?.Permissions.Contains(Permission.TheBusyBastard) ?? false)
            TradeTickets.Add(new BusyBastardTicketViewModel(TicketData, purpose, algoHelper));
        // Can be null when no ticket is enabled for both the purpose and the exchange.
        SelectedTradeTicket = GetFirstAvailableTicket();
        // The Do steps run in order for each change, but the first lambda is async void, so the
        // later steps can run before UpdateTicketData finishes after its first await.
        selectionService.SelectedInstrumentChanged
            .Do(async x =>
            {
                try
                {
                    await UpdateTicketData(x);
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error_UI(e, ".ctor");
                }
            })
            .Do(x =>
            {
                SwitchTicketsIfUserCannotTradeOnExchange();
            })
            .Do(x =>
            {
                // Called directly with a null sender to re-run the billing check for the new
                // instrument's account.
                UserServiceOnAcknowledgedBillingPoliciesChanged(null, EventArgs.Empty);
            })
            .Subscribe()
            .DisposeWith(_disposable);
        // Clicks with no quantity currency are ignored; quantity clicks fill a quantity, and price
        // clicks set the limit price.
        selectionService.DataClicked
            .Do(x =>
            {
                if(x.QtyCurrency is null)
                    return;
                if(x.dataOrigin == InstrumentSelectionService.DataOrigin.TotalQty || x.dataOrigin == InstrumentSelectionService.DataOrigin.Qty)
                {
                    // Example: a Qty click writes x.Qty, while a TotalQty click writes x.TotalQty.
                    var value = x.dataOrigin == InstrumentSelectionService.DataOrigin.Qty ? x.Qty : x.TotalQty;
                    // A default-currency match writes QuantityDefault; otherwise a listed
                    // alternate currency is selected before its quantity is written; any other
                    // currency changes nothing.
                    if (x.QtyCurrency == TicketData.CurrencyDefault)
                    {
                        TicketData.QuantityDefault = value;
                        return;
                    }
                    if(TicketData.AlternateCurrencies.Contains(x.QtyCurrency))
                    {
                        TicketData.CurrencyAlternate = x.QtyCurrency;
                        TicketData.QuantityAlternate = value;
                        return;
                    }
                }
                else if(x.dataOrigin == InstrumentSelectionService.DataOrigin.Price)
                {
                    TicketData.LimitPrice = x.Price;
                }
            })
            .Subscribe()
            .DisposeWith(_disposable);
        // Limit and Quick tickets turn UseLimitPrice on and all others turn it off; the billing
        // check reruns because its creation source comes from the selected ticket.
        this.WhenAnyValue(x => x.SelectedTradeTicket)
             .WhereNotNull()
            .Select(x => x.TicketType == TradeTicketType.Limit || x.TicketType == TradeTicketType.Quick)
            .Where(x => TicketData != null)
            .Do(x =>
            {
                TicketData.UseLimitPrice = x;
            })
            .Subscribe(async x => 
            {
                try
                {
                    await UpdateCanUserTradeTicketType();
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error_UI(e, ".ctor");
                }
            })
            .DisposeWith(_disposable);
        // These six bindings copy the selected ticket's limits and support flags onto TicketData,
        // and the chained path re-fires when SelectedTradeTicket itself changes.
        this.WhenAnyValue(x => x.SelectedTradeTicket.MaxOrderQuantity)
            .BindTo(this, x => x.TicketData.MaxOrderQuantity)
            .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.SelectedTradeTicket.MaxOrderValue)
            .BindTo(this, x => x.TicketData.MaxOrderValue)
            .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.SelectedTradeTicket.MinOrderQuantity)
            .BindTo(this, x => x.TicketData.MinOrderQuantity)
            .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.SelectedTradeTicket.MinOrderValue)
            .BindTo(this, x => x.TicketData.MinOrderValue)
            .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.SelectedTradeTicket.IsReduceOnlySupported)
            .BindTo(this, x => x.TicketData.IsReduceOnlySupported)
            .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.SelectedTradeTicket.IsPostOnlySupported)
            .BindTo(this, x => x.TicketData.IsPostOnlySupported)
            .DisposeWith(_disposable);
    }

    /// <summary>
    /// Callback for billing-account-blocked changes, registered in the constructor and removed in
    /// Dispose.
    /// </summary>
    private async Task BillingAccountBlockedChanged()
    {
        try
        {
            await UpdateCanUserTradeTicketType();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(BillingAccountBlockedChanged));
        }
    }

    /// <summary>
    /// Async void event handler, so errors are logged here; the constructor's instrument pipeline
    /// also calls it directly.
    /// </summary>
    private async void UserServiceOnAcknowledgedBillingPoliciesChanged(object? sender, EventArgs e)
    {
        try
        {
            await UpdateCanUserTradeTicketType();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(UserServiceOnAcknowledgedBillingPoliciesChanged));
        }
    }

    /// <summary>
    /// RelayCommand generates a command for this method; if TicketData is null, the resulting
    /// exception is caught and logged.
    /// </summary>
    [RelayCommand]
    private async Task Clear()
    {
        try
        {
            TicketData!.ClearQuantities();
        }
        catch (Exception e)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(Clear));
        }
    }

    /// <summary>
    /// Adds the rounded absolute value to whichever quantity field matches the currency's type.
    /// </summary>
    private async Task IncrementQuantity(Helpers.CurrencyValueViewModelItem currencyValue)
    {
        try
        {
            if (TicketData is null || currencyValue is null)
                return;
            // An alternate currency is made current before the amount is applied.
            if(TicketData.AlternateCurrencies.Contains(currencyValue.Currency))
            {
                TicketData.CurrencyAlternate = currencyValue.Currency;
            }
            var cType = TicketData.GetTypeFromCurrency(currencyValue.Currency);
            // The default increment applies only when the currency's type equals the default type;
            // every other type uses the alternate increment.
            var incrementSize = cType == TicketData.CurrencyTypeDefault
                ? TicketData.IncrementSizeDefault
                : TicketData.IncrementSizeAlternate;
            // Math.Abs turns -0.37 into 0.37 before rounding to the increment; a null Value gives
            // a null amount.
            decimal? incrementAmount = currencyValue.Value is { } value
                ? NumberUtils.RoundDownToNearestValue(Math.Abs(value), incrementSize)
                : null;
            switch (cType)
            {
                case CurrencyType.Base:
                    // A missing quantity counts as 0 (null plus 0.5 gives 0.5), but a null amount
                    // makes the lifted sum null, which clears the field.
                    TicketData.QuantityBase = (TicketData.QuantityBase ?? 0) + incrementAmount;
                    break;
                case CurrencyType.Quote:
                    TicketData.QuantityQuote = (TicketData.QuantityQuote ?? 0) + incrementAmount;
                    break;
                case CurrencyType.Contract:
                    TicketData.QuantityContract = (TicketData.QuantityContract ?? 0) + incrementAmount;
                    break;
                case CurrencyType.User:
                    TicketData.QuantityUser = (TicketData.QuantityUser ?? 0) + incrementAmount;
                    break;
                case CurrencyType.Multiplier:
                    TicketData.QuantityMultiplier = (TicketData.QuantityMultiplier ?? 0) + incrementAmount;
                    break;
                // Any other currency type, such as Fiat, leaves every quantity unchanged.
                default:
                    break;
            }
        }
        catch (Exception e)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(IncrementQuantity));
        }
    }

    /// <summary>
    /// Like IncrementQuantity, but it replaces the quantity instead of adding to it, and it first
    /// converts fiat amounts.
    /// </summary>
    private async Task SetQuantity(Helpers.CurrencyValueViewModelItem currencyValue)
    {
        try
        {
            if (TicketData is null || currencyValue is null)
                return;
            // An instrument is needed for its quote currency, exchange and site in the conversion
            // below.
            if(TicketData.SelectedInstrument?.Instrument == null)
                return;
            var cType = TicketData.GetTypeFromCurrency(currencyValue.Currency);
            // A fiat amount is converted into the instrument's quote currency, and the method
            // re-enters with the converted value in that currency.
            if(cType == CurrencyType.Fiat)
            {
                var converted = await _currencyConverter.ConvertCurrency(currencyValue.Currency, TicketData.SelectedInstrument.Instrument.QuoteCurrency, currencyValue.Value, TicketData.SelectedInstrument.ExchangeName, TicketData.SelectedInstrument.Site);
                // new(...) builds a CurrencyValueViewModelItem from the converted value and the
                // quote currency.
                await SetQuantity(new(converted.ReturnedValue, TicketData.SelectedInstrument.Instrument.QuoteCurrency));
                return;
            }
            if(TicketData.AlternateCurrencies.Contains(currencyValue.Currency))
            {
                TicketData.CurrencyAlternate = currencyValue.Currency;
            }
            var incrementSize = cType == TicketData.CurrencyTypeDefault
                ? TicketData.IncrementSizeDefault
                : TicketData.IncrementSizeAlternate;
            decimal? incrementAmount = currencyValue.Value is { } value
                ? NumberUtils.RoundDownToNearestValue(Math.Abs(value), incrementSize)
                : null;
            // Overwrites the matching field; a null amount clears it.
            switch (cType)
            {
                case CurrencyType.Base:
                    TicketData.QuantityBase = incrementAmount;
                    break;
                case CurrencyType.Quote:
                    TicketData.QuantityQuote = incrementAmount;
                    break;
                case CurrencyType.Contract:
                    TicketData.QuantityContract = incrementAmount;
                    break;
                case CurrencyType.User:
                    TicketData.QuantityUser = incrementAmount;
                    break;
                case CurrencyType.Multiplier:
                    TicketData.QuantityMultiplier = incrementAmount;
                    break;
                default:
                    break;
            }
        }
        catch (Exception e)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(SetQuantity));
        }
    }

    /// <summary>
    /// Time shows nothing, the two chase and TWAP types get their own info dialogs, listed types
    /// show their description text, and any other type throws.
    /// </summary>
    [RelayCommand]
    private async Task ShowTicketDescription()
    {
        try
        {
            if (SelectedTradeTicket == null)
                return;
            switch (SelectedTradeTicket.TicketType)
            {
                case TradeTicketType.Time:
                    await Task.CompletedTask;
                    break;
                case TradeTicketType.Chase:
                    // Disposed only after the awaited dialog returns.
                    var adaptiveChaseinfoVM = new AlgoInfoAdaptiveChaseViewModel();
                    await DesktopServices.WindowDialogService.ShowDialog(string.Empty, adaptiveChaseinfoVM);
                    adaptiveChaseinfoVM.Dispose();
                    break;
                case TradeTicketType.SmartTwap:
                    // Disposed once the awaited dialog closes, which stops its clock.
                    var smartTwapInfoVM = new AlgoInfoSmartTWAPViewModel();
                    await DesktopServices.WindowDialogService.ShowDialog(string.Empty, smartTwapInfoVM);
                    smartTwapInfoVM.Dispose();
                    break;
                case TradeTicketType.Limit:
                case TradeTicketType.Iceberg:
                case TradeTicketType.LimitChase:
                case TradeTicketType.Market:
                case TradeTicketType.PercentOfVol:
                case TradeTicketType.Quick:
                case TradeTicketType.Scale:
                case TradeTicketType.Swarm:
                case TradeTicketType.TimeSlice:
                case TradeTicketType.WickCatcher:
                    // Shows the selected ticket's own TicketDescription as a plain message dialog.
                    await DesktopServices.WindowDialogService.ShowDialog("Info", SelectedTradeTicket.TicketDescription, "OK");
                    break;
                default:
                    // Caught by the catch below and logged, so the command itself does not fault.
                    throw new Exception("Unexpected TradeTicketType: " + SelectedTradeTicket.TicketType);
            }
        }
        catch(Exception e)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(ShowTicketDescription));
        }
    }

    /// <summary>
    /// Both flags are set through the UI dispatcher; the completed Task lets this match the
    /// Task-returning settings callback.
    /// </summary>
    private Task UpdateSettings(UISettingsDTO settings)
    {
        PlatformServices.Dispatcher.Post(() =>
        {
            IncrementQuantitiesOnQuickFill = settings.QuickFillAddsToCurrentValue;
            ShowQuantityIncrementButtons = settings.PriceSelectorShowIncrmementButtons;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tries an in-place update first; otherwise it disposes the old data and builds a new one that
    /// keeps the side, the reduce-only flag and the selected ticket's limits.
    /// </summary>
    private async Task UpdateTicketData(InstrumentViewModel? instruemntVM)
    {
        // True means the existing instance took the new instrument and nothing else is needed.
        var updated = TicketData!.TryUpdateSelectedInstrumentAndAccount(instruemntVM);
        if (updated)
            return;
        var isReduceOnly = TicketData.IsReduceOnly;
        var buySell = TicketData.SelectedBuySell;
        // The old instance is disposed before the replacement is assigned and handed out.
        await TicketData.DisposeAsync();
        TicketData = new TicketDataViewModel(_currencyConverter, instruemntVM)
        {
            SelectedBuySell = buySell,
            IsReduceOnly = isReduceOnly,
            MaxOrderQuantity = SelectedTradeTicket?.MaxOrderQuantity,
            MaxOrderValue = SelectedTradeTicket?.MaxOrderValue,
            MinOrderQuantity = SelectedTradeTicket?.MinOrderQuantity,
            MinOrderValue = SelectedTradeTicket?.MinOrderValue,
            IsReduceOnlySupported = SelectedTradeTicket?.IsReduceOnlySupported ?? false
        };
        // Without this loop, every ticket would keep pointing at the disposed instance.
        foreach (var tradeTicket in TradeTickets)
        {
            tradeTicket.TicketData = TicketData;
        }
    }

    /// <summary>
    /// Reselects only when the current ticket is null, disabled for the purpose or disabled for the
    /// user on the exchange; the result can still be null.
    /// </summary>
    private void SwitchTicketsIfUserCannotTradeOnExchange()
    {
        Func<TicketViewModelBase?, bool> NeedsSwitching = tradeTicket =>
        {
            if (tradeTicket == null)
                return true;
            if (!tradeTicket.IsTicketEnabledForPurpose)
                return true;
            if (!tradeTicket.IsTicketEnabledForUserOnExchange)
                return true;
            return false;
        };
        if (!NeedsSwitching(SelectedTradeTicket))
            return;
        SelectedTradeTicket = GetFirstAvailableTicket();
    }

    /// <summary>
    /// Example: with no selected ticket the source is OrderBook alone; otherwise the ticket's
    /// creation source is ORed in. A missing account sends 0 for both the account and the site.
    /// </summary>
    private async Task UpdateCanUserTradeTicketType()
    {
        try
        {
            var source = OrderCreationSource.OrderBook;
            {
                source |= SelectedTradeTicket?.TicketCreationSource ?? source;
            }
            UserCanTradeTicketType = await DesktopServices.BillingPolicy.AllowUserToPlaceOrderFrom(_selectionService.SelectedExchangeAccount?.Item2 ?? 0, _selectionService.SelectedExchangeAccount?.Item1?.Site ?? 0, source);
        }
        catch (Exception e)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, nameof(UpdateCanUserTradeTicketType));
        }
    }

    /// <summary>
    /// The first ticket in TradeTickets order that is enabled both ways, or null if none is.
    /// </summary>
    private TicketViewModelBase? GetFirstAvailableTicket()
    {
        return TradeTickets.FirstOrDefault(x => x.IsTicketEnabledForUserOnExchange && x.IsTicketEnabledForPurpose);
    }

    /// <summary>
    /// Exceptions thrown here (unsupported action, unknown algo, missing permission or missing
    /// instrument) are not caught, so they reach the caller.
    /// </summary>
    public async Task UpdateFromTradeAction(TradeAction tradeAction)
    {
        var isTheBusyBastardAllowedToBeUsed = ((IBillingCredentials)DesktopServices.Credentials).SignedInUser?.Permissions.Contains(Permission.TheBusyBastard) ?? false;
        switch (tradeAction)
        {
            case PlaceOrderTradeAction placeOrder:
                {
                    // Limit orders map to the limit ticket, and market or max-slippage IOC orders
                    // map to the market ticket; any other order gives null and then throws.
                    TicketViewModelBase? ticketToSelect = placeOrder.Order switch
                    {
                        SWPlaceLimitOrder => (TicketViewModelBase?)TradeTickets.OfType<LimitOrderTicketViewModel>().FirstOrDefault(),
                        SWPlaceMarketOrder or SWPlaceMaxPercentSlippageIOCLimitOrder => TradeTickets.OfType<MarketOrderTicketViewModel>().FirstOrDefault(),
                        _ => null
                    } ?? throw new NotSupportedException($"Unexpected TradeAction type: {tradeAction.GetType().Name}");
                    SelectedTradeTicket = ticketToSelect;
                }
                break;
            case AlgoTradeAction algoAction:
                {
                    // Checked before the lookup so a missing permission raises its own exception,
                    // since the ticket would be absent from TradeTickets anyway.
                    if (algoAction.AlgoName == ExecutionAlgoName.TheBusyBastard && !isTheBusyBastardAllowedToBeUsed)
                    {
                        throw new UnauthorizedAccessException("You do not have permission to use TheBusyBastard.");
                    }
                    TicketViewModelBase? ticketToSelect = algoAction switch
                    {
                        { AlgoName: ExecutionAlgoName.SmartTWAP } => (TicketViewModelBase?)TradeTickets.OfType<SmartTWAPTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.AdaptiveChase } => TradeTickets.OfType<AdaptiveChaseTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.LimitChase } => TradeTickets.OfType<LimitChaseTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.TimeSlice } => TradeTickets.OfType<TimeSliceTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.TheWickCatcher } => TradeTickets.OfType<WickCatcherTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.Iceberg } => TradeTickets.OfType<IcebergTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.Swarm } => TradeTickets.OfType<SwarmTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.Scale } => TradeTickets.OfType<ScaleTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.POV } => TradeTickets.OfType<POVTicketViewModel>().FirstOrDefault(),
                        { AlgoName: ExecutionAlgoName.TheBusyBastard } => TradeTickets.OfType<BusyBastardTicketViewModel>().FirstOrDefault(),
                        _ => throw new NotSupportedException($"Unexpected ExecutionAlgoName: {algoAction.AlgoName}")
                    } ?? throw new NotSupportedException($"Unexpected TradeAction type: {tradeAction.GetType().Name}");
                    SelectedTradeTicket = ticketToSelect;
                }
                break;
            default:
                throw new NotSupportedException($"Unexpected TradeAction type: {tradeAction.GetType().Name}");
        }

        var instrumentVM = await DesktopServices.InstrumentsService
            .GetInstrumentViewModel(
                tradeAction.SymbolSW,
                tradeAction.ExchangeName,
                tradeAction.ApiKeyDTO)
            ?? throw new Exception($"Could not find InstrumentViewModel for symbol {tradeAction.SymbolSW}, exchange {tradeAction.ExchangeName}, site {tradeAction.ApiKeyDTO?.Site}");
        // Selecting the instrument drives the SelectedInstrumentChanged pipeline, which may
        // replace TicketData.
        await _selectionService.Select(instrumentVM);
        // Waits for the ticket data to finish initialising before the prefilled values are
        // written.
        await TicketData!.WaitForInitialise;

        // The sign of the volume is dropped, so -3 becomes 3, and the side comes from BuySell.
        TicketData.QuantityDefault = Math.Abs(tradeAction.OrderVolume);
        TicketData.SelectedBuySell = tradeAction.BuySell;
        // Reduce-only is set when the action asks for it or when its side is a closing side.
        TicketData.IsReduceOnly = tradeAction.ReduceOnly || tradeAction.OrderSide == OrderSide.SELL_CLOSE || tradeAction.OrderSide == OrderSide.BUY_CLOSE;
        // Ticket-specific settings are applied last, after the shared fields are filled.
        SelectedTradeTicket?.SetupFromTradeAction(tradeAction);
    }

    /// <summary>
    /// Removes the service callbacks, disposes each ticket, ends all subscriptions and finally
    /// disposes the ticket data.
    /// </summary>
    public void Dispose()
    {
        DesktopServices.UserService.AcknowledgedBillingPoliciesChanged -= UserServiceOnAcknowledgedBillingPoliciesChanged;
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, UpdateSettings);
        ((IBillingCredentials)DesktopServices.Credentials).SubscribeToBillingAccountBlockedChanged(SWSubscribeType.Unsubscribe, BillingAccountBlockedChanged);
        foreach (var ticket in TradeTickets)
        {
            ticket.Dispose();
        }
        _disposable.Dispose();
        // Dispose is synchronous, so the returned ValueTask is not awaited.
        TicketData?.DisposeAsync();
    }
}

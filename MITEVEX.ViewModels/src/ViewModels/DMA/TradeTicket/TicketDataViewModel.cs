/*
 * Keeps one trade ticket's quantity, price and validation state in step with the instrument's
 * market feeds and the user's settings. Feed callbacks push order book, metadata, best bid/offer
 * and trade updates into subjects. The constructor samples those subjects onto the main thread,
 * where they update prices, pre-trade metrics and readiness. Property watchers chain together: an
 * edit to the default or alternate quantity is written into the matching per-currency field,
 * SyncQuantities converts it into the other currencies and writes both display slots back, and
 * SetQuantityFeedback checks the result against limits and step sizes. A re-entry flag stops these
 * writes from cascading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using DynamicData;

using ReactiveUI;

using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.Enums;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket
{
    public partial class TicketDataViewModel : 
        ViewModelBase, 
        IAsyncDisposable
    {
        #region Properties which dictate the UI
        /// <summary>
        /// Set once by the constructor and only replaced by TryUpdateSelectedInstrumentAndAccount
        /// with an instrument of the same hash code, so the feed subscriptions made for it stay
        /// valid.
        /// </summary>
        [ObservableProperty] public partial InstrumentViewModel SelectedInstrument { get; private set; }
        /// <summary>
        /// Null unless the instrument is an account instrument whose exchange can be found, so
        /// views must handle a ticket with no account.
        /// </summary>
        [ObservableProperty] public partial ISWExchange SelectedAccount { get; private set; }

        //Currency Selection
        public ObservableCollection<string> AlternateCurrencies { get; } = new ObservableCollection<string>();

        //User can show different quantities based on settings
        [ObservableProperty] public partial bool IsDefaultQuantityEntryAllowed { get; private set; }
        /// <summary>
        /// These two flags come from the UI setting's quantity input view in UpdateUserSettings; a
        /// setting value outside the three handled cases leaves both flags as they were.
        /// </summary>
        [ObservableProperty] public partial bool IsAlternateQuantityEntryAllowed { get; private set; }

        /// <summary>
        /// The five quick-fill buttons are rebuilt on each settings update from the sorted
        /// quick-trade list, and unused slots hold zero in the user's base currency.
        /// </summary>
        [ObservableProperty] public partial CurrencyValueViewModelItem QuickFillQuantity1 { get; private set; }
        [ObservableProperty] public partial CurrencyValueViewModelItem QuickFillQuantity2 { get; private set; }
        [ObservableProperty] public partial CurrencyValueViewModelItem QuickFillQuantity3 { get; private set; }
        [ObservableProperty] public partial CurrencyValueViewModelItem QuickFillQuantity4 { get; private set; }
        [ObservableProperty] public partial CurrencyValueViewModelItem QuickFillQuantity5 { get; private set; }


        #endregion

        #region Quantity Properties

        /// <summary>
        /// Receives the instrument, default quantity, sweep estimates and volume share from this
        /// view model, and is disposed with it.
        /// </summary>
        public PreTradeMetricsViewModel PreTradeMetrics { get; private set; } = new PreTradeMetricsViewModel();

        /// <summary>
        /// The number of quantities in the default and support currencies can be modified
        /// </summary>
        [ObservableProperty] public partial decimal? QuantityDefault { get; set; }

        /// <summary>
        /// The number of quantities in the default and support currencies can be modified
        /// </summary>
        [ObservableProperty] public partial decimal? QuantityAlternate { get; set; }

        //Values in the currencies
        [ObservableProperty] public partial decimal? QuantityBase { get; set; }
        /// <summary>
        /// The per-currency fields below are the ones SyncQuantities converts between; a change to
        /// any of them re-runs conversion with that currency as the source.
        /// </summary>
        [ObservableProperty] public partial decimal? QuantityQuote { get; set; }
        [ObservableProperty] public partial decimal? QuantityUser { get; set; }
        [ObservableProperty] public partial decimal? QuantityContract { get; set; }
        /// <summary>
        /// Contract and multiplier values are only computed when the instrument's default quantity
        /// currency is contracts; otherwise they keep whatever was last written.
        /// </summary>
        [ObservableProperty] public partial decimal? QuantityMultiplier { get; set; }


        #endregion

        //Quantity Currency Selection
        [ObservableProperty] public partial BuySell SelectedBuySell { get; set; } = BuySell.Buy;

        /// <summary>
        /// Derived from CurrencyDefault and CurrencyAlternate by their watchers, and used to choose
        /// which per-currency field the default and alternate slots map to.
        /// </summary>
        [ObservableProperty] public partial CurrencyType CurrencyTypeDefault { get; private set; } = CurrencyType.Undefined;
        [ObservableProperty] public partial CurrencyType CurrencyTypeAlternate { get; private set; } = CurrencyType.Undefined;
        /// <summary>
        /// Recomputed by each SyncQuantities run by comparing the source currency with the default
        /// and alternate types, so the view can show which field the user typed into.
        /// </summary>
        [ObservableProperty] public partial bool IsLastSetCurrencyAlternateCurrency { get; private set; } = false;
        [ObservableProperty] public partial bool IsLastSetCurrencyDefaultCurrency { get; private set; } = false;

        //Feedback
        [ObservableProperty] public partial SWTradeQtyDetail FeedbackDefault { get; set; } = new SWTradeQtyDetail();
        /// <summary>
        /// An empty detail means no message. SetQuantityFeedback replaces these objects instead of
        /// changing them, so each change raises a property notification.
        /// </summary>
        [ObservableProperty] public partial SWTradeQtyDetail FeedbackAlternate { get; set; } = new SWTradeQtyDetail();

        //For Display
        [ObservableProperty] public partial string CurrencyAlternate { get; set; }
        [ObservableProperty] public partial string CurrencyDefault { get; set; }
        /// <summary>
        /// The default step comes from the instrument's quantity step size. The alternate step is
        /// derived from the precision of whatever value is in the alternate slot.
        /// </summary>
        [ObservableProperty] public partial decimal IncrementSizeDefault { get; private set; } = 1;
        [ObservableProperty] public partial decimal IncrementSizeAlternate { get; private set; } = 1;
        /// <summary>
        /// Set from the instrument's price step size, falling back to 1 when the instrument has
        /// none.
        /// </summary>
        [ObservableProperty] public partial decimal IncrementsSizePrice { get; private set; } = 1;

        //Limit
        [ObservableProperty] public partial decimal? LimitPrice { get; set; }
        /// <summary>
        /// When true and LimitPrice is set and non-zero, validation prices come from the limit
        /// price instead of the market mid.
        /// </summary>
        [ObservableProperty] public partial bool UseLimitPrice { get; set; } = true;

        //Market
        [ObservableProperty] public partial decimal? BestBid { get; private set; }
        [ObservableProperty] public partial decimal? BestOffer { get; private set; }
        [ObservableProperty] public partial SWTradeDTO LastTrade { get; private set; }

        //Details
        [ObservableProperty] public partial decimal? MaxOrderQuantity { get; set; }
        [ObservableProperty] public partial decimal? MaxOrderValue { get; set; }
        [ObservableProperty] public partial decimal? MinOrderValue { get; set; }
        [ObservableProperty] public partial decimal? MinOrderQuantity { get; set; }
        /// <summary>
        /// Only refreshed when the instrument has a non-zero minimum value, a currency for it, and
        /// a usable validation price; otherwise the previous value is kept.
        /// </summary>
        [ObservableProperty] public partial decimal? MinValueInDefaultQuantityCurrency { get; private set; }

        //Order Params
        [ObservableProperty] public partial bool IsReduceOnly { get; set; } = false;
        /// <summary>
        /// Turning either Supported flag off also clears the matching order flag, through the
        /// watchers in the constructor.
        /// </summary>
        [ObservableProperty] public partial bool IsReduceOnlySupported { get; set; } = true;

        [ObservableProperty] public partial bool IsPostOnly { get; set; } = false;
        [ObservableProperty] public partial bool IsPostOnlySupported { get; private set; } = true;
        /// <summary>
        /// Declared here, but the order-side logic reads the position mode from SelectedInstrument
        /// instead.
        /// </summary>
        [ObservableProperty] public partial PositionMode PositionMode { get; private set; }

        //wait for initialise
        public Task WaitForInitialise
        {
            // Completes once a trade, a best bid and a best offer have all arrived. If no
            // instrument was given it only ends when DisposeAsync cancels it.
            get { return _init.Task; }
        }

        /// <summary>
        /// Feed callbacks only push into these subjects. The constructor's pipelines sample them
        /// and apply the values on the main thread.
        /// </summary>
        private readonly Subject<OrderBookSnapshot> _orderbookSubject = new Subject<OrderBookSnapshot>();
        private readonly Subject<SWTradeMetadatumDTO> _metaDataSubject = new Subject<SWTradeMetadatumDTO>();
        private readonly Subject<BBODTO> _bboSubject = new Subject<BBODTO>();
        private readonly Subject<SWTradeDTO> _tradeSubject = new Subject<SWTradeDTO>();
        private readonly Subject<UISettingsDTO> _uiSettingsSubject = new Subject<UISettingsDTO>();
        private readonly Subject<EngineSettingsDTO> _engineSettingsSubject = new Subject<EngineSettingsDTO>();
        /// <summary>
        /// Holds every constructor subscription so DisposeAsync can end them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();
        private readonly ITheCurrencyConverter _currencyConverter;
        /// <summary>
        /// The latest order book, kept outside the sampled stream so order sizing can read it on
        /// demand; it is null until the first book arrives.
        /// </summary>
        private OrderBookSnapshot _orderbookSnapshot;
        /// <summary>
        /// False until the first market data arrives or the two-second timer fires. Until then
        /// SetQuantityFeedback returns without touching feedback, so no messages are shown while
        /// prices are still missing.
        /// </summary>
        private bool _validateQuantity;
        /// <summary>
        /// Re-entry guard for SyncQuantities. Its own writes to the quantity fields fire watchers
        /// that call it again, and those calls must return at once.
        /// </summary>
        private bool _quantitiesChanging = false;
        /// <summary>
        /// The source currency of the last SyncQuantities run. Limit-price and timer refreshes use
        /// it to re-run conversion and feedback from the field the user last edited; before any run
        /// it holds the enum's default.
        /// </summary>
        private CurrencyType _lastSetCurrencyType;
        private TaskCompletionSource _init = new TaskCompletionSource();

        #region Init

        /// <summary>
        /// Settings are applied before the early return, so a ticket without an instrument still
        /// gets its entry flags and quick-fill values. Quantity, price and feed pipelines are only
        /// wired when an instrument exists.
        /// </summary>
        public TicketDataViewModel(ITheCurrencyConverter currencyConverter, InstrumentViewModel instrumentViewModel)
        {
            // This converter is used for minimum and maximum value conversions and order sizing.
            // The per-field currency conversions go through the instruments service instead.
            _currencyConverter = currencyConverter;
            SelectedInstrument = instrumentViewModel;
            // Runs before any watcher is subscribed. The watchers then pick up the resulting
            // values through the first emission that WhenAnyValue produces on subscription.
            SetConstantInstrumentProperties(instrumentViewModel?.Instrument);
            UpdateUserSettings(DesktopServices.EngineSettingsService.GetEngineSettingsClone(), DesktopServices.UISettingsService.GetUISettingsClone());

            // Sample passes on at most the latest settings once per second, so bursts of changes
            // cause one update. The engine settings are fetched fresh so both halves stay current.
            _uiSettingsSubject
                .Sample(TimeSpan.FromSeconds(1))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x => UpdateUserSettings(DesktopServices.EngineSettingsService.GetEngineSettingsClone(), x))
                .Subscribe()
                .DisposeWith(_disposables);

            // An engine-settings change can alter the user currency, so the quantities are
            // converted again from the default field after the settings are applied.
            _engineSettingsSubject
                .Sample(TimeSpan.FromSeconds(1))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x => UpdateUserSettings(x, DesktopServices.UISettingsService.GetUISettingsClone()))
                .Select(async _ => await SyncQuantities(CurrencyTypeDefault, QuantityDefault))
                .Subscribe()
                .DisposeWith(_disposables);

            // Registered for the view model's lifetime; DisposeAsync removes both handlers.
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnUISettingsChanged);
            DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnEngineSettingsChanged);

            // Without an instrument there is nothing to convert or subscribe to, and
            // WaitForInitialise stays pending.
            if (SelectedInstrument == null)
            {
                return;
            }

            // An edit to the default slot is written into the per-currency field of the default
            // type, and that field's watcher performs the conversion. The raw value also goes to
            // the metrics before feedback is recomputed.
            this.WhenAnyValue(x => x.QuantityDefault)
                .Do(x => SetQuantity(CurrencyTypeDefault, x))
                .Do(x => PreTradeMetrics.Quantity = x)
                .Select(async x => await SetQuantityFeedback(CurrencyTypeDefault, x))
                .Subscribe()
                .DisposeWith(_disposables);

            // The alternate step is taken from the precision of the value just entered, so
            // rounding and tolerance checks match what the user typed.
            this.WhenAnyValue(x => x.QuantityAlternate)
                .Do(x => IncrementSizeAlternate = GetIncrementSize(x))
                .Do(x => SetQuantity(CurrencyTypeAlternate, x))
                .Select(async x => await SetQuantityFeedback(CurrencyTypeAlternate, x))
                .Subscribe()
                .DisposeWith(_disposables);

            // Each per-currency field starts a conversion with itself as the source. Calls made
            // while a sync is already running return immediately because of the re-entry guard.
            this.WhenAnyValue(x => x.QuantityBase)
                .Select(async x => await SyncQuantities(CurrencyType.Base, x))
                .Subscribe()
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.QuantityQuote)
                .Select(async x => await SyncQuantities(CurrencyType.Quote, x))
                .Subscribe()
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.QuantityUser)
                .Select(async x => await SyncQuantities(CurrencyType.UserCurrency, x))
                .Subscribe()
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.QuantityContract)
                .Select(async x => await SyncQuantities(CurrencyType.Contract, x))
                .Subscribe()
                .DisposeWith(_disposables);

            this.WhenAnyValue(x => x.QuantityMultiplier)
                .Select(async x => await SyncQuantities(CurrencyType.Multiplier, x))
                .Subscribe()
                .DisposeWith(_disposables);

            // if it's settled on something else. Calcaulte and display as such
            this.WhenAnyValue(x => x.CurrencyAlternate)
                .Do(x => CurrencyTypeAlternate = GetTypeFromCurrency(x))
                .Select(async x => await SyncQuantities(CurrencyTypeDefault, QuantityDefault))
                .Subscribe()
                .DisposeWith(_disposables);

            // A change of default currency only updates the type. Unlike the alternate currency,
            // it does not trigger a new conversion.
            this.WhenAnyValue(x => x.CurrencyDefault)
                .Do(x => CurrencyTypeDefault = GetTypeFromCurrency(x))
                .Subscribe()
                .DisposeWith(_disposables);

            // Only reacts while the limit price drives validation. Each step starts its async work
            // when the value arrives; the later steps do not wait on the earlier tasks. The steps
            // are a new minimum value, a re-conversion from the last edited field, and new
            // feedback.
            this.WhenAnyValue(x => x.LimitPrice)
                .Where(_ => UseLimitPrice)
                .Select(async x => await UpdateMinValue())
                .Select(async x => await SyncQuantities(_lastSetCurrencyType, GetQuantity(_lastSetCurrencyType)))
                .Select(async x => await SetQuantityFeedback(_lastSetCurrencyType, GetQuantity(_lastSetCurrencyType)))
                .Subscribe()
                .DisposeWith(_disposables);

            // Any change to the four order limits re-validates both slots, because the min/max
            // checks in SetQuantityFeedback read these properties directly.
            this
                .WhenAnyValue(
                x=> x.MaxOrderQuantity,
                    x => x.MaxOrderValue,
                    x => x.MinOrderValue,
                    x => x.MinOrderQuantity)
                .Select(async x => await SetQuantityFeedback(CurrencyTypeDefault, QuantityDefault))
                .Select(async x => await SetQuantityFeedback(CurrencyTypeAlternate, GetQuantity(CurrencyTypeAlternate)))
                .Subscribe()
                .DisposeWith(_disposables);

            // Keeps IsReduceOnly from staying set on an instrument that does not support it.
            // Without this, GetOrderSide could still pick the reduce-only sides.
            this.WhenAnyValue(
                x =>
                x.IsReduceOnlySupported).Do(x =>
                {
                    if (!x && IsReduceOnly)
                        IsReduceOnly = false;
                })
                .Subscribe()
                .DisposeWith(_disposables);

            this.WhenAnyValue(
                x =>
                x.IsPostOnlySupported).Do(x =>
                {
                    if (!x && IsPostOnly)
                        IsPostOnly = false;
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Both feeds are reduced to at most one value per second before they drive the
            // pre-trade metrics.
            var orderBookThrottle = _orderbookSubject.Sample(TimeSpan.FromSeconds(1));
            var metaDataThrottle = _metaDataSubject.Sample(TimeSpan.FromSeconds(1));

            // CombineLatest emits only after a quantity, an order book and metadata have each
            // arrived. After that, a change to any of them recomputes the sweep estimates and the
            // share of 24-hour volume.
            this.WhenAnyValue(x => x.QuantityDefault)
                .CombineLatest(
                orderBookThrottle,
                (quantity, obSnapshot) => new { quantity, obSnapshot })
                .CombineLatest(
                metaDataThrottle,
                (combined, metadata) => new { combined.quantity, combined.obSnapshot, metadata })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    UpdateSweepPrices(x.obSnapshot);
                    UpdatePercentageOf24HourVolume(x.metadata);
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Best bid and offer are applied at most four times a second. Each update refreshes
            // the minimum value, because the validation price may be the mid.
            _bboSubject
                .Sample(TimeSpan.FromMilliseconds(250))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    BestBid = x.Bid;
                    BestOffer = x.Offer;
                })
                .Select(async x => await UpdateMinValue())
                .Subscribe()
                .DisposeWith(_disposables);

            // LastTrade feeds the staleness and deviation checks in GetPriceForValidation.
            _tradeSubject
                .Sample(TimeSpan.FromSeconds(1))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x => LastTrade = x)
                .Subscribe()
                .DisposeWith(_disposables);

            // Take(1) makes this fire once, after a trade, a bid and an offer have each been seen.
            // It enables validation and completes WaitForInitialise; a second SetResult is never
            // attempted.
            this.WhenAnyValue(x => x.LastTrade)
                .Where(x => (x != null))
                .CombineLatest(this.WhenAnyValue(x => x.BestBid).WhereNotNull())
                .CombineLatest(this.WhenAnyValue(x => x.BestOffer).WhereNotNull())
                .Take(1) // require at least one
                .Do(_ => _validateQuantity = true)
                .Do(_ => _init.SetResult())
                .Subscribe()
                .DisposeWith(_disposables);

            // Fallback: if market data is slow, validation is switched on after two seconds anyway
            // and feedback is computed once for the last edited field. WaitForInitialise is not
            // completed here.
            Observable.Interval(TimeSpan.FromSeconds(2))
                .Take(1) // require at least one
                .Do(_ => _validateQuantity = true)
                .Select(async x => await SetQuantityFeedback(_lastSetCurrencyType, GetQuantity(_lastSetCurrencyType)))
                .Subscribe()
                .DisposeWith(_disposables);

            //Make sure we know the right exchange, incase we arent connected
            UpdateAccount(SelectedInstrument);

            // The returned task is already complete, so it is not awaited. These subscriptions are
            // undone in DisposeAsync.
            SubscribeToInstrument(SWSubscribeType.Subscribe, SelectedInstrument.Instrument);
        }

        /// <summary>
        /// Only accepts a newer view model of the same instrument, matched by hash code, so the
        /// current feed subscriptions stay valid. It refreshes the account lookup and returns false
        /// for null inputs or a different instrument.
        /// </summary>
        public bool TryUpdateSelectedInstrumentAndAccount(InstrumentViewModel instrumentViewModel)
        {
            if (instrumentViewModel == null) return false;
            if (SelectedInstrument == null) return false;

            if (SelectedInstrument.Instrument.HashCode != instrumentViewModel.Instrument.HashCode)
            { return false; }

            SelectedInstrument = instrumentViewModel;
            UpdateAccount(instrumentViewModel);

            return true;
        }

        /// <summary>
        /// Conversions are priced with GetPriceForValidation, so they can fail (null value) while
        /// no limit price is set and the market data is incomplete or inconsistent.
        /// </summary>
        public Task<InstrumentsService.Conversion> ConvertCurrency(
            CurrencyType fromCurrency,
            CurrencyType toCurrency,
            decimal? value)
        {
            return DesktopServices.InstrumentsService.ConvertCurrency(SelectedInstrument?.Instrument, fromCurrency, toCurrency, value, GetPriceForValidation);
        }

        public string GetCurrencyFromType(CurrencyType currencyType)
        {
            return InstrumentsService.GetCurrencyFromType(SelectedInstrument?.Instrument, currencyType);
        }

        public CurrencyType GetTypeFromCurrency(string currency)
        {
            return InstrumentsService.GetTypeFromCurrency(SelectedInstrument?.Instrument, currency);
        }

        /// <summary>
        /// Unknown maps to UNDEFINED before anything else. In net-position mode, reduce-only picks
        /// the PR variants and otherwise the NPR ones. Every other mode maps to plain BUY or SELL,
        /// with any remaining value treated as SELL.
        /// </summary>
        public OrderSide GetOrderSide(BuySell buySell)
        {
            if (buySell == BuySell.Unknown)
                return OrderSide.UNDEFINED;

            if (SelectedInstrument is not null && SelectedInstrument.PositionMode == PositionMode.NetPosition)
            {
                if (buySell == BuySell.Buy)
                {
                    return IsReduceOnly ? OrderSide.BUYPR : OrderSide.BUYNPR;
                }
                else
                {
                    return IsReduceOnly ? OrderSide.SELLPR : OrderSide.SELLNPR;
                }
            }

            return buySell switch
            {
                BuySell.Buy => OrderSide.BUY,
                BuySell.Sell => OrderSide.SELL,
                _ => OrderSide.SELL
            };
        }

        /// <summary>
        /// Clearing the slots flows through the watchers into SyncQuantities. There a null source
        /// blanks every per-currency field.
        /// </summary>
        public void ClearQuantities()
        {
            QuantityDefault = null;
            QuantityAlternate = null;
        }

        /// <summary>
        /// Sizing needs an instrument; with none the call throws instead of returning a task.
        /// </summary>
        public Task<List<SWPlaceOrder>> GetCorrectlySizedOrders(
            SWPlaceOrder order)
        {
            if (SelectedInstrument?.Instrument == null)
            {
                throw new ArgumentNullException();
            }

            // The delegates are read lazily, so the sizing code sees the price, quote quantity and
            // order book current at the time it calls them. The price delegate drops the failure
            // reason and yields null when no price is available.
            async Task<decimal?> getPrice() =>
                (await GetPriceForValidation()).Item1;

            Task<decimal?> getQuoteQuantity() =>
                Task.FromResult(QuantityQuote);

            // This may be null if no order book has arrived yet.
            var getOrderbook =
                () => Task.FromResult(_orderbookSnapshot);

            return ExchangeUtils.GetCorrectlySizedOrders(
                _currencyConverter,
                SelectedInstrument.Instrument,
                order,
                getPrice,
                getQuoteQuantity,
                getOrderbook);
        }

        #endregion

        #region Call Backs

        /// <summary>
        /// The feed and settings callbacks only forward data into the subjects and complete at
        /// once. Sampling and thread switching happen in the constructor's pipelines.
        /// </summary>
        private Task OnBBOCallback(BBODTO bboDTO)
        {
            _bboSubject.OnNext(bboDTO);

            return Task.CompletedTask;
        }
        private Task TradesCallback(SWTradeDTO tradeDTO)
        {
            _tradeSubject.OnNext(tradeDTO);

            return Task.CompletedTask;
        }
        private Task OrderbookCallback(OrderBookSnapshot obSnapshot)
        {
            // Stored before publishing so GetCorrectlySizedOrders can read the latest book without
            // waiting for the one-second sample.
            _orderbookSnapshot = obSnapshot;
            _orderbookSubject.OnNext(obSnapshot);

            return Task.CompletedTask;
        }
        private Task MetaDataCallback(SWTradeMetadatumDTO metadata)
        {
            _metaDataSubject.OnNext(metadata);

            return Task.CompletedTask;
        }

        private Task OnUISettingsChanged(UISettingsDTO dTO)
        {
            _uiSettingsSubject.OnNext(dTO);

            return Task.CompletedTask;
        }

        private Task OnEngineSettingsChanged(EngineSettingsDTO dTO)
        {
            _engineSettingsSubject.OnNext(dTO);

            return Task.CompletedTask;
        }

        #endregion

        #region Private

        /// <summary>
        /// With no instrument, every instrument-derived value is reset to neutral defaults, step
        /// sizes 1 and undefined currency types.
        /// </summary>
        private void SetConstantInstrumentProperties(
            SWInstrumentDTO instrument)
        {
            if (instrument == null)
            {
                AlternateCurrencies.Clear();
                IncrementSizeDefault = 1;
                IncrementsSizePrice = 1;
                CurrencyTypeDefault = CurrencyType.Undefined;
                CurrencyTypeAlternate = CurrencyType.Undefined;

                return;
            }

            // Dividing by a decimal one keeps the numeric value and only affects the decimal's
            // stored scale, which controls how it prints.
            IncrementsSizePrice = (instrument.PriceStepSize ?? 1) / 1.0000000000000M;
            IncrementSizeDefault = (instrument.QuantityStepSize ?? 1) / 1.0000000000000M;
            CurrencyTypeDefault = instrument.DefaultQuantityCurrencyType;
            // CurrencyDefault must be set before the alternate list is built, because that list
            // excludes the default currency.
            CurrencyDefault = GetCurrencyFromType(CurrencyTypeDefault);

            UpdateAlternateCurrencies();
            // Picks the first alternate entry as the starting alternate currency.
            CurrencyAlternate = AlternateCurrencies.First();

            PreTradeMetrics.SelectedInstrument = instrument;
        }

        private Task SubscribeToInstrument(
            SWSubscribeType type,
            SWInstrumentDTO instrument)
        {
            DesktopServices.InstrumentsService.SubscribeToSWTrades(type, instrument, TradesCallback);
            DesktopServices.InstrumentsService.SubscribeToSWFullOrderBook(
                type,
                instrument,
                OrderbookCallback,
                (OrderbookQuantityCurrencyType)instrument.DefaultQuantityCurrencyType);
            DesktopServices.InstrumentsService.SubscribeToMetaData(type, instrument, MetaDataCallback);
            DesktopServices.InstrumentsService.SubcribeToBBO(type, instrument, OnBBOCallback);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies entry-mode flags, rebuilds the alternate currency list and refreshes the
        /// quick-fill buttons. It runs at construction and after each sampled settings change.
        /// </summary>
        private void UpdateUserSettings(
            EngineSettingsDTO engineSettings,
            UISettingsDTO uiSettings)
        {
            var userBaseCurrency = engineSettings.UserBaseCurrency;

            switch (uiSettings.QuantityInputView)
            {
                case QuantityInputOption.Both:
                    IsDefaultQuantityEntryAllowed = true;
                    IsAlternateQuantityEntryAllowed = true;
                    break;
                case QuantityInputOption.DefaultOnly:
                    IsDefaultQuantityEntryAllowed = true;
                    IsAlternateQuantityEntryAllowed = false;
                    break;
                case QuantityInputOption.AlternateOnly:
                    IsDefaultQuantityEntryAllowed = false;
                    IsAlternateQuantityEntryAllowed = true;
                    break;
            }

            UpdateAlternateCurrencies();

            // The current alternate choice is kept if the rebuilt list still offers it; otherwise
            // the first entry is used, or null if the list is empty.
            if (!AlternateCurrencies.Contains(CurrencyAlternate))
            {
                CurrencyAlternate = AlternateCurrencies.FirstOrDefault();
            }

            // Quick-fill amounts are sorted ascending and spread over five slots. For example [50,
            // 10, 100] gives 10, 50, 100, 0, 0; entries past the fifth are ignored.
            var count = uiSettings.QuickTradeQuantities.Count;

            var sorted = uiSettings.QuickTradeQuantities.Order().ToList();

            var p1 = count > 0 ? sorted[0] : 0.0m;
            var p2 = count > 1 ? sorted[1] : 0.0m;
            var p3 = count > 2 ? sorted[2] : 0.0m;
            var p4 = count > 3 ? sorted[3] : 0.0m;
            var p5 = count > 4 ? sorted[4] : 0.0m;

            QuickFillQuantity1 = new CurrencyValueViewModelItem(p1, userBaseCurrency);
            QuickFillQuantity2 = new CurrencyValueViewModelItem(p2, userBaseCurrency);
            QuickFillQuantity3 = new CurrencyValueViewModelItem(p3, userBaseCurrency);
            QuickFillQuantity4 = new CurrencyValueViewModelItem(p4, userBaseCurrency);
            QuickFillQuantity5 = new CurrencyValueViewModelItem(p5, userBaseCurrency);
        }

        /// <summary>
        /// Converts the instrument's minimum order value into the default quantity currency at the
        /// current validation price. Each early return leaves the previous result in place.
        /// </summary>
        private async Task UpdateMinValue()
        {
            if (SelectedInstrument?.Instrument == null)
            {
                return;
            }

            if (SelectedInstrument.Instrument.MinValue == null || SelectedInstrument.Instrument.MinValue == 0)
                return;

            if (string.IsNullOrEmpty(SelectedInstrument.Instrument.MinValueCurrency ))
            {
                return;
            }

            var (price, reason) = await GetPriceForValidation();

            if (price == null || price == 0)
            {
                return;
            }

            MinValueInDefaultQuantityCurrency =
                await InstrumentHelper.GetMinimumValueInDefaultQuantityCurrency(
                    _currencyConverter,
                    SelectedInstrument.Instrument,
                    price.Value);
        }

        //Make sure we know the right exchange, incase we arent connected
        private void UpdateAccount(InstrumentViewModel instrumentViewModel)
        {
            // The cast is guarded by IsAccountInstrument. The account is looked up by the
            // instrument's API key id, and any lookup miss leaves SelectedAccount null.
            if (instrumentViewModel.IsAccountInstrument &&
                DesktopServices.Subway.TryGetSWExchange(
                ((AccountInstrumentDTO)instrumentViewModel.Instrument).ApiKeyUniqueId,
                out var account)
                )
            {
                SelectedAccount = account;
                return;
            }

            SelectedAccount = null;
        }

        /// <summary>
        /// Maps a currency type to its field; Undefined and any unlisted type give null, which the
        /// feedback code reads as unknown input.
        /// </summary>
        private decimal? GetQuantity(CurrencyType currencyType)
        {
            return currencyType switch
            {
                CurrencyType.Base => QuantityBase,
                CurrencyType.Quote => QuantityQuote,
                CurrencyType.UserCurrency => QuantityUser,
                CurrencyType.Contract => QuantityContract,
                CurrencyType.Multiplier => QuantityMultiplier,
                _ => null
            };
        }

        /// <summary>
        /// Computes the validation messages for both slots. currencyType chooses the branch: the
        /// default type checks the default slot, any other type checks the alternate slot. The
        /// alternate slot's quantity is read whichever branch runs.
        /// </summary>
        private async Task SetQuantityFeedback(CurrencyType currencyType, decimal? quantity)
        {
            // Before market data or the two-second fallback, feedback is left untouched rather
            // than computed from missing prices.
            if (_validateQuantity == false)
            {
                return;
            }

            if (SelectedInstrument?.Instrument == null)
            {
                FeedbackDefault = new SWTradeQtyDetail();
                FeedbackAlternate = new SWTradeQtyDetail();
                return;
            }

            var quantitySelected = GetQuantity(CurrencyTypeAlternate);

            // With both slots empty there is nothing to validate, so both messages are cleared.
            if (QuantityDefault == null && quantitySelected == null)
            {
                FeedbackDefault = new SWTradeQtyDetail();
                FeedbackAlternate = new SWTradeQtyDetail();
                return;
            }

            // The default-slot branch checks the raw quantity against the order quantity limits,
            // then against the instrument's quantity step.
            var sameCurrency = currencyType == CurrencyTypeDefault;

            if (sameCurrency)
            {
                //Match on default currency
                if (QuantityDefault == null)
                {
                    FeedbackDefault = new SWTradeQtyDetail(
                        SWTradeQtyStatus.NotValidated,
                        null,
                        "Unable to validate input");
                    return;
                }

                if (quantitySelected == null)
                {
                    FeedbackAlternate = new SWTradeQtyDetail(
                        SWTradeQtyStatus.NotValidated,
                        null,
                        "Unable to validate input");
                    return;
                }

                //Check:
                if (
                    MinOrderQuantity != null
                    && quantity < MinOrderQuantity)
                {
                    // Falling below the minimum is an error, while going above the maximum is only
                    // a warning, because oversize orders are split during sizing.
                    FeedbackDefault = new SWTradeQtyDetail(
                        SWTradeQtyStatus.Error,
                        quantity,
                        $"Min Quantity = {MinOrderQuantity.ToNiceNumber()} {CurrencyDefault}");
                }
                else if (
                    MaxOrderQuantity != null
                    && quantity > MaxOrderQuantity)
                {
                    FeedbackDefault = new SWTradeQtyDetail(
                            SWTradeQtyStatus.Warning,
                            quantity,
                            $"{0.95M:P0} of Max Quantity Exceeded  -> Will Split Order");
                }
                else
                {
                    //Assess Increments:
                    decimal rounded = NumberUtils.RoundToNearestValue(quantity, IncrementSizeDefault);

                    // If the quantity is off-step, the warning carries the rounded value that will
                    // be submitted. For example, if 1.234 with step 0.01 comes back as 1.23, the
                    // message shows 1.23.
                    if (rounded != quantity)
                    {
                        FeedbackDefault = new SWTradeQtyDetail(
                        SWTradeQtyStatus.Warning,
                        rounded,
                        $"Submitted Quantity will be {NumberUtils.ToNiceNumber(rounded)}");
                    }
                    else
                    {
                        FeedbackDefault = new SWTradeQtyDetail();
                    }
                }
            }
            else
            {
                //Match on alternate currency
                if (quantitySelected == null)
                {
                    FeedbackAlternate = new SWTradeQtyDetail(
                        SWTradeQtyStatus.NotValidated,
                        null,
                        "Unable to validate input");
                    return;
                }

                //Match on default Field
                var quantityDefaultField = GetQuantity(CurrencyTypeDefault);
                if (quantityDefaultField == null)
                {
                    FeedbackDefault = new SWTradeQtyDetail(
                        SWTradeQtyStatus.NotValidated,
                        null,
                        "Unable to validate input");
                    return;
                }

                // A failed conversion gives a null value, usually for lack of a validation price,
                // and the slot is marked not validated.
                decimal? quantityDefaultInSelectedCurrency = (await ConvertCurrency(CurrencyTypeDefault, currencyType, quantityDefaultField)).ReturnedValue;

                if (quantityDefaultInSelectedCurrency == null)
                {
                    FeedbackAlternate = new SWTradeQtyDetail(
                        SWTradeQtyStatus.NotValidated,
                        null,
                        "Unable to validate input");
                    return;
                }

                // The minimum value is converted from the instrument's currency for it into the
                // alternate currency. The message uses "=" when no conversion was needed and "≈"
                // otherwise.
                var minValueCurrency = SelectedInstrument.Instrument.MinValueCurrency ?? "";

                //Check against Min Cashflow
                if (MinOrderValue != null)
                {
                    var minValueSelectedCurrency = 
                        (await _currencyConverter.
                        ConvertCurrency(
                        minValueCurrency,
                        CurrencyAlternate,
                        MinOrderValue,
                        SelectedInstrument.ExchangeName,
                        SelectedInstrument.Site)).ReturnedValue;

                    if (minValueSelectedCurrency != null
                    && quantityDefaultInSelectedCurrency < minValueSelectedCurrency)
                    {
                        FeedbackAlternate = new SWTradeQtyDetail(
                        SWTradeQtyStatus.Error,
                        quantity,
                        $"Min Value { (CurrencyAlternate == minValueCurrency ? "=" : "≈") } {NumberUtils.ToNiceNumber(minValueSelectedCurrency.Value.RoundDecimalForDisplay())} {CurrencyAlternate}");
                        return;
                    }
                }

                //Check against Max Cashflow
                var maxValueCurrency = SelectedInstrument.Instrument.MaxValueCurrency;

                // As with quantity, exceeding the maximum value is a warning because the order
                // will be split.
                if (MaxOrderValue != null )
                {
                    var maxValueSelectedCurrency =
                        (await _currencyConverter.ConvertCurrency(
                        maxValueCurrency,
                        CurrencyAlternate,
                        MaxOrderValue,
                        SelectedInstrument.ExchangeName,
                        SelectedInstrument.Site)).ReturnedValue;

                    if (maxValueSelectedCurrency != null &&
                        quantityDefaultInSelectedCurrency > maxValueSelectedCurrency)
                    {
                        FeedbackAlternate = new SWTradeQtyDetail(
                            SWTradeQtyStatus.Warning,
                            quantity,
                            $"{0.95M:P0} of Max Value Exceeded  -> Will Split Order");
                        return;
                    }
                }

                // Converted values rarely land exactly on the step, so the entered amount is
                // compared with a relative tolerance of 0.01%. For example, rounded 100 and
                // entered 100.005 differ by 0.00005, which is within tolerance, so no warning.
                var rounded = NumberUtils.RoundToNearestValue(quantityDefaultInSelectedCurrency, IncrementSizeAlternate);

                var tolerance = 0.0001M;

                // A zero rounded value would divide by zero, so that case instead warns when the
                // entered amount is non-zero.
                if (rounded == 0
                    ? quantitySelected.Value != 0
                    : Math.Abs(quantitySelected.Value - rounded) / rounded > tolerance)
                {

                    FeedbackAlternate = new SWTradeQtyDetail(
                            SWTradeQtyStatus.Warning,
                            rounded,
                            $"≈ {NumberUtils.ToNiceNumber(rounded)} {CurrencyAlternate}");
                    return;
                }
                else
                {
                    FeedbackAlternate = new SWTradeQtyDetail();
                }
            }
        }
        /// <summary>
        /// Writes one per-currency field; that field's watcher then runs the conversion. Undefined
        /// and unlisted types are ignored.
        /// </summary>
        private void SetQuantity(CurrencyType currencyType, decimal? quantity)
        {
            switch (currencyType)
            {
                case (CurrencyType.Base): QuantityBase = quantity; return;
                case (CurrencyType.Contract): QuantityContract = quantity; return;
                case (CurrencyType.Multiplier): QuantityMultiplier = quantity; return;
                case (CurrencyType.Quote): QuantityQuote = quantity; return;
                case (CurrencyType.UserCurrency): QuantityUser = quantity; return;
            }
        }

        /// <summary>
        /// Converts the source quantity into every currency, rounds, and writes all fields plus
        /// both display slots. Writes made inside the guard fire watchers that return at once,
        /// including any that arrive while the conversions are awaited.
        /// </summary>
        private async Task SyncQuantities(CurrencyType fromCurrency, decimal? quantity)
        {
            if (_quantitiesChanging == true)
            {
                return;
            }

            _quantitiesChanging = true;

            try
            {
                // The source and its default/alternate flags are recorded before the null check,
                // so clearing a field still marks it as last edited.
                _lastSetCurrencyType = fromCurrency;
                IsLastSetCurrencyDefaultCurrency = _lastSetCurrencyType == CurrencyTypeDefault;
                IsLastSetCurrencyAlternateCurrency = _lastSetCurrencyType == CurrencyTypeAlternate;

                // A null source clears every field and both slots, so nothing stale from a
                // previous amount remains.
                if (quantity == null)
                {
                    QuantityBase = null;
                    QuantityQuote = null;
                    QuantityUser = null;
                    QuantityMultiplier = null;
                    QuantityContract = null;
                    QuantityDefault = null;
                    QuantityAlternate = null;

                    return;
                }

                var baseConversion =
                    await ConvertCurrency(fromCurrency, CurrencyType.Base, quantity);
                var quoteConversion =
                    await ConvertCurrency(fromCurrency, CurrencyType.Quote, quantity);
                var userConversion =
                    await ConvertCurrency(fromCurrency, CurrencyType.UserCurrency, quantity);

                var rawQuantityBase = baseConversion.ReturnedValue;
                var rawQuantityQuote = quoteConversion.ReturnedValue;
                var rawQuantityUser = userConversion.ReturnedValue;

                decimal? rawQuantityContract = null;
                decimal? rawQuantityMultiplier = null;

                // Contract and multiplier conversions are only done for contract instruments. For
                // others these raw values stay null and their fields are not written below.
                if(CurrencyTypeDefault == CurrencyType.Contract)
                {
                    var contractConversion =
                    await ConvertCurrency(fromCurrency, CurrencyType.Contract, quantity);
                    var multiplierConversion =
                   await ConvertCurrency(fromCurrency, CurrencyType.Multiplier, quantity);

                    rawQuantityContract = contractConversion.ReturnedValue;
                    rawQuantityMultiplier = multiplierConversion.ReturnedValue;
                }

                // Null stays null; other values are rounded to the step and have their scale
                // adjusted by the division by one.
                Func<decimal?, decimal, decimal?> roundValueToIncrement =
                    (rawQuantity, incrementSize) =>
                    {
                        if (rawQuantity == null)
                            return null;

                        return NumberUtils.RoundToNearestValue(rawQuantity, incrementSize) / 1.00000000000M;
                    };

                // The default field uses the instrument's quantity step. The other fields use a
                // step from the display precision of their own converted value.
                var incrementsize = IncrementSizeDefault;

                Func<decimal?, decimal?> getRoundedQuantity = (rawQuantity) =>
                {
                    var incrementSize = GetIncrementSize(rawQuantity);

                    return roundValueToIncrement(
                        rawQuantity,
                        incrementSize);
                };
                
                //BASE
                if (CurrencyTypeDefault == CurrencyType.Base)
                {
                    // The source field is not rewritten, so the user's typed value is not rounded
                    // under them. Only derived values are snapped to the step.
                    if (fromCurrency != CurrencyType.Base)
                    {
                        QuantityBase = roundValueToIncrement(rawQuantityBase, incrementsize);
                    }

                    QuantityQuote = getRoundedQuantity(rawQuantityQuote);
                    QuantityUser = getRoundedQuantity(rawQuantityUser);
                } //QUOTE
                else if (CurrencyTypeDefault == CurrencyType.Quote)
                {
                    if (fromCurrency != CurrencyType.Quote)
                    {
                        QuantityQuote = roundValueToIncrement(rawQuantityQuote, incrementsize);
                    }

                    QuantityBase = getRoundedQuantity(rawQuantityBase);
                    QuantityUser = getRoundedQuantity(rawQuantityUser);
                }//CONTRACTS
                else if (CurrencyTypeDefault == CurrencyType.Contract)
                {
                    if (fromCurrency != CurrencyType.Contract)
                    {
                        QuantityContract = roundValueToIncrement(rawQuantityContract, incrementsize);
                    }

                    QuantityBase = getRoundedQuantity(rawQuantityBase);
                    QuantityQuote = getRoundedQuantity(rawQuantityQuote);
                    QuantityUser = getRoundedQuantity(rawQuantityUser);
                    // If the default type is none of base, quote or contract, no per-currency
                    // field is written here. The slots are then refilled from the existing values.
                    QuantityMultiplier = getRoundedQuantity(rawQuantityMultiplier);
                }



                // Writing the slots last makes both display fields show the converted values of
                // the default and alternate currencies.
                QuantityDefault = GetQuantity(CurrencyTypeDefault);
                QuantityAlternate = GetQuantity(CurrencyTypeAlternate);
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, because the caller is a fire-and-forget
                // pipeline; the finally block still releases the guard.
                await GlobalServices.Logger.Error_UI(ex, nameof(SyncQuantities));
            }
            finally
            {
                _quantitiesChanging = false;
            }
        }

        /// <summary>
        /// A null value gets a fine step of 0.000001. Otherwise the step is one unit in the last
        /// displayed decimal place; for example, two display places give 10^-2 = 0.01.
        /// </summary>
        private decimal GetIncrementSize(decimal? value)
        {
            if (value == null)
                return 0.000001M;

            int decimalPlacesToDisplay = value.Value.GetDecimalPlacesForDisplay();

            return Convert.ToDecimal(Math.Pow(10, -decimalPlacesToDisplay));
        }

        /// <summary>
        /// Returns a price or a reason it cannot. A non-zero limit price wins when enabled.
        /// Otherwise both sides of the book and a last trade are needed.
        /// </summary>
        public Task<(decimal? price, string reason)> GetPriceForValidation()
        {
            if (UseLimitPrice && LimitPrice != null && LimitPrice != 0)
            {
                return Task.FromResult<(decimal?, string)>((LimitPrice.Value, string.Empty));
            }

            if (BestOffer == null)
            {
                return Task.FromResult<(decimal?, string)>((null, $"{nameof(BestOffer)} == null"));
            }
            if (BestBid == null)
            {
                return Task.FromResult<(decimal?, string)>((null, $"{nameof(BestBid)} == null"));
            }
            if (BestBid <= 0)
            {
                return Task.FromResult<(decimal?, string)>((null, $"{nameof(BestBid)}  <= 0"));
            }
            if (BestOffer <= 0)
            {
                return Task.FromResult<(decimal?, string)>((null, $"{nameof(BestOffer)}  <= 0") );
            }

            if (LastTrade == null)
            {
                return Task.FromResult<(decimal?, string)>((null, $"{nameof(LastTrade)} == null"));
            }

            // For example, bid 99 and offer 101 give mid 100, so a recent last trade must lie
            // between 90 and 110.
            decimal midPrice = ((BestOffer.Value + BestBid.Value) / 2);

            //If we havent had a trade in two hours, use the mid price
            if (LastTrade.DateTimeUTC < DateTime.UtcNow.AddHours(-2))
            {
                return Task.FromResult<(decimal?, string)>((midPrice, string.Empty));
            }

            // The last trade's price is only a sanity check: a trade more than 10% away from the
            // mid rejects the price, and otherwise the mid, not the trade price, is returned.
            var lastTradePrice = LastTrade.Price;
            var threshold = 0.1M;

            if (lastTradePrice < (1 - threshold) * midPrice)
            {
                return Task.FromResult<(decimal?, string)>((null, $"{nameof(lastTradePrice)} < (1 - {nameof(threshold)}) * {nameof(midPrice)}"));
            }

            if (lastTradePrice > (1 + threshold) * midPrice)
            {
                return Task.FromResult<(decimal?, string)>((null, $"{nameof(lastTradePrice)} > (1 + {nameof(threshold)}) * {nameof(midPrice)}"));
            }

            return Task.FromResult<(decimal?, string)>((midPrice, string.Empty));
        }

        /// <summary>
        /// The list is rebuilt from scratch each time. The input mode is read from the settings
        /// service, not from any DTO passed to the caller.
        /// </summary>
        private void UpdateAlternateCurrencies()
        {
            AlternateCurrencies.Clear();

            if (SelectedInstrument == null)
            {
                return;
            }

            // With both inputs shown, the list offers each distinct, non-empty base, quote,
            // multiplier or user currency that differs from the default currency.
            if (DesktopServices.UISettingsService.GetUISettingsClone().QuantityInputView == QuantityInputOption.Both)
            {
                HashSet<string> currencies = [];

                var listOfPossibleCurrencies = new List<CurrencyType>()
                {
                    CurrencyType.Base,
                    CurrencyType.Quote,
                    CurrencyType.Multiplier,
                    CurrencyType.UserCurrency,
                };

                foreach (var c in listOfPossibleCurrencies)
                {
                    var currency = GetCurrencyFromType(c);

                    if (currency == CurrencyDefault || string.IsNullOrEmpty(currency)) continue;

                    if (!currencies.Contains(currency))
                    {
                        currencies.Add(currency);  
                    }
                }

                AlternateCurrencies.AddRange(currencies);  
            }
            else
            {
                // With a single input view, only the user currency is offered, without the default
                // or empty checks.
                AlternateCurrencies.Add(GetCurrencyFromType(CurrencyType.UserCurrency));
            }
        }

        private void UpdateSweepPrices(OrderBookSnapshot snapshot)
        {
            //If a Sell wants to sell in Contracts, it needs to be marked as a negative to sweep the bids
            var flipper = -1;

            // A null quantity is estimated as zero on both sides.
            var sweepBuy = snapshot.EstimateMarketFill(QuantityDefault ?? 0);
            var sweepSell = snapshot.EstimateMarketFill((flipper * QuantityDefault) ?? 0);

            PreTradeMetrics.SweepBuy = sweepBuy;
            PreTradeMetrics.SweepSell = sweepSell;
        }

        /// <summary>
        /// The result is a fraction, not a percent. For example, 5 against a 24-hour volume of 1000
        /// gives 0.005; a missing or zero volume, or no quantity, gives null.
        /// </summary>
        private void UpdatePercentageOf24HourVolume(SWTradeMetadatumDTO metaData)
        {
            decimal? percentage = null;

            if (metaData.Volume24HrInDefaultCurrency is not null and > 0 && QuantityDefault is not null)
            {
                percentage = QuantityDefault.Value / metaData.Volume24HrInDefaultCurrency.Value;
            }

            PreTradeMetrics.PercentageOf24HourVolume = percentage;
        }

        /// <summary>
        /// Releases the metrics and feed subscriptions and removes the settings handlers.
        /// TrySetCanceled faults any pending wait on WaitForInitialise as cancelled, and does
        /// nothing if initialisation already completed. The pipelines are disposed last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            PreTradeMetrics.Dispose();

            if (SelectedInstrument?.Instrument != null)
            {
                await SubscribeToInstrument(SWSubscribeType.Unsubscribe, SelectedInstrument.Instrument);
            }

            DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnEngineSettingsChanged);
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnUISettingsChanged);
            _init.TrySetCanceled();
            _disposables.Dispose();
        }

        #endregion
    }
}

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket
{
    public partial class TicketDataViewModel
    {
        /// <summary>
        /// Lets the generated BindTo code in TradeTicket.SWBindings set a property whose setter is private.
        /// </summary>
        internal static void __SWBindingSet_IsPostOnlySupported(TicketDataViewModel host, bool value)
        {
            // Going through the property raises change notification, so a false value also clears
            // IsPostOnly through the constructor's watcher.
            host.IsPostOnlySupported = value;
        }
    }
}

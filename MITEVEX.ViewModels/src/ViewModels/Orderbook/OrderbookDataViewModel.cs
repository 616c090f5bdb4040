/*
 * Keeps an order book view in step with a live market feed. A selected instrument and quantity
 * unit are turned into book and trade subscriptions on the instruments service, one change at a
 * time, through a queued task chain and a semaphore; account open orders are tracked separately
 * under their own semaphore and version counter. Incoming book snapshots are checked against the
 * current instrument, unit and publisher and handed to an OrderbookSnapshotPublisher. Prepared
 * snapshots come back to ApplySnapshot, which writes them into reused rows, spreads, open-order
 * markers and display maxima. Generation and version counters let callbacks that outlive a
 * selection, or disposal, see that they are stale and do nothing. InitializeAsync must run before
 * selections lead to subscriptions, and DisposeAsync waits for queued work before it releases
 * every subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Orderbook.Helpers;
using MITEVEX.WebService.Models;
using static MITEVEX.ViewModels.Services.DesktopServices;
using Task = System.Threading.Tasks.Task;
using System.Reactive.Linq;
using DynamicData.Binding;

namespace MITEVEX.ViewModels.ViewModels.Orderbook;

public partial class OrderbookDataViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly IClock _clock;
    private readonly IScheduler _snapshotScheduler;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IScheduler _uiScheduler;
    private readonly OrderSnapshotModel _orderSnapshotModel;
    /// <summary>
    /// Volatile because feed callbacks on other threads compare the publisher they captured with
    /// this field; a mismatch means the snapshot belongs to a replaced subscription and is dropped.
    /// </summary>
    private volatile OrderbookSnapshotPublisher? _snapshotPublisher;
    /// <summary>
    /// Instrument and unit of the live book subscription, set only after the subscribe call
    /// returns; SubscribeToInstrument compares requests against them to skip repeats.
    /// </summary>
    private SWInstrumentDTO? _currentInstrument;
    private OrderbookQuantityCurrencyType? _currentCurrencyType;
    private CompositeDisposable? _currentSubscriptions;
    /// <summary>
    /// Time of the last user base currency change; OrderbookCallback drops user-currency snapshots
    /// stamped at or before it.
    /// </summary>
    private DateTime? _lastUserCurrencyChangedSWDateTime;
    /// <summary>
    /// Bumped when trades for the current instrument stop mattering (instrument change, teardown,
    /// disposal); each trade callback keeps the value from when it was made and ignores trades once
    /// the two differ.
    /// </summary>
    private long _tradeGeneration;
    /// <summary>
    /// Volatile because GetCurrentOrders reads it while snapshots are applied, and the account
    /// methods replace it.
    /// </summary>
    private volatile AccountOrderSubscription? _accountOrderSubscription;
    /// <summary>
    /// Incremented by every UpdateAccountInfo and StopAccountOrders call; an account operation that
    /// finds a later value after an await abandons its work, so only the newest selection ends up
    /// subscribed.
    /// </summary>
    private long _accountSelectionVersion;
    private volatile bool _busyBeingDisposed;
    private bool _disposalCompleted;
    private bool _initialized;
    /// <summary>
    /// Reset per instrument and set after the first two-sided snapshot, so the HyperLiquid decimals
    /// check in ApplySnapshot runs once per instrument.
    /// </summary>
    private bool _firstSnapShotProcessed;

    /// <summary>
    /// Book subscriptions in the order they were made; CleanUpSubscriptions unsubscribes from the
    /// front, so the newest entry is the one kept.
    /// </summary>
    private readonly List<(SWInstrumentDTO instrument, OrderbookQuantityCurrencyType currencyType, Func<OrderBookSnapshot, Task> callback)> _currentObSubs = [];

    /// <summary>
    /// Trade subscriptions, kept in the same oldest-first order as the book list.
    /// </summary>
    private readonly List<(SWInstrumentDTO instrument, Func<SWTradeDTO, Task> callback)> _currentTradeSubs = [];

    /// <summary>
    /// Serialises SubscribeToInstrument and the final cleanup in DisposeAsync, so the subscription
    /// lists and current instrument are never changed by two calls at once.
    /// </summary>
    private readonly SemaphoreSlim _subscribeToInstrumentSemaphore = new(1);
    /// <summary>
    /// Serialises account order subscribe and unsubscribe across UpdateAccountInfo and
    /// StopAccountOrders.
    /// </summary>
    private readonly SemaphoreSlim _accountOrderSubscriptionSemaphore = new(1, 1);
    private readonly CompositeDisposable _lifetimeSubscriptions = new();

    private string _userCurrency = string.Empty;
    private bool _orderbookLoaded;
    /// <summary>
    /// Starts at -1 so the first applied snapshot always projects its orders into BuyOrders and
    /// SellOrders; later snapshots do so only when the orders version changes.
    /// </summary>
    private long _appliedOrderSnapshotVersion = -1;

    public OrderbookSideDataViewModel Buy { get; } = new();
    public OrderbookSideDataViewModel Sell { get; } = new();

    public ObservableCollection<SWOrderDTO> BuyOrders { get; } = [];
    public ObservableCollection<SWOrderDTO> SellOrders { get; } = [];

    public ObservableCollection<QtyUnitOption> QuantityUnitOptions { get; private set; } = [];

    public ObservableCollection<PriceGroupingViewModel> GroupingOptions { get; } = [];

    private readonly Subject<OrderbookItemViewModel> _eventSelectedEntry = new();
    public IObservable<OrderbookItemViewModel> EntryClicked => _eventSelectedEntry;

    private readonly Subject<Unit> _eventOrderbookLoaded = new();
    public IObservable<Unit> OrderbookLoaded => _eventOrderbookLoaded;

    [ObservableProperty]
    public partial SWInstrumentDTO? SelectedInstrument { get; private set; }

    [ObservableProperty]
    private string? _instrumentQuoteCurrency = "Price";

    [ObservableProperty]
    private string _errors = "";

    [ObservableProperty]
    private bool _busyLoadingData;

    [ObservableProperty]
    private decimal? _spread;

    [ObservableProperty]
    private decimal? _spreadInBasisPoints;

    [ObservableProperty]
    private decimal? _bboSpread;

    [ObservableProperty]
    private decimal? _bboSpreadInBasisPoints;

    [ObservableProperty]
    public partial decimal? LastPrice { get; set; }

    [ObservableProperty]
    private bool? _isLastPriceUp;

    [ObservableProperty]
    public partial bool IsShaded { get; set; }

    [ObservableProperty]
    public partial QtyUnitOption? SelectedQuantityUnit { get; set; }

    [ObservableProperty]
    private string? _totalQtyCurrency = "Total";

    [ObservableProperty]
    public partial int QtyDecimals { get; set; }

    [ObservableProperty]
    public partial PriceGroupingViewModel? SelectedGrouping { get; set; }

    [ObservableProperty]
    public partial decimal? PriceGrouping { get; set; }

    [ObservableProperty]
    private int? _priceStepSizeOverride;

    [ObservableProperty]
    private int _priceStepSize;

    [ObservableProperty]
    public partial int PriceDecimals { get; set; }

    [ObservableProperty]
    private bool? _pauseSnapshotProcessing = false;

    [ObservableProperty]
    public partial int SignificantQtyDecimals { get; set; }

    /// <summary>
    /// The public constructor applies snapshots on the ReactiveUI main thread scheduler and
    /// prepares them on the task pool; the internal overloads let these schedulers and the
    /// dispatcher be supplied.
    /// </summary>
    public OrderbookDataViewModel(IClock clock)
        : this(clock, RxApp.MainThreadScheduler, TaskPoolScheduler.Default)
    {
    }

    internal OrderbookDataViewModel(IClock clock, IScheduler uiScheduler)
        : this(clock, uiScheduler, TaskPoolScheduler.Default)
    {
    }

    internal OrderbookDataViewModel(IClock clock, IScheduler uiScheduler, IScheduler orderSnapshotScheduler, IUiDispatcher? uiDispatcher = null)
    {
        _clock = clock;
        // With no dispatcher given, the platform dispatcher is used for OnUi and
        // UpdateTotalQtyCurrency.
        _uiDispatcher = uiDispatcher ?? PlatformServices.Dispatcher;
        _uiScheduler = uiScheduler;
        _snapshotScheduler = orderSnapshotScheduler;
        _orderSnapshotModel = new OrderSnapshotModel();
    }

    public async Task InitializeAsync()
    {
        // Bindings are created on the UI thread; InitializeBindings returns early on a second
        // call.
        await OnUi(InitializeBindings);
    }

    /// <summary>
    /// Tail of a chain of unit and instrument changes: each link awaits the one before it, so
    /// changes run in the order requested and DisposeAsync can await the whole chain.
    /// </summary>
    private Task _quantityChangeTask = Task.CompletedTask;

    private async Task ChangeQuantityAsync(Task previous, OrderbookQuantityCurrencyType? currency)
    {
        await previous;
        // Disposal may have started while this link waited for the earlier ones.
        if (_busyBeingDisposed)
        {
            return;
        }
        // SubscribeToInstrument rethrows its failures; catching here shows the message and keeps
        // one failed change from faulting every later link of the chain.
        try
        {
            await SubscribeToInstrument(SelectedInstrument, currency);
        }
        catch (Exception exception)
        {
            await OnUi(() => Errors = exception.Message);
        }
    }

    /// <summary>
    /// Applies a settings change on the UI scheduler.
    /// The returned task completes once the change has been handled.
    /// </summary>
    private Task OnEngineSettingsChanged(EngineSettingsDTO engineSettingsDTO)
    {
        // RunContinuationsAsynchronously stops callers awaiting this task from resuming inline
        // inside the scheduled UI work.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _uiScheduler.Schedule(() =>
        {
            try
            {
                if (_busyBeingDisposed)
                {
                    completion.SetResult();
                    return;
                }

                // Only a real currency change does work. The time is recorded first so
                // OrderbookCallback rejects older user-currency snapshots, the publisher's market
                // is reset when the user unit is shown, and the unit list is rebuilt with the new
                // user currency.
                if (_userCurrency != engineSettingsDTO.UserBaseCurrency)
                {
                    _lastUserCurrencyChangedSWDateTime = _clock.UTCNow;
                    _userCurrency = engineSettingsDTO.UserBaseCurrency;
                    if (SelectedQuantityUnit?.CurrencyType == OrderbookQuantityCurrencyType.User)
                    {
                        _snapshotPublisher?.ResetMarket();
                    }
                    SetupNewInstrumentData();
                }
                completion.SetResult();
            }
            catch (Exception exception)
            {
                GlobalServices.Logger.Error(exception, "OnEngineSettingsChanged");
                // The task completes on failure as well, so a caller awaiting it is not left
                // waiting.
                completion.SetResult();
            }
        });
        return completion.Task;
    }

    private void UpdateGroups(decimal price)
    {
        // Options are built once per instrument: ClearAll empties the list, and the next book with
        // a positive top price fills it again.
        if (SelectedInstrument != null && GroupingOptions.Count == 0)
        {
            GroupingOptions.Clear();
            var newIncrements = NumberUtils.GetPriceGroupingIncrements(price,
                                                                       SelectedInstrument.PriceStepSize!.Value, true);
            // The increment equal to the instrument's price step is labelled None; the first
            // option becomes the selection, and the SelectedGrouping binding turns that into
            // PriceGrouping.
            GroupingOptions.AddRange(newIncrements.Select(x => new PriceGroupingViewModel(x == SelectedInstrument.PriceStepSize ? "None" : $"{x}", x)));
            SelectedGrouping = GroupingOptions.First();
        }
    }

    /// <summary>
    /// Resets all state tied to the current instrument; callers run it through OnUi or from work
    /// already on the UI thread, since it changes bound collections.
    /// </summary>
    private void ClearAll()
    {
        try
        {
            QuantityUnitOptions.Clear();
            ClearEntries(Buy.Entries);
            ClearEntries(Sell.Entries);
            GroupingOptions.Clear();
            SelectedGrouping = null;
            Spread = null;
            SpreadInBasisPoints = null;
            BboSpread = null;
            BboSpreadInBasisPoints = null;
            LastPrice = null;
            IsLastPriceUp = null;
        }
        catch (Exception)
        {
            Errors += "Clearing issue\r\n";
            QuantityUnitOptions.Clear();
            ClearEntries(Buy.Entries);
            ClearEntries(Sell.Entries);
            GroupingOptions.Clear();
            SelectedGrouping = null;
            Spread = null;
            SpreadInBasisPoints = null;
            BboSpread = null;
            BboSpreadInBasisPoints = null;
            LastPrice = null;
            IsLastPriceUp = null;
        }
    }

    /// <summary>
    /// With all false, every subscription except the newest of each kind is released. With all
    /// true, all of them are, trade callbacks are invalidated first and account orders are stopped
    /// last.
    /// </summary>
    private async Task CleanUpSubscriptions(bool all = false)
    {
        if (all)
        {
            Interlocked.Increment(ref _tradeGeneration);
        }

        // Example: three book entries with all false; entries are removed from the front until
        // Count is 1, which leaves the newest.
        var topIndex = all ? 0 : 1;

        while (_currentObSubs.Count > topIndex)
        {
            await DesktopServices.InstrumentsService.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe,
                _currentObSubs[0].instrument, _currentObSubs[0].callback,
                _currentObSubs[0].currencyType);
            _currentObSubs.RemoveAt(0);
        }

        while (_currentTradeSubs.Count > topIndex)
        {
            await DesktopServices.InstrumentsService.SubscribeToSWTrades(SWSubscribeType.Unsubscribe,
                _currentTradeSubs[0].instrument, _currentTradeSubs[0].callback);
            _currentTradeSubs.RemoveAt(0);
        }

        if (all)
        {
            await StopAccountOrders();
        }
    }

    /// <summary>
    /// Starts a snapshot publisher for the current instrument and feeds it the display settings
    /// (grouping and both depths) as they change. TerminateSubject stops both.
    /// </summary>
    private void InitializeSubject()
    {
        // The old publisher and its settings subscription are disposed first, so only one
        // publisher feeds ApplySnapshot at a time.
        TerminateSubject();
        // HyperLiquid instruments are the only ones for which the publisher is created with
        // detectPriceDecimals set.
        var publisher = new OrderbookSnapshotPublisher(_orderSnapshotModel, GetDisplaySettings(), _snapshotScheduler,
            _uiScheduler, ApplySnapshot,
            detectPriceDecimals: SelectedInstrument?.ExchangeName == ExchangeName.HyperLiquid);
        _snapshotPublisher = publisher;
        // Skip(1) drops the value CombineLatest emits at once, because the publisher was just
        // built with the current settings; later grouping or depth changes are pushed to it.
        _currentSubscriptions = new CompositeDisposable(
            this.WhenAnyValue(x => x.PriceGrouping)
                .CombineLatest(Buy.WhenAnyValue(x => x.DisplayDepth), Sell.WhenAnyValue(x => x.DisplayDepth))
                .Skip(1)
                .Subscribe(_ => publisher.SetSettings(GetDisplaySettings())));
    }

    /// <summary>
    /// Wires the data to the engine settings and to its own selections: a new instrument or unit
    /// queues a resubscription, the grouping choice sets the price grouping and decimals, and the
    /// book's size and depths refresh the grouping options and the largest shown quantity.
    /// </summary>
    private void InitializeBindings()
    {
        // Guards against a second initialisation and against binding after disposal has begun.
        if (_initialized || _busyBeingDisposed)
        {
            return;
        }
        _initialized = true;
        // The user currency is read before subscribing to changes, so OnEngineSettingsChanged
        // compares later settings against it.
        _userCurrency = EngineSettingsService.GetUserBaseCurrency() ?? string.Empty;
        EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnEngineSettingsChanged);

        // Fires for the initial values and for every change of instrument or unit. A null unit
        // falls back to the instrument's default currency type, and the result is queued as a
        // resubscription.
        _lifetimeSubscriptions.Add(this.WhenAnyValue(x => x.SelectedInstrument, x => x.SelectedQuantityUnit)
            .Subscribe(values =>
            {
                UpdateTotalQtyCurrency(values.Property2);
                QueueQuantityChange(ToQuantityCurrencyType(values.Property2));
            }));
        _lifetimeSubscriptions.Add(this.WhenAnyValue(x => x.SelectedGrouping).Subscribe(ApplySelectedGrouping));
        _lifetimeSubscriptions.Add(this.WhenAnyValue(x => x.PriceGrouping).Subscribe(UpdatePriceDecimals));
        // Only changes in the buy row count trigger a grouping refresh, and that refresh only
        // builds options while the list is empty.
        _lifetimeSubscriptions.Add(Buy.Entries.ToObservableChangeSet()
            .Select(_ => Buy.Entries.Count)
            .DistinctUntilChanged()
            .Subscribe(RefreshGroupingOptions));
        // Depth changes refresh the shared maximum quantity at once, without waiting for the next
        // snapshot.
        _lifetimeSubscriptions.Add(Buy.WhenAnyValue(x => x.DisplayDepth)
            .CombineLatest(Sell.WhenAnyValue(x => x.DisplayDepth), (buy, sell) => new PropertyValues<int, int>(buy, sell))
            .Subscribe(RefreshMaxDomQty));
    }

    private void TerminateSubject()
    {
        // Nulling the field makes callbacks bound to the old publisher fail the ReferenceEquals
        // test in OrderbookCallback.
        _snapshotPublisher?.Dispose();
        _snapshotPublisher = null;
        if (_currentSubscriptions is { IsDisposed: false })
        {
            _currentSubscriptions.Dispose();
            _currentSubscriptions = null;
        }
    }

    private OrderbookDisplaySettings GetDisplaySettings()
    {
        return new OrderbookDisplaySettings(PriceGrouping, SelectedInstrument?.PriceStepSize,
                                            Buy.DisplayDepth, Sell.DisplayDepth);
    }

    /// <summary>
    /// Rebuilds the quantity unit list for the selected instrument and restores the unit selection.
    /// It runs on a new instrument and on a user currency change, and setting SelectedQuantityUnit
    /// here can itself queue a resubscription through the binding.
    /// </summary>
    private void SetupNewInstrumentData()
    {
        if (SelectedInstrument != null)
        {
            PriceStepSize = NumberUtils.GetDecimals(SelectedInstrument.PriceStepSize);
            List<QtyUnitOption> currencyList = [];
            var t = (OrderbookQuantityCurrencyType)SelectedInstrument.DefaultQuantityCurrencyType;
            // The default currency is added first so it survives deduplication; if it equals the
            // base currency, the list holds one entry for it, carrying the default type.
            AddCurrency(SelectedInstrument.GetDefaultQuantityCurrency(), t, true);
            AddCurrency(SelectedInstrument.BaseCurrency, OrderbookQuantityCurrencyType.Base);
            AddCurrency(SelectedInstrument.QuoteCurrency, OrderbookQuantityCurrencyType.Quote);
            AddCurrency(_userCurrency, OrderbookQuantityCurrencyType.User);
            // reset is true when no unit is selected or the default one is. A non-default choice
            // is kept across rebuilds by currency type, falling back to the first option if that
            // type is gone.
            var reset = SelectedQuantityUnit is not { IsDefault: false };
            var previouslySelectedCurrencyType = SelectedQuantityUnit?.CurrencyType ?? t;
            QuantityUnitOptions.Clear();
            QuantityUnitOptions.AddRange(currencyList);

            if (reset)
            {
                SelectedQuantityUnit = QuantityUnitOptions.First(x => x.IsDefault);
            }
            else
            {
                SelectedQuantityUnit = QuantityUnitOptions.FirstOrDefault(x => x.CurrencyType == previouslySelectedCurrencyType) ?? QuantityUnitOptions.First();
            }
            // The default unit uses the decimals of the instrument's quantity step. Other units
            // use the largest sell quantity, with 8 decimals below 1, and keep the old value while
            // the sell side is empty.
            if (SelectedQuantityUnit.IsDefault)
            {
                QtyDecimals = NumberUtils.GetDecimals(SelectedInstrument.QuantityStepSize);
            }
            else
            {
                if (Sell.Entries.Count() > 0)
                {
                    var qMax = Sell.Entries.Max(x => x.Quantity);
                    QtyDecimals = qMax < 1 ? 8 : NumberUtils.GetDecimalPlacesForDisplay(qMax);
                }
            }
            // Skips a currency string that is already listed, so the first type given for it wins.
            void AddCurrency(string currencyString, OrderbookQuantityCurrencyType currencyType, bool isDefault = false)
            {
                if (!currencyList.Exists(x => x.QtyCurrency == currencyString))
                {
                    currencyList.Add(new QtyUnitOption(currencyString, currencyType, isDefault));
                }
            }
        }
    }

    private async Task DoOrderbookSubscription(SWInstrumentDTO instrument, OrderbookQuantityCurrencyType currencyType)
    {
        // The busy flag is raised first; ApplySnapshot lowers it with the first snapshot it
        // applies.
        await OnUi(() => BusyLoadingData = true);
        if (_busyBeingDisposed)
        {
            return;
        }
        // Captures the publisher InitializeSubject created just before this call, tying this
        // callback to it.
        var publisher = _snapshotPublisher!;
        var callback = (OrderBookSnapshot snapshot) => OrderbookCallback(snapshot, publisher);
        // The entry is recorded with the same callback instance the service receives, which
        // CleanUpSubscriptions later passes back to unsubscribe.
        _currentObSubs.Add((instrument, currencyType, callback));
        await DesktopServices.InstrumentsService.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, instrument, callback,
                                                            currencyType);
    }

    private async Task DoTradeSubscription(SWInstrumentDTO instrument)
    {
        // The generation is captured now; trades arriving after the next increment are ignored.
        var generation = Volatile.Read(in _tradeGeneration);
        Func<SWTradeDTO, Task> callback = trade
            => TradeCallback(trade, generation);
        await DesktopServices.InstrumentsService.SubscribeToSWTrades(SWSubscribeType.Subscribe, instrument, callback);
        _currentTradeSubs.Add((instrument, callback));
    }

    private Task TradeCallback(SWTradeDTO dto, long generation)
    {
        // Checked on the feed thread and again inside the scheduled UI work, since the generation
        // can change while that work waits in the queue.
        if (_busyBeingDisposed || generation != Volatile.Read(in _tradeGeneration))
        {
            return Task.CompletedTask;
        }

        var price = dto.Price;
        var isBuy = dto.BuySell == BuySell.Buy;
        _uiScheduler.Schedule(() =>
        {
            if (_busyBeingDisposed || generation != Volatile.Read(in _tradeGeneration))
            {
                return;
            }
            LastPrice = price;
            IsLastPriceUp = isBuy;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread, otherwise through the dispatcher; the
    /// task completes when the action has run.
    /// </summary>
    private Task OnUi(Action action)
    {
        if (_uiDispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return _uiDispatcher.InvokeAsync(() => { action(); return true; });
    }

    /// <summary>
    /// Moves the book and trade subscriptions to the requested instrument and unit under the
    /// semaphore. The new book subscription is made before the old ones are released. A null
    /// instrument or unit tears everything down.
    /// </summary>
    private async Task SubscribeToInstrument(SWInstrumentDTO? instrument, OrderbookQuantityCurrencyType? currencyType)
    {
        await _subscribeToInstrumentSemaphore.WaitAsync();
        try
        {
            if (_busyBeingDisposed)
            {
                return;
            }

            // A request identical to the live subscription does nothing; instruments compare by
            // HashCode.
            if (instrument is not null && currencyType.HasValue
                && instrument.HashCode == _currentInstrument?.HashCode
                && currencyType == _currentCurrencyType)
            {
                return;
            }

            var first = _currentObSubs is null || _currentObSubs.Count == 0;
            // A null instrument or unit means no book. If subscriptions exist, trades are
            // invalidated, the view is cleared, the publisher is stopped, and every subscription
            // is released, account orders included.
            if (instrument is null || currencyType is null)
            {
                if (!first)
                {
                    Interlocked.Increment(ref _tradeGeneration);
                    await OnUi(ClearAll);
                    TerminateSubject();
                    _currentInstrument = null;
                    _currentCurrencyType = null;
                    await CleanUpSubscriptions(true);
                }

                return;
            }

            var prevInstrument = _currentInstrument;
            var prevCurrencyType = _currentCurrencyType;
            var instrumentChanged = instrument.HashCode != prevInstrument?.HashCode;
            if (!instrumentChanged && currencyType == prevCurrencyType)
            {
                return;
            }

            // The publisher is replaced even when only the unit changed, so snapshots meant for
            // the old unit do not reach the new one.
            TerminateSubject();
            if (instrumentChanged)
            {
                Interlocked.Increment(ref _tradeGeneration);
            }

            // On an instrument change everything is cleared and the unit list rebuilt; on a unit
            // change only the rows are cleared. A fresh publisher is created in both cases.
            await OnUi(() =>
            {
                if (_busyBeingDisposed)
                {
                    return;
                }

                /* if the instrument changed clear all */
                if (instrumentChanged)
                {
                    ClearAll();

                    _firstSnapShotProcessed = false;
                    PriceStepSizeOverride = null;
                    SetupNewInstrumentData();
                }
                else if (currencyType != prevCurrencyType) /* if we changed only quantity, clear the deltas*/
                {
                    ClearEntries(Buy.Entries);
                    ClearEntries(Sell.Entries);
                }

                InitializeSubject();
            });

            // Disposal may begin during any await; each check stops before another subscription is
            // made.
            if (_busyBeingDisposed)
            {
                return;
            }
            // A trade subscription is added only when the instrument changed. After a unit-only
            // change the previous trade subscription stays the newest entry, so the cleanup at the
            // end keeps it.
            await DoOrderbookSubscription(instrument, currencyType.Value);
            _currentInstrument = instrument;
            _currentCurrencyType = currencyType;

            if (_busyBeingDisposed)
            {
                return;
            }
            if (instrumentChanged)
            {
                await DoTradeSubscription(instrument);
            }

            if (_busyBeingDisposed)
            {
                return;
            }
            await CleanUpSubscriptions();
        }
        catch (Exception exception)
        {
            // The message is shown and the exception rethrown to the caller; the semaphore is
            // released either way.
            await OnUi(() => Errors = exception.Message);
            throw;
        }
        finally
        {
            _subscribeToInstrumentSemaphore.Release();
        }
    }

    /// <summary>
    /// Starts order deltas for one account and symbol. Callers hold the account semaphore and pass
    /// the selection version that the new subscription records.
    /// </summary>
    private async Task SubscribeToAccountOrders(string apiKeyId, string symbolSW, long selectionVersion)
    {
        // Only loaded exchanges whose key id matches are used; with no match nothing is
        // subscribed.
        var account = DesktopServices.Subway.GetLoadedSWExchanges()
                                          .FirstOrDefault(x => x.SWExchangeInfo.KeyDTO.UniqueId == apiKeyId);
        if (account is null)
        {
            return;
        }

        // Activate seeds the model with the account's current orders and returns a generation, and
        // the callback passes every delta to Apply together with that generation.
        var generation = _orderSnapshotModel.Activate(apiKeyId, symbolSW, account.GetOrders());
        Func<SWOrderNotification, Task> callback = notification =>
        {
            _orderSnapshotModel.Apply(generation, notification);
            return Task.CompletedTask;
        };

        var subscription = new AccountOrderSubscription(account, apiKeyId, symbolSW, generation,
                                                        selectionVersion, callback);
        // Stored before the awaited subscribe, so GetCurrentOrders accepts this generation's
        // orders as soon as snapshots carry them.
        _accountOrderSubscription = subscription;
        _snapshotPublisher?.Invalidate();
        try
        {
            await account.SubscribeToOrderDeltas(SWSubscribeType.Subscribe, callback);
        }
        catch (Exception subscriptionException)
        {
            /* A failed callback subscription must not leave orders visible or retain
             * generation-owned state. Preserve both faults. */
            if (ReferenceEquals(_accountOrderSubscription, subscription))
            {
                try
                {
                    await UnsubscribeFromAccountOrders();
                }
                catch (Exception cleanupException)
                {
                    subscriptionException.Data["OrderSubscriptionCleanupException"] = cleanupException;
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Holds what is needed to undo one account subscription; the same Callback instance is handed
    /// back when unsubscribing.
    /// </summary>
    private sealed record AccountOrderSubscription(
        ISWExchange Account,
        string ApiKeyId,
        string Symbol,
        long Generation,
        long SelectionVersion,
        Func<SWOrderNotification, Task> Callback)
    {
        /// <summary>
        /// Turned off by UnsubscribeFromAccountOrders while the unsubscribe call is in flight.
        /// </summary>
        public bool IsActive { get; init; } = true;
    }

    private async Task UnsubscribeFromAccountOrders()
    {
        var current = _accountOrderSubscription;
        if (current is null)
        {
            return;
        }

        // The inactive copy hides its orders from GetCurrentOrders during the awaited unsubscribe.
        // The field is cleared only after that call returns, so if it throws the inactive record
        // stays.
        _accountOrderSubscription = current with { IsActive = false };
        _orderSnapshotModel.Deactivate(current.Generation);

        await current.Account.SubscribeToOrderDeltas(SWSubscribeType.Unsubscribe, current.Callback);
        _accountOrderSubscription = null;
    }

    private async Task StopAccountOrders()
    {
        // Incremented before waiting, so an UpdateAccountInfo that is still queued sees a newer
        // version once it gets the semaphore and gives up.
        Interlocked.Increment(ref _accountSelectionVersion);
        await _accountOrderSubscriptionSemaphore.WaitAsync();
        try
        {
            await UnsubscribeFromAccountOrders();
        }
        finally
        {
            _accountOrderSubscriptionSemaphore.Release();
        }
    }

    /// <summary>
    /// Orders pass only when the view is not being disposed and the subscription is active, from
    /// the newest selection and of the snapshot's generation. The selected instrument must also be
    /// an account instrument whose key and symbol match; otherwise the Empty snapshot is used.
    /// </summary>
    private OrderCollectionSnapshot GetCurrentOrders(OrderCollectionSnapshot orders)
    {
        var subscription = _accountOrderSubscription;
        if (!_busyBeingDisposed && subscription is { IsActive: true }
            && subscription.SelectionVersion == Volatile.Read(in _accountSelectionVersion)
            && subscription.Generation == orders.Generation)
        {
            var instrument = SelectedInstrument;
            if (instrument is AccountInstrumentDTO account
                && orders.IsFor(account.ApiKeyUniqueId, instrument.SymbolSW))
            {
                return orders;
            }
        }

        return OrderCollectionSnapshot.Empty;
    }

    /// <summary>
    /// Filters raw snapshots on the feed thread before they reach the publisher. A snapshot is
    /// dropped when disposing, when it comes from a replaced publisher, while processing is paused,
    /// or when its exchange, site and symbol do not match the selected instrument.
    /// </summary>
    private Task OrderbookCallback(OrderBookSnapshot snapshot, OrderbookSnapshotPublisher publisher)
    {
        if (_busyBeingDisposed || !ReferenceEquals(_snapshotPublisher, publisher) || PauseSnapshotProcessing == true)
        {
            return Task.CompletedTask;
        }

        var instrument = SelectedInstrument;
        if (instrument is null || snapshot.SymbolExchange != instrument.SymbolExchange
            || snapshot.ExchangeName != instrument.ExchangeName || snapshot.ExchangeSite != instrument.ExchangeSite)
        {
            return Task.CompletedTask;
        }

        // User-currency snapshots that are not newer than the last currency change were computed
        // with the old currency.
        if (snapshot.CurrencyType == CurrencyType.User
            && snapshot.DateTimeUTC <= (_lastUserCurrencyChangedSWDateTime ?? DateTime.MinValue))
        {
            return Task.CompletedTask;
        }

        // Example: a Quote snapshot resolves to the instrument's quote currency string; if the
        // selected unit shows another currency, the snapshot belongs to the previous unit and is
        // dropped.
        var currency = snapshot.CurrencyType == CurrencyType.User
            ? _userCurrency
            : instrument.GetCurrencyString(snapshot.CurrencyType);
        if (SelectedQuantityUnit != null && currency != SelectedQuantityUnit.QtyCurrency)
        {
            return Task.CompletedTask;
        }

        publisher.SetMarket(snapshot);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The flag and the trade generation are set first, so callbacks stop at once; lifetime
        // bindings are then disposed, so no further changes are queued before the chain is
        // awaited.
        _busyBeingDisposed = true;
        /* Cancel async callbacks before awaiting the queued instrument operation. */
        Interlocked.Increment(ref _tradeGeneration);
        TerminateSubject();
        _lifetimeSubscriptions.Dispose();
        await _quantityChangeTask;
        // Taking the semaphore waits for any SubscribeToInstrument still running.
        await _subscribeToInstrumentSemaphore.WaitAsync();
        try
        {
            // A second call finds this set and returns without releasing subscriptions again.
            if (_disposalCompleted)
            {
                return;
            }
            try
            {
                TerminateSubject();
                if (_initialized)
                {
                    EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnEngineSettingsChanged);
                }

                await CleanUpSubscriptions(true);
                _disposalCompleted = true;
            }
            finally
            {
                // Runs even if cleanup throws.
                _orderSnapshotModel.Dispose();
            }
        }
        finally
        {
            _subscribeToInstrumentSemaphore.Release();
        }
    }

    /// <summary>
    /// Selects an instrument for account order display. Each call takes a new selection version,
    /// and after every await it stops if a newer call or disposal has come in, so only the last
    /// selection subscribes.
    /// </summary>
    public async Task UpdateAccountInfo(SWInstrumentDTO instrument)
    {
        var selectionVersion = Interlocked.Increment(ref _accountSelectionVersion);
        await _accountOrderSubscriptionSemaphore.WaitAsync();
        try
        {
            if (_busyBeingDisposed || selectionVersion != Volatile.Read(in _accountSelectionVersion))
            {
                return;
            }
            await OnUi(() =>
            {
                // Checked again on the UI thread, since the version may change while the work
                // waits in the dispatcher.
                if (!_busyBeingDisposed && selectionVersion == Volatile.Read(in _accountSelectionVersion))
                {
                    SelectedInstrument = instrument;
                    _snapshotPublisher?.Invalidate();
                }
            });
            if (_busyBeingDisposed || selectionVersion != Volatile.Read(in _accountSelectionVersion))
            {
                return;
            }
            // The previous account subscription is always released before a new one starts.
            await UnsubscribeFromAccountOrders();
            if (_busyBeingDisposed || selectionVersion != Volatile.Read(in _accountSelectionVersion))
            {
                return;
            }
            // Only account instruments with a non-empty key id get order deltas; other instruments
            // end with no account subscription.
            if (instrument is AccountInstrumentDTO account && !string.IsNullOrEmpty(account.ApiKeyUniqueId))
            {
                await SubscribeToAccountOrders(account.ApiKeyUniqueId, instrument.SymbolSW, selectionVersion);
            }
        }
        finally
        {
            _accountOrderSubscriptionSemaphore.Release();
        }
    }

    /// <summary>
    /// Setting SelectedInstrument triggers the instrument and unit binding, which queues the
    /// resubscription; a null instrument gives the label "Price ()".
    /// </summary>
    public async Task SelectInstrument(SWInstrumentDTO? instrument)
    {
        SelectedInstrument = instrument;

        InstrumentQuoteCurrency = $"Price ({instrument?.QuoteCurrency})";
    }

    /// <summary>
    /// Applies a prepared snapshot to the bound UI state and signals the
    /// first completed load.
    /// </summary>
    private void ApplySnapshot(PreparedOrderbookSnapshot internalSs)
    {
        try
        {
            if (_busyBeingDisposed || internalSs is null)
            {
                return;
            }

            // The first snapshot after a subscription request lowers the busy flag and sets
            // quantity decimals by the rule in SetupNewInstrumentData, using MaxOfferSize for
            // units other than the default.
            if (BusyLoadingData)
            {
                BusyLoadingData = false;
                if (SelectedQuantityUnit?.IsDefault ?? true)
                {
                    QtyDecimals = NumberUtils.GetDecimals(SelectedInstrument?.QuantityStepSize);
                }
                else
                {
                    QtyDecimals = internalSs.MaxOfferSize < 1 ? 8 : NumberUtils.GetDecimalPlacesForDisplay(internalSs.MaxOfferSize);
                }
            }

            // For HyperLiquid, the first two-sided snapshot is checked once: if its prices carry
            // more decimals than the price step, the override is set one decimal above the step.
            if (SelectedInstrument?.ExchangeName == ExchangeName.HyperLiquid && !_firstSnapShotProcessed && internalSs.Bids.Count != 0 && internalSs.Offers.Count != 0)
            {
                _firstSnapShotProcessed = true;
                if (internalSs.MaxPriceDecimals > PriceStepSize)
                {
                    PriceStepSizeOverride = PriceStepSize + 1; //max decimal
                }
            }

            var orders = GetCurrentOrders(internalSs.Orders);
            // Orders are projected only when their version differs from the last one applied, so
            // unchanged snapshots leave the bound order lists alone.
            if (_appliedOrderSnapshotVersion != orders.Version)
            {
                OrderCollectionProjection.Apply(BuyOrders, orders.BuyOrders);
                OrderCollectionProjection.Apply(SellOrders, orders.SellOrders);
                _appliedOrderSnapshotVersion = orders.Version;
            }

            BboSpread = internalSs.Spread;
            BboSpreadInBasisPoints = internalSs.SpreadInBasisPoints;

            UpdateOrderEntries(Sell.Entries, internalSs.Offers, orders, internalSs.Settings.SellDepth,
                               BuySell.Sell);
            UpdateOrderEntries(Buy.Entries, internalSs.Bids, orders, internalSs.Settings.BuyDepth,
                               BuySell.Buy);

            // Example: best offer 101 and best bid 99 give spread 2, midpoint 100 and 2 / 100 ×
            // 10000 = 200 basis points; a zero midpoint gives null.
            if (CountVisible(Sell.Entries) > 0 && CountVisible(Buy.Entries) > 0)
            {
                Spread = Sell.Entries[0].Price - Buy.Entries[0].Price;
                var spreadInBasisPointsDivider = (Sell.Entries[0].Price + Buy.Entries[0].Price) / 2;
                SpreadInBasisPoints = spreadInBasisPointsDivider != 0
                    ? Spread / spreadInBasisPointsDivider * 10000
                    : null;
            }
            else
            {
                Spread = null;
                SpreadInBasisPoints = null;
            }

            SetMaxDomQty();

            // OrderbookLoaded fires once for the lifetime of this view model, on the first applied
            // snapshot.
            if (!_orderbookLoaded)
            {
                _orderbookLoaded = true;
                _eventOrderbookLoaded.OnNext(Unit.Default);
            }
        }
        catch (Exception exception)
        {
            GlobalServices.Logger.Error(exception, nameof(ApplySnapshot));
        }
    }

    /// <summary>
    /// Copies the first displayDepth levels into reused rows, hides the rows beyond them, and
    /// attaches each open order of this side to one visible row.
    /// </summary>
    private void UpdateOrderEntries(IList<OrderbookItemViewModel> targetEntries, IReadOnlyList<OrderbookItem> sourceList,
                                    OrderCollectionSnapshot orderSnapshot, int displayDepth, BuySell sellSide)
    {
        var visibleCount = Math.Min(displayDepth, sourceList.Count);
        var openOrders = sellSide == BuySell.Buy ? orderSnapshot.BuyOrders : orderSnapshot.SellOrders;

        /* Reuse the row object across ticks — predictable per-entry delta instead of per-update collection replacement. */
        for (var i = 0; i < visibleCount; i++)
        {
            if (i < targetEntries.Count)
            {
                targetEntries[i].Update(sourceList[i]);
            }
            else
            {
                // New rows are created only when the book grows beyond the existing rows; rows
                // past visibleCount are hidden further down, not removed.
                targetEntries.Add(new OrderbookItemViewModel(sourceList[i], sellSide, this));
            }
            var entry = targetEntries[i];
            entry.IsVisible = true;
            /* The match is a full clear-then-scan over openOrders — fine while open-order counts are small. */
            if (entry.OpenOrders.Count > 0)
            {
                entry.OpenOrders.Clear();
            }
        }

        // Each order goes to the first visible row, in list order, that its price reaches.
        // Example: buy rows 100, 99.5 and 99 with an order at 99.7 give the 99.5 row. Orders
        // without a price, or matching no visible row, are not shown.
        for (var i = 0; i < openOrders.Count; i++)
        {
            var openOrder = openOrders[i];
            if (openOrder.Price is not { } orderPrice)
            {
                continue;
            }
            for (var j = 0; j < visibleCount; j++)
            {
                var entry = targetEntries[j];
                if (sellSide == BuySell.Buy ? orderPrice >= entry.Price : orderPrice <= entry.Price)
                {
                    entry.OpenOrders.Add(openOrder);
                    break;
                }
            }
        }

        // Hidden rows also lose their orders, so a later shrink of the book shows no stale
        // markers.
        for (var i = visibleCount; i < targetEntries.Count; i++)
        {
            targetEntries[i].IsVisible = false;
            if (targetEntries[i].OpenOrders.Count > 0)
            {
                targetEntries[i].OpenOrders.Clear();
            }
        }
    }

    /// <summary>
    /// Discarded rows end their bindings to this book first, so the book does not keep them.
    /// </summary>
    private static void ClearEntries(IList<OrderbookItemViewModel> entries)
    {
        foreach (var entry in entries)
        {
            entry.Dispose();
        }

        entries.Clear();
    }

    /// <summary>
    /// Needed because hidden rows stay in the collection, so Count can exceed the rows shown.
    /// </summary>
    private static int CountVisible(IList<OrderbookItemViewModel> entries)
    {
        var count = 0;
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].IsVisible)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Finds the largest cumulative total at the deepest shown row of either side, stores it on
    /// every shown row, and sets SignificantQtyDecimals from its magnitude.
    /// </summary>
    private void SetMaxDomQty()
    {
        var maxDisplayDepth = Math.Max(Sell.DisplayDepth, Buy.DisplayDepth);
        var sellMaxIndex = Math.Min(maxDisplayDepth, CountVisible(Sell.Entries)) - 1;
        var buyMaxIndex = Math.Min(maxDisplayDepth, CountVisible(Buy.Entries)) - 1;
        // Each side needs at least two visible rows; otherwise the previous values stay.
        if (sellMaxIndex <= 0 || buyMaxIndex <= 0)
        {
            return;
        }

        var qMax = Buy.Entries[buyMaxIndex].Total;
        qMax = Math.Max(Sell.Entries[sellMaxIndex].Total, qMax);
        // Example: qMax 250 gives ceil(log10 250) = 3 and 4 − 3 = 1 decimal; qMax 0.05 gives
        // ceil(−1.3) = −1 and 5 decimals.
        SignificantQtyDecimals = Math.Max(0, 4 - (int)Math.Ceiling(Math.Log10((double)qMax)));

        for (var i = 0; i < maxDisplayDepth; i++)
        {
            if (i < Buy.Entries.Count)
            {
                Buy.Entries[i].MaxDomQty = qMax;
            }
            if (i < Sell.Entries.Count)
            {
                Sell.Entries[i].MaxDomQty = qMax;
            }
        }
    }

    private OrderbookQuantityCurrencyType? ToQuantityCurrencyType(QtyUnitOption? unit)
    {
        return GetQuantityCurrencyType(unit);
    }

    /// <summary>
    /// A null unit falls back to the instrument's default currency type, and to null when no
    /// instrument is selected.
    /// </summary>
    private OrderbookQuantityCurrencyType? GetQuantityCurrencyType(QtyUnitOption? unit)
    {
        if (unit != null)
        {
            return unit.CurrencyType;
        }
        if (SelectedInstrument != null)
        {
            return (OrderbookQuantityCurrencyType)SelectedInstrument.DefaultQuantityCurrencyType;
        }
        return null;
    }

    private void QueueQuantityChange(OrderbookQuantityCurrencyType? currency)
    {
        // Links the new change after the current tail, so it starts only when every earlier change
        // has finished.
        _quantityChangeTask = ChangeQuantityAsync(_quantityChangeTask, currency);
    }

    private void UpdateTotalQtyCurrency(QtyUnitOption? unit)
    {
        // Posted to the UI thread; the label is written only if the unit is still the selected
        // one, so a late post for a replaced unit does nothing.
        _uiDispatcher.Post(() =>
        {
            if (!_busyBeingDisposed && ReferenceEquals(SelectedQuantityUnit, unit))
            {
                TotalQtyCurrency = "Total" + (unit == null ? "" : " (" + unit.QtyCurrency + ")");
            }
        });
    }

    private void RefreshGroupingOptions(int count)
    {
        // The top buy price is preferred, the top sell price is the fallback, and an empty book
        // gives 0, which builds no options.
        var price = Buy.Entries.Count > 0 ? Buy.Entries[0].Price : Sell.Entries.Count > 0 ? Sell.Entries[0].Price : 0m;
        if (price > 0)
        {
            UpdateGroups(price);
        }
    }

    private void ApplySelectedGrouping(PriceGroupingViewModel? grouping)
    {
        PriceGrouping = grouping?.Value;
    }

    private void UpdatePriceDecimals(decimal? grouping)
    {
        // Price display decimals follow the chosen grouping.
        PriceDecimals = NumberUtils.GetDecimals(grouping);
    }

    private void RefreshMaxDomQty(PropertyValues<int, int> depths)
    {
        // Depths alone change which rows are measured, so the maximum is recomputed without
        // waiting for a snapshot.
        SetMaxDomQty();
    }
}

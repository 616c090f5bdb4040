/*
 * Keeps one row per requested quantity for a single instrument and fills those rows from full
 * order book snapshots. InitializeAsync and DisposeAsync share a semaphore, so subscribing and
 * unsubscribing never overlap. InitializeAsync builds the rows and an OrderbookPublication on the
 * UI thread, then subscribes. Each incoming book that passes the instrument and time filter goes
 * to the publication, which is built with QuantityOrderbookProjection.Prepare, the worker and UI
 * schedulers, and Apply. Apply copies a prepared snapshot into the rows and the summary
 * properties. The _stopping flag cuts off every path once StopPublications runs.
 */
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;

namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

public partial class QuantityOrderbookDataViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Held by InitializeAsync and DisposeAsync, so an unsubscribe cannot start while a subscribe
    /// is still in flight.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionGate = new(1, 1);
    private readonly IScheduler _worker, _ui;
    private readonly Func<SWSubscribeType, SWInstrumentDTO, Func<OrderBookSnapshot, Task>, Task> _subscribe;
    private readonly ICommand _buy, _sell;
    private OrderbookPublication<QuantityOrderbookSettings, QuantityOrderbookSnapshot> _publication;
    private QuantityOrderbookSettings _settings;
    private bool _subscriptionAttempted;
    private bool _initialized;
    /// <summary>
    /// Volatile because StopPublications may set it on one thread while subscription callbacks read
    /// it on another.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Books stamped at or before this moment are dropped; the default value turns the filter off.
    /// </summary>
    private DateTime _currencyChangedAt;

    [ObservableProperty] public partial decimal? BestBid { get; private set; }
    [ObservableProperty] public partial decimal? BestOffer { get; private set; }
    [ObservableProperty] public partial decimal? Spread { get; private set; }
    [ObservableProperty] public partial int NumberOfDecimals { get; private set; }
    [ObservableProperty] public partial int SignificantDigits { get; private set; }
    [ObservableProperty] public partial bool IsLargePrice { get; private set; }
    public SWInstrumentDTO Instrument { get; }
    public ObservableCollection<QuantityOrderbookViewModelItem> OrderbookViewModelItems { get; } = [];
    internal bool IsActive => _initialized && !_stopping;

    public QuantityOrderbookDataViewModel(
        SWInstrumentDTO instrument, 
        ICommand buyCommand, 
        ICommand sellCommand)
        : this(instrument, buyCommand, sellCommand, PlatformServices.Dispatcher, TaskPoolScheduler.Default, RxApp.MainThreadScheduler, (type, market, callback) => DesktopServices.InstrumentsService.SubscribeToSWFullOrderBook(type, market, callback, OrderbookQuantityCurrencyType.SecondValue)) { }
    internal QuantityOrderbookDataViewModel(SWInstrumentDTO instrument, ICommand buyCommand, ICommand sellCommand, IUiDispatcher dispatcher, IScheduler worker, IScheduler ui,
        Func<SWSubscribeType, SWInstrumentDTO, Func<OrderBookSnapshot, Task>, Task> subscribe) =>
        (Instrument, _buy, _sell, _dispatcher, _worker, _ui, _subscribe) = (instrument is null ? null : instrument with { }, buyCommand, sellCommand, dispatcher, worker, ui, subscribe);

    public async Task InitializeAsync(IEnumerable<decimal> quantities, DateTime currencyChangedAt = default)
    {
        await _subscriptionGate.WaitAsync();
        try
        {
            // A second call after a successful start is a no-op, as is any call after stopping has
            // begun.
            if (_stopping || _initialized || Instrument is null)
                return;
            _currencyChangedAt = currencyChangedAt;
            await OnUi(() =>
            {
                if (_stopping)
                    return;
                // Set before SetQuantitiesCore runs, so newly created rows take the instrument's
                // decimal count.
                NumberOfDecimals = NumberUtils.GetDecimals(Instrument.PriceStepSize);
                SetQuantitiesCore(quantities);
                // Created after SetQuantitiesCore has assigned _settings, so the publication
                // starts with the current quantity set.
                _publication = new OrderbookPublication<QuantityOrderbookSettings, QuantityOrderbookSnapshot>(
                    _settings, _worker, _ui, QuantityOrderbookProjection.Prepare, Apply);
            });
            // Stopping may have begun during the hop to the UI thread.
            if (_stopping)
                return;
            // Set before the call, so a subscribe that throws is still followed by an unsubscribe
            // in the catch block.
            _subscriptionAttempted = true;
            await _subscribe(SWSubscribeType.Subscribe, Instrument, OnOrderbook);
            _initialized = true;
        }
        catch
        {
            _publication?.Dispose();
            if (_subscriptionAttempted && Instrument is not null)
            {
                await _subscribe(SWSubscribeType.Unsubscribe, Instrument, OnOrderbook);
                _subscriptionAttempted = false;
            }
            throw;
        }
        finally { _subscriptionGate.Release(); }
    }

    /// <summary>
    /// May run before InitializeAsync; rows and settings are then set, and the publication picks
    /// them up when it is built.
    /// </summary>
    public Task SetQuantitiesAsync(IEnumerable<decimal> quantities) => OnUi(() => SetQuantitiesCore(quantities));
    private void SetQuantitiesCore(IEnumerable<decimal> quantities)
    {
        if (_stopping || Instrument is null)
            return;
        // Sorting fixes the row order, so input [5, 1, 2] gives rows 1, 2, 5, and the same set in
        // another order changes nothing.
        var values = quantities.Order().ToArray();
        if (_settings is not null && _settings.Quantities.SequenceEqual(values))
            return;
        // A fresh settings object on each change lets Apply discard, by reference, snapshots
        // computed for an older quantity set.
        _settings = new(Instrument with { }, values);
        var currentRows = OrderbookViewModelItems.ToList();
        var rows = new List<QuantityOrderbookViewModelItem>(values.Length);
        foreach (var quantity in values)
        {
            // Rows with a matching quantity are reused and keep their current values; with
            // duplicate quantities the first match is removed, so the second copy gets a new row.
            var row = currentRows.Find(x => x.Quantity == quantity);
            if (row is not null)
                currentRows.Remove(row);
            rows.Add(row ?? new()
            {
                Quantity = quantity, BuyCommand = _buy, SellCommand = _sell, NumberOfDecimals = NumberOfDecimals
            });
        }
        OrderbookViewModelItems.Clear();
        foreach (var row in rows)
            OrderbookViewModelItems.Add(row);
        // The publication receives the new settings only after the rows match them, since Apply
        // indexes rows by position.
        _publication?.SetSettings(_settings);
    }
    private Task OnOrderbook(OrderBookSnapshot book)
    {
        // Drops books for another exchange, site or symbol, and books not newer than the currency
        // change time.
        if (_stopping || Instrument is not { } instrument || book.ExchangeName != instrument.ExchangeName || book.ExchangeSite != instrument.ExchangeSite ||
            book.SymbolExchange != instrument.SymbolExchange || (_currencyChangedAt != default && book.DateTimeUTC <= _currencyChangedAt))
            return Task.CompletedTask;
        _publication?.SetMarket(book);
        return Task.CompletedTask;
    }
    private void Apply(QuantityOrderbookSnapshot snapshot)
    {
        // Skips snapshots built from superseded settings, whose row count or order may differ from
        // the current rows.
        if (_stopping || !ReferenceEquals(snapshot.Settings, _settings))
            return;
        // Index i lines up snapshot rows, settings quantities and collection items because all
        // three follow the same sorted order.
        for (var i = 0; i < _settings.Quantities.Length; i++)
        {
            var r = snapshot.Rows[i];
            var row = OrderbookViewModelItems[i];
            row.BidPrice = r.BuyPrice;
            row.OfferPrice = r.SellPrice;
            row.BuySlippage = r.BuySlippage;
            row.SellSlippage = r.SellSlippage;
            row.BuyWorstPrice = r.BuyWorstPrice;
            row.SellWorstPrice = r.SellWorstPrice;
            row.Spread = r.Spread;
            row.BboSpread = snapshot.Spread;
            row.BuySlippageDepth = r.BuyDepth;
            row.SellSlippageDepth = r.SellDepth;
            row.SignificantDigits = snapshot.SignificantDigits;
            row.IsLargePrice = snapshot.IsLargePrice;
        }
        BestBid = snapshot.BestBid;
        BestOffer = snapshot.BestOffer;
        Spread = snapshot.Spread;
        SignificantDigits = snapshot.SignificantDigits;
        IsLargePrice = snapshot.IsLargePrice;
    }
    /// <summary>
    /// Disposing the publication here stops further Apply calls before the unsubscribe in
    /// DisposeAsync.
    /// </summary>
    internal void StopPublications() { _stopping = true; _publication?.Dispose(); }
    public async ValueTask DisposeAsync()
    {
        StopPublications();
        // Waits for any running InitializeAsync to finish, so its subscription is seen and undone.
        await _subscriptionGate.WaitAsync();
        try
        {
            if (_subscriptionAttempted && Instrument is not null)
            {
                await _subscribe(SWSubscribeType.Unsubscribe, Instrument, OnOrderbook);
                _subscriptionAttempted = false;
            }
        }
        finally { _subscriptionGate.Release(); }
    }
    /// <summary>
    /// Runs the action inline when already on the UI thread; otherwise it queues the action on the
    /// dispatcher and returns that task.
    /// </summary>
    private Task OnUi(Action action) => _dispatcher.CheckAccess() ? Run(action) : _dispatcher.InvokeAsync(() => { action(); return true; });
    private static Task Run(Action action) { action(); return Task.CompletedTask; }
}

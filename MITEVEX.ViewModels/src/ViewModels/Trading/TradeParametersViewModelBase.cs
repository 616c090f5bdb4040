using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Utilities;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using static MITEVEX.ViewModels.Services.DesktopServices;
using System.Reactive.Disposables.Fluent;

namespace MITEVEX.ViewModels.ViewModels.Trading;
using ReactiveUI;

/// <summary>
/// Base class for trade-parameters buckets — provides the symbol/side/quantity ambient state plus a
/// reactive `TotalOrderVolumeUserCurrency` that recomputes as the user's currency or the BBO bid changes.
/// </summary>
public abstract partial class TradeParametersViewModelBase : ViewModelBase, IDisposable
{
    // Set when the instrument lookup resolves.
    protected SWInstrumentDTO? _instrument;
    /// <summary>
    /// A plain subject: settings changes raised before the pipeline below subscribes are not
    /// replayed.
    /// </summary>
    private readonly Subject<EngineSettingsDTO> _settingsChangedSubject = new();
    /// <summary>
    /// Keeps the latest BBO, so a derived class subscribing to UserCurrencyBidStream later still
    /// gets the last bid.
    /// </summary>
    private readonly ReplaySubject<BBODTO> _bboSubject = new(1);
    protected readonly CompositeDisposable _disposables = [];

    /// <summary>
    /// Emits `(userCurrency, bestBid)` whenever either changes. The base class consumes this via a
    /// reactive pipeline that converts the locked-in `TotalOrderQuantity` from the instrument's
    /// DefaultQuantityCurrencyType to the user's chosen currency for UI display.
    /// </summary>
    protected IObservable<(string userCurrency, decimal bestBid)> UserCurrencyBidStream { get; }

    protected TradeParametersViewModelBase(string symbolSW, ApiKeyDTO keyDTO, OrderSide orderSide, decimal totalOrderQuantity, bool reduceOnly)
    {
        // Emits at most the latest settings per one-second window and drops intermediate ones.
        // UserCurrency is then set on the main thread.
        _settingsChangedSubject
            .Sample(TimeSpan.FromSeconds(1))
            .Select(x => x.UserBaseCurrency)
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .BindTo(this, x => x.UserCurrency)
            .DisposeWith(_disposables);

        // The bid is sampled at 1s so the derived pipeline below recomputes at most once per second.
        UserCurrencyBidStream = ObservableEx.CombineLatest(this.WhenAnyValue(x => x.UserCurrency), _bboSubject.Sample(TimeSpan.FromSeconds(1)).Where(x => x.Bid is not null).Select(x => x.Bid!.Value));

        // The first bid only arrives after the BBO subscription, which comes after _instrument is
        // set, so the conversion sees the resolved instrument. TotalOrderQuantity is read when
        // each value arrives, not when this line runs.
        UserCurrencyBidStream
            .SelectMany(async x => await GetUserCurrencyFromDefaultQuantityCurrency(_instrument, x.bestBid, TotalOrderQuantity))
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .BindTo(this, x => x.TotalOrderVolumeUserCurrency)
            .DisposeWith(_disposables);

        // Null lookups are dropped, so neither handler below sees a missing instrument.
        var instrumentSubject = MITEVEX.ViewModels.Services.DesktopServices.InstrumentsService.GetInstrument(symbolSW, keyDTO).WhereNotNull();

        // Take(1) means the first instrument drives the one-time setup and the single BBO
        // subscription. Later emissions do not subscribe again.
        instrumentSubject
            .Take(1)
            .Do(x =>
            {
                // Must be set before the BBO subscription below. Dispose uses it to decide whether
                // there is a BBO subscription to undo.
                _instrument = x.Instrument;
                QuantityCurrency = x.Instrument.GetDefaultQuantityCurrency();
                PriceCurrency = x.Instrument.QuoteCurrency;
                // Missing step sizes fall back to 1.
                QuantityStepSize = x.Instrument.QuantityStepSize ?? 1;
                PriceStepSize = x.Instrument.PriceStepSize ?? 1;

                SymbolDisplay = AccountSymbolDisplayValue.From(x.Instrument, keyDTO.AccountName, keyDTO.UniqueId, null, null, x.SymbolSW);
                // Subscribe to BBO so that the quantity can be translated into the user currency.
                DesktopServices.InstrumentsService.SubcribeToBBO(SWSubscribeType.Subscribe, x.Instrument, OnBBOChanged);
            })
            .Subscribe()
            .DisposeWith(_disposables);
        ReduceOnly = reduceOnly;
        // Runs on every emission, not just the first. For account instruments it overrides the
        // SymbolDisplay and the caller's reduce-only flag set above.
        instrumentSubject.Do(x =>
        {
            if (x.Instrument is AccountInstrumentDTO accountInstrument)
            {
                ReduceOnly = IsReduceOnly(accountInstrument, orderSide, reduceOnly);
                SymbolDisplay = AccountSymbolDisplayValue.From(accountInstrument, keyDTO.AccountName);
            }
        }).Subscribe().DisposeWith(_disposables);

        AccountName = keyDTO.AccountName;
        Side = orderSide;
        BuySell = orderSide.GetBuySellFromOrderSide();
        IsBuy = BuySell == BuySell.Buy;
        // The sign is dropped and direction is carried by Side. For example, -2.5 becomes 2.5.
        TotalOrderQuantity = Math.Abs(totalOrderQuantity);
        // This is the starting value. Later changes arrive through the sampled settings stream,
        // and each change re-triggers the conversion.
        UserCurrency = EngineSettingsService.GetUserBaseCurrency();
        // Paired with the unsubscribe in Dispose.
        EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnSettingsChanged);
    }

    /// <summary>
    /// Gets the account name associated with the trade parameters bucket.
    /// </summary>
    public string AccountName { get; }

    /// <summary>
    /// Gets the order side used when the bucket was created.
    /// </summary>
    public OrderSide Side { get; }
    /// <summary>
    /// Gets the buy or sell representation of <see cref="Side"/>.
    /// </summary>
    public BuySell BuySell { get; }

    /// <summary>
    /// Gets a value indicating whether the trade buys the instrument.
    /// Computed once at construction.
    /// </summary>
    public bool IsBuy { get; }

    /// <summary>
    /// Gets a value indicating whether the bucket should only reduce an existing position.
    /// </summary>
    public bool ReduceOnly { get; private set; }

    /// <summary>
    /// Gets the total order quantity expressed in the instrument's quantity currency.
    /// </summary>
    public decimal TotalOrderQuantity { get; }

    /// <summary>
    /// Gets the display currency for <see cref="TotalOrderQuantity"/>.
    /// </summary>
    public string QuantityCurrency { get; private set; } = default!;

    /// <summary>
    /// Gets the quote currency used by the instrument price.
    /// </summary>
    public string PriceCurrency { get; private set; } = default!;

    /// <summary>
    /// Gets the instrument quantity step size, defaulting to one when the instrument has none.
    /// </summary>
    protected decimal QuantityStepSize { get; private set; }

    /// <summary>
    /// Gets the instrument price step size, defaulting to one when the instrument has none.
    /// </summary>
    protected decimal PriceStepSize { get; private set; }

    /// <summary>
    /// Gets the symbol display view-model for the selected account and instrument.
    /// </summary>
    [ObservableProperty]
    public partial AccountSymbolDisplayValue SymbolDisplay { get; private set; }
    /// <summary>
    /// Gets the user's chosen currency.
    /// </summary>
    [ObservableProperty]
    public partial string? UserCurrency { get; private set; }
    /// <summary>
    /// Gets the total order volume in user currency, or null when no converted value exists.
    /// </summary>
    [ObservableProperty]
    public partial decimal? TotalOrderVolumeUserCurrency { get; private set; }

    /// <summary>
    /// Only forwards into the replay subject, so the callback completes immediately.
    /// </summary>
    private Task OnBBOChanged(BBODTO bBODTO)
    {
        _bboSubject.OnNext(bBODTO);
        return Task.CompletedTask;
    }

    private Task OnSettingsChanged(EngineSettingsDTO dTO)
    {
        _settingsChangedSubject.OnNext(dTO);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Converts the locked-in total order quantity from the instrument's DefaultQuantityCurrencyType to the
    /// user's chosen currency, using the supplied bid for any market-oriented conversion. Returns the
    /// converted value, or null when the instrument or the quantity is missing.
    /// </summary>
    protected async Task<decimal?> GetUserCurrencyFromDefaultQuantityCurrency(SWInstrumentDTO instrumentDTO, decimal bestBid, decimal? quantityInDefaultQuantityCurrency)
    {
        // Without an instrument there is nothing to convert against, so the result is null.
        if (instrumentDTO == null)
        {
            return null;
        }
        if (quantityInDefaultQuantityCurrency == null)
        {
            return null;
        }

        // The price callback supplies GetPriceForParameters(bestBid) with an empty message. Only
        // ReturnedValue is kept.
        return (await DesktopServices.InstrumentsService.ConvertCurrency(instrumentDTO, instrumentDTO.DefaultQuantityCurrencyType, CurrencyType.UserChosen, quantityInDefaultQuantityCurrency, () => Task.FromResult<(decimal? ReturnedValue, string SubjectMessage)>((GetPriceForParameters(bestBid), string.Empty)))).ReturnedValue;
    }

    /// <summary>
    /// Resolves the price input used when converting the base currency to user currency.
    /// </summary>
    /// <param name="bestBid">The best bid received from BBO.</param>
    /// <returns>
    /// The price input. The default implementation uses <paramref name="bestBid"/>.
    /// </returns>
    protected virtual decimal GetPriceForParameters(decimal bestBid)
    {
        // Derived classes can override this to use a price other than the bid.
        return bestBid;
    }

    // In hedge mode only the closing sides reduce; otherwise the caller's flag is kept.
    private static bool IsReduceOnly(AccountInstrumentDTO? accountInstrument, OrderSide orderSide, bool reduceOnly)
    {
        if (accountInstrument is null)
        {
            return reduceOnly;
        }
        // In hedge mode the caller's flag is ignored. CloseLong or CloseShort gives true and every
        // other side gives false, even when true was passed.
        if (accountInstrument.HedgeMode)
        {
            return orderSide == OrderSide.CloseLong || orderSide == OrderSide.CloseShort;
        }
        return reduceOnly;
    }

    /// <summary>
    /// Unsubscribes settings and BBO observation.
    /// </summary>
    public void Dispose()
    {
        // The settings subscription is always removed. The BBO subscription is only removed when
        // the instrument resolved, because otherwise none was made.
        EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
        _disposables.Dispose();
        if (_instrument != null)
        {
            DesktopServices.InstrumentsService.SubcribeToBBO(SWSubscribeType.Unsubscribe, _instrument, OnBBOChanged);
        }
    }
}

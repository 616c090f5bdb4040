/*
 * Tracks which instrument and exchange account the user has selected and publishes each change
 * through replay subjects, so a late subscriber gets the latest value at once. Selection requests
 * run on the thread pool through Task.Run and pass through SelectExchange and SelectInstrument,
 * which call each other. The _changeGuid token is renewed on each exchange change or clear, so
 * slower async work can drop its result when a newer change has started. A persisted symbol,
 * exchange and API key outlive startup: they feed placeholder ("mock") displays and, once the
 * matching account reports Loaded through the subway load-progress callback, are resolved into a
 * real instrument. An instance can be redirected to another one, after which calls are forwarded
 * and the target's streams are mirrored here.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Subjects;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;


using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.Services;

public class InstrumentSelectionService : IDisposable
{
    /// <summary>
    /// Source of exchange DTOs, loaded exchanges and load-progress notifications; subscribed in the
    /// constructor and unsubscribed in Dispose.
    /// </summary>
    private readonly ISubWay _subway;
    /// <summary>
    /// Supplies the instrument list for an account key; only used while restoring a persisted
    /// account selection. The public constructor wires it to the instruments service.
    /// </summary>
    private readonly Func<ApiKeyDTO, Task<List<InstrumentViewModel>>> _accountInstrumentsProvider;
    /// <summary>
    /// Kept in a field so Dispose passes the same delegate instance to the Remove call that the
    /// constructor passed to Add.
    /// </summary>
    private readonly Func<SWExchangeLoadProgressDTO, Task> _accountLoadStatusCallback;
    /// <summary>
    /// 0 while live and 1 once disposed; swapped with Interlocked.Exchange so the Dispose body runs
    /// once even under concurrent calls.
    /// </summary>
    private int _disposed;

    // Persisted symbol (SW notation) - used to restore selection on startup
    private string? _persistedSymbol;
    /// <summary>
    /// Only meaningful while _persistedSymbol is non-empty; the default value means cleared.
    /// </summary>
    private ExchangeName _persistedExchange;
    /// <summary>
    /// UniqueId of the account key; a non-empty value marks the persisted selection as an account
    /// instrument.
    /// </summary>
    private string? _persistedApiKey;

    /// <summary>
    /// Buffer of one: a new subscriber immediately receives the last selection, or nothing if none
    /// has been published yet.
    /// </summary>
    private ReplaySubject<InstrumentViewModel?> _selectedInstrumentSubject = new ReplaySubject<InstrumentViewModel?>(1);
    /// <summary>
    /// Receives the value of IsRestoring when the persisted symbol changes and after each completed
    /// selection.
    /// </summary>
    private readonly ReplaySubject<bool> _isRestoringSubject = new ReplaySubject<bool>(1);

    /// <summary>
    /// Carries null on clear or on redirect to null; otherwise a tuple whose null apiKey means an
    /// exchange-level selection with no account.
    /// </summary>
    private ReplaySubject<(ApiKeyDTO? apiKey, ExchangeName exchange)?> _selectedExchangeAccountSubject =
        new ReplaySubject<(ApiKeyDTO? apiKey, ExchangeName exchange)?>(1);

    /// <summary>
    /// Emits the requested instrument at the start of SelectInstrument, before SelectedInstrument
    /// or the exchange account change. Nothing is emitted when a preserve-mode request is refused.
    /// </summary>
    private ReplaySubject<InstrumentViewModel?> _instrumentSelectionMadeSubject = new ReplaySubject<InstrumentViewModel?>(1);

    /// <summary>
    /// Renewed by SelectExchange and ClearSelection; async paths capture it before awaiting and
    /// give up if it differs afterwards.
    /// </summary>
    private Guid _changeGuid;

    // The actual selected instrument (may be null during startup restoration)
    public InstrumentViewModel? SelectedInstrument { get; private set; }
    /// <summary>
    /// Null until an exchange is chosen; set together with a push to
    /// _selectedExchangeAccountSubject.
    /// </summary>
    public (ApiKeyDTO? apiKey, ExchangeName exchange)? SelectedExchangeAccount { get; private set; }

    // Exposed for binding purposes - the persisted symbol from app state
    public string? PersistedSymbol
    {
        get => _persistedSymbol;
        set
        {
            // Equal assignments return early, so they neither rebuild the mock displays nor push
            // IsRestoring.
            if (_persistedSymbol != value)
            {
                _persistedSymbol = value;
                // The mock displays are rebuilt from all three persisted fields. Because
                // ClearSelection and SelectInstrument assign them one after another, mixed
                // intermediate states are built as well.
                UpdateMockDisplays();
                // IsRestoring is pushed here and again after each selection.
                _isRestoringSubject.OnNext(IsRestoring);
            }
        }
    }
    public ExchangeName PersistedExchange
    {
        get => _persistedExchange;
        set
        {
            if (_persistedExchange != value)
            {
                _persistedExchange = value;
                // No IsRestoring push here, because IsRestoring depends only on the symbol and
                // SelectedInstrument.
                UpdateMockDisplays();
            }
        }
    }
    public string? PersistedApiKey
    {
        get => _persistedApiKey;
        set
        {
            if (_persistedApiKey != value)
            {
                _persistedApiKey = value;
                UpdateMockDisplays();
            }
        }
    }

    // Dedicated mock fields for independent binding paths
    public AccountSymbolDisplayValue MockAccountSymbolDisplay { get; private set; } = AccountSymbolDisplayValue.Empty;
    public SymbolDisplayValue MockSymbolDisplay { get; private set; } = SymbolDisplayValue.Empty;
    /// <summary>
    /// Follows the persisted key while restoring, and the real instrument's account flag once one
    /// is selected.
    /// </summary>
    public bool IsMockInstrumentAccount { get; private set; }

    // The active instrument - what components should use for data operations
    public bool IsActiveInstrumentAccount => _target != null
                                           ? _target.IsActiveInstrumentAccount
                                           : SelectedInstrument == null ? IsMockInstrumentAccount : SelectedInstrument.IsAccountInstrument;

    /// <summary>
    /// Each Active* property resolves in this order: redirect target, then the real selection, then
    /// the placeholder built from persisted values.
    /// </summary>
    public AccountSymbolDisplayValue ActiveAccountSymbolDisplay => _target != null
                                                                 ? _target.ActiveAccountSymbolDisplay
                                                                 : SelectedInstrument == null ? MockAccountSymbolDisplay : SelectedInstrument.AccountSymbolDisplay;

    public SymbolDisplayValue ActiveSymbolDisplay => _target != null
                                                  ? _target.ActiveSymbolDisplay
                                                  : SelectedInstrument == null ? MockSymbolDisplay : SelectedInstrument.SymbolDisplay;

    /// <summary>
    /// Also true when only a persisted symbol exists, so a pending restoration counts as a
    /// selection.
    /// </summary>
    public bool HasSelection => _target != null
                              ? _target.HasSelection
                              : SelectedInstrument != null || !string.IsNullOrEmpty(PersistedSymbol);

    /// <summary>
    /// True only in the gap between a persisted symbol being set and a real instrument being
    /// selected.
    /// </summary>
    public bool IsRestoring => _target != null
                            ? _target.IsRestoring
                            : SelectedInstrument == null && !string.IsNullOrEmpty(PersistedSymbol);

    /// <summary>
    /// Builds placeholder display values by parsing the persisted SW symbol text. For example,
    /// "btc-usdt-perp" is upper-cased and contains PERP, so it is Perp. The separator is at index
    /// 3, giving the parts BTC, USDT and PERP. That yields base BTC, quote USDT and sub currency
    /// USDT, with the display "BTC-USDT" and kind text "Perp".
    /// </summary>
    private void UpdateMockDisplays()
    {
        // With a real instrument, only the account flag is refreshed; the old mock values stay but
        // are not read, since the Active* properties prefer SelectedInstrument.
        if (SelectedInstrument != null)
        {
            // Real instrument selected - mock follows selection
            IsMockInstrumentAccount = SelectedInstrument.IsAccountInstrument;
            return;
        }

        if (string.IsNullOrEmpty(PersistedSymbol))
        {
            MockSymbolDisplay = SymbolDisplayValue.Empty;
            MockAccountSymbolDisplay = AccountSymbolDisplayValue.Empty;
            IsMockInstrumentAccount = false;
            return;
        }

        // Parse persisted symbol
        string symbolSW = PersistedSymbol;
        ExchangeName exchange = PersistedExchange;
        // Any non-empty persisted key makes the placeholder an account instrument.
        bool isAccountInstrument = !string.IsNullOrEmpty(PersistedApiKey);

        IsMockInstrumentAccount = isAccountInstrument;

        string actualBaseCurrency = "";
        string actualQuoteCurrency = "";
        InstrumentKind kind = InstrumentKind.Spot;
        string? actualSubCurrency = null;

        // Kind detection from symbol
        string symbolUpper = symbolSW.ToUpperInvariant();

        // Detect perpetual
        if (symbolUpper.Contains("PERP") || symbolUpper.Contains("PERPETUAL"))
        {
            // The checks are tried in order, so a symbol that matches several kind words takes the
            // first kind that matches.
            kind = InstrumentKind.Perp;
        }
        // Detect futures
        else if (symbolUpper.Contains("FUTURE") || symbolUpper.Contains("FUT"))
        {
            kind = InstrumentKind.Future;
        }
        // Detect options
        else if (symbolUpper.Contains("OPTION") || symbolUpper.Contains("OPT"))
        {
            kind = InstrumentKind.Option;
        }

        // Split the symbol (BTCUSDT → BTC/USDT, BTC-USDT → BTC, USDT)
        char[] separators = ['/', '-', '_', '.'];
        // The test is > 0 rather than >= 0, so a symbol that starts with a separator goes to the
        // suffix branch instead.
        if (symbolUpper.IndexOfAny(separators) > 0)
        {
            // Split by separator
            string[] parts = symbolUpper.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            // RemoveEmptyEntries collapses repeated separators, so "BTC--USDT" still gives two
            // parts.
            if (parts.Length >= 2)
            {
                actualBaseCurrency = parts[0];
                actualQuoteCurrency = parts[1];

                // For futures, third part might be the date
                if (parts.Length >= 3)
                {
                    actualSubCurrency = parts[1];
                }
            }
            else if (parts.Length == 1)
            {
                // A trailing separator, as in "BTC-", leaves one part, so the quote stays empty.
                actualBaseCurrency = parts[0];
            }
        }
        else
        {
            // No separator - try to detect using common quote currencies
            string[] quoteCurrencies = ["USDT", "USDC", "TUSD", "BUSD", "FDUSD", "USDP", "USD", "EUR", "GBP", "BTC", "ETH", "BNB"];

            // The first matching suffix wins. "BTCTUSD" matches TUSD before USD and becomes
            // BTC/TUSD, and "ETHBTC" becomes ETH/BTC. The length check stops a bare "USDT" from
            // producing an empty base.
            foreach (string quote in quoteCurrencies)
            {
                if (symbolUpper.EndsWith(quote) && symbolUpper.Length > quote.Length)
                {
                    actualBaseCurrency = symbolUpper[..(symbolUpper.Length - quote.Length)];
                    actualQuoteCurrency = quote;
                    break;
                }
            }

            // If no quote currency found, assume it's the base
            if (string.IsNullOrEmpty(actualBaseCurrency))
            {
                // With no known suffix the whole symbol is the base, the quote stays empty, and
                // the display shows only the base.
                actualBaseCurrency = symbolUpper;
            }
        }

        // For non-spot instruments, set SubCurrency to quote currency
        if (kind != InstrumentKind.Spot && string.IsNullOrEmpty(actualSubCurrency))
        {
            // Non-spot kinds always get a settlement currency, falling back to USDT when no quote
            // was parsed.
            actualSubCurrency = !string.IsNullOrEmpty(actualQuoteCurrency) ? actualQuoteCurrency : "USDT";
        }

        // Format symbol display (e.g., "BTC/USDT" for spot, "BTC-USDT" for other kinds)
        string symbolDisplay = string.IsNullOrEmpty(actualQuoteCurrency)
                             ? actualBaseCurrency
                             : kind == InstrumentKind.Spot
                             ? $"{actualBaseCurrency}/{actualQuoteCurrency}"
                             : $"{actualBaseCurrency}-{actualQuoteCurrency}";

        string kindDisplay = kind switch
        {
            InstrumentKind.Spot => "Spot",
            InstrumentKind.Margin => "Margin",
            InstrumentKind.Future => "Future",
            InstrumentKind.Perp => "Perp",
            InstrumentKind.Option => "Option",
            _ => "Spot"
        };

        // Mock symbol display uses From()
        MockSymbolDisplay = SymbolDisplayValue.From(
            symbolMainText: symbolDisplay,
            symbolSubText: kindDisplay,
            exchange: exchange,
            baseCurrencyDisplay: actualBaseCurrency,
            instrumentKind: kind,
            settlementCurrency: actualSubCurrency,
            symbolSW: PersistedSymbol,
            apiKeyUniqueID: PersistedApiKey);

        // Mock account symbol display uses From()
        string? balanceDisplay = null;
        if (isAccountInstrument)
        {
            // For account placeholders, the account-name slot shows "Restoring..." until the real
            // instrument replaces the display.
            balanceDisplay = "Restoring...";
        }
        MockAccountSymbolDisplay = AccountSymbolDisplayValue.From(
            symbolMainText: symbolDisplay,
            symbolSubText: kindDisplay,
            exchange: exchange,
            baseCurrencyDisplay: actualBaseCurrency,
            instrumentKind: kind,
            settlementCurrency: actualSubCurrency,
            accountName: balanceDisplay,
            apiKeyUniqueId: PersistedApiKey,
            leverageInCurrentMarginMode: null,
            isHedgeMode: null,
            symbolSW: PersistedSymbol);
    }

    /// <summary>
    /// Emits on every completed selection, including a repeated selection of the instance already
    /// selected.
    /// </summary>
    public IObservable<InstrumentViewModel?> SelectedInstrumentChanged => _selectedInstrumentSubject;
    public IObservable<bool> IsRestoringChanged => _isRestoringSubject;
    public IObservable<(ApiKeyDTO? apiKey, ExchangeName exchange)?> SelectedExchangeAccountChanged => _selectedExchangeAccountSubject;
    public IObservable<InstrumentViewModel?> InstrumentSelectionMade => _instrumentSelectionMadeSubject;


    // ---- unified click notification ---------------------------------------

    /// <summary>A data value was clicked in the UI.</summary>
    public IObservable<DataInfo> DataClicked => _dataInfoSubject;
    /// <summary>
    /// Payload of DataClicked. Price is nullable here, but NotifyDataClicked always supplies a
    /// value.
    /// </summary>
    public record DataInfo(
        DataComponent Source,
        DataOrigin dataOrigin,
        decimal? Price,
        string? PriceCurrency,
        decimal? Qty,
        decimal? TotalQty,
        string? QtyCurrency,
        BuySell? Side);


    /// Identifies the clicked cell without coupling to any one UI type.
    public enum DataComponent { Orderbook }        // order-book price / qty / total cell



    /// <summary>
    /// Tells which cell of the source component was clicked.
    /// </summary>
    public enum DataOrigin { Unknown, Price, Qty, TotalQty }


    // -------------------------------------------------------------------------
    //  Redirection support
    // -------------------------------------------------------------------------

    private InstrumentSelectionService? _target;
    /// <summary>
    /// Holds the subscriptions to the target's streams; disposed and replaced on each RedirectTo
    /// and in Dispose.
    /// </summary>
    private IDisposable? _redirectionSubscription;

    /// <summary>
    /// A plain Subject with no replay, so clicks published before someone subscribes are lost.
    /// </summary>
    private readonly Subject<DataInfo> _dataInfoSubject = new();

    public InstrumentSelectionService? RedirectTarget => _target;

    /// <summary>
    /// Old mirror subscriptions are dropped first, so two targets never feed these subjects at
    /// once. A null target clears the local selection and publishes null instead of going back to
    /// an earlier local state.
    /// </summary>
    public void RedirectTo(InstrumentSelectionService? target)
    {
        _redirectionSubscription?.Dispose();
        _redirectionSubscription = null;

        _target = target;

        if (target == null)
        {
            SelectedInstrument = null;
            _selectedInstrumentSubject.OnNext(null);
            SelectedExchangeAccount = null;
            _selectedExchangeAccountSubject.OnNext(null);
            return;
        }

        // A snapshot is pushed first. The target's replay subjects then replay their last value on
        // subscribe, so a subscriber may see the same value twice.
        SelectedInstrument = target.SelectedInstrument;
        _selectedInstrumentSubject.OnNext(target.SelectedInstrument);

        SelectedExchangeAccount = target.SelectedExchangeAccount;
        _selectedExchangeAccountSubject.OnNext(target.SelectedExchangeAccount);

        var sub = new CompositeDisposable();

        target.SelectedInstrumentChanged
              .Subscribe(x =>
              {
                  SelectedInstrument = x;
                  _selectedInstrumentSubject.OnNext(x);
              })
              .DisposeWith(sub);

        target.SelectedExchangeAccountChanged
              .Subscribe(x =>
              {
                  SelectedExchangeAccount = x;
                  _selectedExchangeAccountSubject.OnNext(x);
              })
              .DisposeWith(sub);

        // Also replays the target's last selection request on subscribe.
        target.InstrumentSelectionMade
              .Subscribe(x => _instrumentSelectionMadeSubject.OnNext(x))
              .DisposeWith(sub);

        target.DataClicked
              .Subscribe(x => _dataInfoSubject.OnNext(x))
              .DisposeWith(sub);

        _redirectionSubscription = sub;
    }


    // -------------------------------------------------------------------------
    //  Constructor
    // -------------------------------------------------------------------------

    public InstrumentSelectionService(ISubWay? subway = null)
        : this(
            subway  ?? DesktopServices.Subway,
            apiKey  =>
                DesktopServices.InstrumentsService.GetInstrumentsList(apiKey))
    {
    }

    /// <summary>
    /// Subscribes to load progress at once, so the instance keeps receiving account events until
    /// Dispose removes the callback.
    /// </summary>
    internal InstrumentSelectionService(
        ISubWay subway,
        Func<ApiKeyDTO, Task<List<InstrumentViewModel>>> accountInstrumentsProvider)
    {
        _subway = subway;
        _accountInstrumentsProvider = accountInstrumentsProvider;
        _accountLoadStatusCallback = OnAccountLoadStatusChanged;

        _subway.SubscribeToSWExchangeLoadProgress(
            SWSubscribeType.Add,
            _accountLoadStatusCallback);
    }

    // -------------------------------------------------------------------------
    //  Public API
    // -------------------------------------------------------------------------

    public Task Select(InstrumentViewModel? selectedInstrument)
    {
        // The public overload always overwrites the persisted values with the new selection.
        return Select(selectedInstrument, false);
    }

    internal Task Select(InstrumentViewModel? selectedInstrument, bool preservePersistedSelection)
    {
        // When redirected, the request runs entirely on the target and this instance's state
        // changes only through the mirrored streams.
        if (_target != null)
        {
            return _target.Select(selectedInstrument, preservePersistedSelection);
        }

        // Runs on the thread pool. Exceptions are logged and swallowed, so the returned task
        // completes normally even when selection fails.
        return Task.Run(async () =>
        {
            try
            {
                await SelectInstrument(selectedInstrument, preservePersistedSelection);
            }
            catch (Exception Err)
            {
                await Logger.Error_UI(Err, "Select");
            }
        });
    }

    /// <summary>
    /// Account-level exchange selection; the exchange name is taken from the key.
    /// </summary>
    public Task Select(
        ApiKeyDTO apiKey,
        bool selectDefaultInstrument = true,
        bool preservePersistedSelection = false)
    {
        if (_target != null)
        {
            return _target.Select(
                apiKey,
                selectDefaultInstrument,
                preservePersistedSelection);
        }

        return Task.Run(async () =>
        {
            try
            {
                await SelectExchange(
                    apiKey,
                    apiKey.ExchangeName,
                    selectDefaultInstrument,
                    preservePersistedSelection);
            }
            catch (Exception Err)
            {
                await Logger.Error_UI(Err, "Select");
            }
        });
    }

    /// <summary>
    /// Exchange-level selection with no account key.
    /// </summary>
    public Task Select(
        ExchangeName exchange,
        bool selectDefaultInstrument = true,
        bool preservePersistedSelection = false)
    {
        if (_target != null)
        {
            return _target.Select(
                exchange,
                selectDefaultInstrument,
                preservePersistedSelection);
        }

        return Task.Run(async () =>
        {
            try
            {
                await SelectExchange(
                    null,
                    exchange,
                    selectDefaultInstrument,
                    preservePersistedSelection);
            }
            catch (Exception Err)
            {
                await Logger.Error_UI(Err, "Select");
            }
        });
    }

    public Task ClearSelection()
    {
        if (_target != null)
        {
            return _target.ClearSelection();
        }

        return Task.Run(async () =>
        {
            try
            {
                // Renewing the token makes any in-flight SelectExchange or restoration discard its
                // result.
                _changeGuid = Guid.NewGuid();

                PersistedSymbol = null;
                PersistedExchange = default;
                PersistedApiKey = null;

                SelectedInstrument = null;
                SelectedExchangeAccount = null;

                // The selection request is announced first, then the instrument, then the exchange
                // account, all as null.
                _instrumentSelectionMadeSubject.OnNext(null);
                _selectedInstrumentSubject.OnNext(null);
                _selectedExchangeAccountSubject.OnNext(null);
            }
            catch (Exception Err)
            {
                await Logger.Error_UI(Err, "ClearSelection");
            }
        });
    }

    // ---- fire-and-forget notification -------------------------------------

    public void NotifyDataClicked(
        decimal price,
        string priceCurreny,
        decimal? qty,
        decimal? totalQty,
        string qtyCurrency,
        BuySell? side,
        DataComponent source,
        DataOrigin dataOrigin)
    {
        if (_target != null)
        {
            _target.NotifyDataClicked(
                price,
                priceCurreny,
                qty,
                totalQty,
                qtyCurrency,
                side,
                source,
                dataOrigin);
            return;
        }

        var info = new DataInfo(
            source,
            dataOrigin,
            price,
            priceCurreny,
            qty,
            totalQty,
            qtyCurrency,
            side);

        // Subject.OnNext runs subscribers synchronously on the caller's thread.
        _dataInfoSubject.OnNext(info);
    }

    // -------------------------------------------------------------------------
    //  Internal helpers
    // -------------------------------------------------------------------------

    private async Task OnAccountLoadStatusChanged(SWExchangeLoadProgressDTO dTO)
    {
        // Progress events with no changed exchange info are ignored.
        var exchangeInfo = dTO.ChangedExchange?.SWExchangeInfo;

        if (exchangeInfo is null)
            return;

        await HandleAccountLoadStatusChanged(
            exchangeInfo.KeyDTO,
            exchangeInfo.LoadingStatus,
            exchangeInfo.IsDisposed);
    }

    /// <summary>
    /// Handles account load events in three cases. While a persisted account selection is pending,
    /// only the Loaded event for exactly that key and exchange counts, and all others are ignored.
    /// Otherwise, if an exchange-level selection is active on the same exchange, a newly loaded
    /// account upgrades it to that account. If the selected account's key is disposed, the
    /// selection moves to another initialised entry for the same exchange.
    /// </summary>
    internal async Task HandleAccountLoadStatusChanged(
        ApiKeyDTO apiKey,
        SWExchangeLoadingStatus loadingStatus,
        bool isDisposed)
    {
        if (HasPendingPersistedAccountSelection())
        {
            if (!string.Equals(
                    PersistedApiKey,
                    apiKey.UniqueId,
                    StringComparison.Ordinal) ||
                PersistedExchange != apiKey.ExchangeName ||
                loadingStatus != SWExchangeLoadingStatus.Loaded)
            {
                return;
            }

            await RestorePersistedAccountSelectionAsync(
                apiKey);

            return;
        }

        // The condition needs a current selection with a null key; when there is no selection, the
        // exchange comparison is false.
        if (loadingStatus == SWExchangeLoadingStatus.Loaded &&
            (SelectedExchangeAccount?.apiKey == null &&
             SelectedExchangeAccount?.exchange == apiKey.ExchangeName))
        {
            await Select(apiKey);
        }

        // Runs after a possible upgrade and only proceeds when the disposed key is the one
        // currently selected.
        if (!isDisposed ||
            SelectedExchangeAccount?.apiKey == null ||
            SelectedExchangeAccount.Value.apiKey.UniqueId !=
                apiKey.UniqueId)
        {
            return;
        }

        // Takes the first initialised exchange DTO with the same exchange name. If there is none,
        // the selection falls back to the exchange with no account.
        var replacement = (await _subway.GetSWExchangeDTOs())
            .FirstOrDefault(x =>
                x.ExchangeName == apiKey.ExchangeName &&
                x.Initialised);

        if (replacement is not null)
        {
            await Select(replacement);

            return;
        }

        await Select(apiKey.ExchangeName);
    }

    /// <summary>
    /// Pending means that a persisted symbol and key exist and that the current instrument does not
    /// belong to that key.
    /// </summary>
    private bool HasPendingPersistedAccountSelection()
    {
        return !string.IsNullOrEmpty(PersistedSymbol) &&
               !string.IsNullOrEmpty(PersistedApiKey) &&
               !string.Equals(
                   SelectedInstrument?.AccountInstrument?.ApiKeyUniqueId,
                   PersistedApiKey,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Switches the exchange first in preserve mode with no default instrument, so the persisted
    /// values survive while the exchange-account stream updates. It then fetches the account's
    /// instruments and checks that nothing changed meanwhile.
    /// </summary>
    private async Task RestorePersistedAccountSelectionAsync(
        ApiKeyDTO apiKey)
    {
        string? symbol = PersistedSymbol;

        if (string.IsNullOrEmpty(symbol))
        {
            return;
        }

        await SelectExchange(
            apiKey,
            apiKey.ExchangeName,
            false,
            true);

        // Captured after SelectExchange renewed the token, so only later changes invalidate this
        // restoration.
        var restoreChangeGuid = _changeGuid;

        var accountInstruments =
            await _accountInstrumentsProvider(apiKey);

        // Also abandons the restoration if the persisted key or symbol changed during the fetch.
        if (restoreChangeGuid != _changeGuid ||
            !string.Equals(
                PersistedApiKey,
                apiKey.UniqueId,
                StringComparison.Ordinal) ||
            !string.Equals(
                PersistedSymbol,
                symbol,
                StringComparison.Ordinal))
        {
            return;
        }

        var matchedInstrument = accountInstruments.FirstOrDefault(candidate =>
            string.Equals(
                candidate.SymbolSW,
                symbol,
                StringComparison.Ordinal));

        if (matchedInstrument != null)
        {
            // Goes through the public overload, so the persisted fields are rewritten from the
            // matched instrument.
            await Select(matchedInstrument);

            return;
        }

        // When the account no longer offers the symbol, everything is cleared, including the
        // persisted values.
        await ClearSelection();
    }

    private async Task SelectExchange(ApiKeyDTO? apiKey, ExchangeName exchange, bool selectDefaultInstrument, bool preservePersistedSelection = false)
    {
        // A fresh token is stored and a copy kept, so the check after the default-instrument fetch
        // can detect any newer change.
        _changeGuid = Guid.NewGuid();
        var tempGuid = _changeGuid;

        var bob =
            _subway.GetBobDTOs()
                .FirstOrDefault(x =>
                    x.ExchangeName == exchange &&
                    x.ExchangeSite ==
                     ExchangeSite.Exchange);

        // Outside preserve mode, the current instrument is cleared when the exchange has no DTO,
        // or when it is not initialised and differs from the current exchange. Clearing through
        // Select also wipes the persisted values.
        if (!preservePersistedSelection &&
            (bob == null ||
             (!bob.Initialised &&
              exchange !=
              SelectedExchangeAccount?.exchange)))
        {
            await Select((InstrumentViewModel?)null);
        }

        // Assigned and published even when unchanged.
        SelectedExchangeAccount =
            (apiKey, exchange);

        _selectedExchangeAccountSubject.OnNext(
            (apiKey, exchange));

        if (!selectDefaultInstrument)
        {
            return;
        }

        // The current selection is passed so the default can keep the same symbol or a similar
        // one.
        var instrument =
            await GetDefaultInstrument(
                apiKey,
                exchange,
                SelectedInstrument);

        // Another SelectExchange or ClearSelection began during the fetch, so this result is
        // dropped.
        if (tempGuid != _changeGuid)
        {
            return;
        }

        // Goes through the public overload, so the default instrument becomes the new persisted
        // selection.
        await Select(instrument);
    }

    private async Task SelectInstrument(InstrumentViewModel? selectedInstrument, bool preservePersistedSelection)
    {
        // In preserve mode with a persisted account key, once an instrument of that key is
        // selected, any request for an instrument outside that key is refused. The selection and
        // its announcement are both left untouched.
        if (preservePersistedSelection &&
            !string.IsNullOrEmpty(PersistedApiKey))
        {
            var persistedSelectionAlreadyCurrent =
                string.Equals(
                    SelectedInstrument?.AccountInstrument
                        ?.ApiKeyUniqueId,
                    PersistedApiKey,
                    StringComparison.Ordinal);

            if (persistedSelectionAlreadyCurrent &&
                !string.Equals(
                    selectedInstrument?.AccountInstrument
                        ?.ApiKeyUniqueId,
                    PersistedApiKey,
                    StringComparison.Ordinal))
            {
                return;
            }
        }

        _instrumentSelectionMadeSubject.OnNext(
            selectedInstrument);

        // Reselecting the same instance re-publishes it without touching the persisted values or
        // the exchange, and without pushing IsRestoring.
        if (ReferenceEquals(
            SelectedInstrument,
            selectedInstrument))
        {
            _selectedInstrumentSubject.OnNext(
                selectedInstrument);

            return;
        }

        // Outside preserve mode, the persisted values follow every selection, and selecting null
        // clears them.
        if (!preservePersistedSelection &&
            selectedInstrument != null)
        {
            PersistedSymbol =
                selectedInstrument.SymbolSW;

            PersistedExchange =
                selectedInstrument.ExchangeName;

            PersistedApiKey =
                selectedInstrument
                    .AccountInstrument?.ApiKeyUniqueId;
        }
        else if (!preservePersistedSelection)
        {
            PersistedSymbol = null;
            PersistedExchange = default;
            PersistedApiKey = null;
        }

        // If the instrument's exchange or account key differs from the current exchange account,
        // the exchange is switched first. Exchange subscribers therefore see the new account
        // before the instrument event.
        if (SelectedExchangeAccount?.exchange !=
                selectedInstrument?.ExchangeName ||
            SelectedExchangeAccount?.apiKey?.UniqueId !=
                selectedInstrument
                    ?.AccountInstrument?.ApiKeyUniqueId)
        {
            // A null instrument skips the switch and leaves the exchange account as it was.
            if (selectedInstrument?.ExchangeName is ExchangeName exchangeNameValue)
            {
                ApiKeyDTO? apiKey = null;

                if (selectedInstrument.AccountInstrument != null)
                {
                    var swExchange =
                        _subway.GetLoadedSWExchanges()
                            .FirstOrDefault(x =>
                                x.SWExchangeInfo.KeyDTO.UniqueId ==
                                    selectedInstrument
                                        .AccountInstrument
                                        .ApiKeyUniqueId);

                    if (swExchange == null)
                    {
                        // Caught and logged by the Select wrapper; SelectedInstrument keeps its
                        // previous value.
                        throw new Exception(
                            "Expected account not loaded yet");
                    }

                    apiKey = swExchange.SWExchangeInfo.KeyDTO;
                }

                // Preserve mode with no default instrument, so this nested switch neither clears
                // nor reselects. It does renew _changeGuid, which makes any concurrent
                // SelectExchange drop its default.
                await SelectExchange(
                    apiKey,
                    exchangeNameValue,
                    false,
                    true);
            }
        }

        SelectedInstrument = selectedInstrument;

        // IsRestoring is published before the instrument event.
        _isRestoringSubject.OnNext(IsRestoring);

        _selectedInstrumentSubject.OnNext(
            selectedInstrument);
    }

    /// <summary>
    /// The key chooses the account list over the public exchange list, and an empty or null list
    /// gives null. An instrument with the same SW symbol as the current one wins outright;
    /// otherwise the highest RankInstrument score is chosen.
    /// </summary>
    public async Task<InstrumentViewModel?> GetDefaultInstrument(
        ApiKeyDTO? key,
        ExchangeName exchange,
        InstrumentViewModel? currentlySelectedInstrument)
    {
        var list =
            key != null
                ? await DesktopServices.InstrumentsService.GetInstrumentsList(key)
                : await DesktopServices.InstrumentsService.GetInstrumentsList(exchange);

        if (list == null || list.Count == 0)
        {
            return null;
        }

        if (currentlySelectedInstrument != null)
        {
            var matched =
                list.FirstOrDefault(x =>
                    x.SymbolSW ==
                        currentlySelectedInstrument.SymbolSW);

            if (matched != null)
            {
                return matched;
            }
        }

        return list.MaxBy(x =>
            RankInstrument(
                x,
                currentlySelectedInstrument));
    }

    /// <summary>
    /// Adds points for similarity to the current instrument and for common markets. With a current
    /// BTC/USDT Perp, a BTC/USDT Spot candidate scores 100+40+15+15 = 170, while an ETH-USDT Perp
    /// scores 50+40+15 = 105. With no current instrument, BTC-USDT Perp scores 25+15 = 40 and beats
    /// BTC/USDT Spot at 30.
    /// </summary>
    public static int RankInstrument(
        InstrumentViewModel instrument,
        InstrumentViewModel? currentInstrument)
    {
        int score = 0;

        if (currentInstrument != null)
        {
            // The base comparison uses SWDisplayBaseCurrency, while the BTC bonus below checks
            // BaseCurrency.
            if (instrument.Instrument.SWDisplayBaseCurrency ==
                currentInstrument.Instrument.SWDisplayBaseCurrency)
            {
                score += 100;
            }

            if (instrument.Instrument.InstrumentKind ==
                currentInstrument.Instrument.InstrumentKind)
            {
                score += 50;
            }

            if (instrument.Instrument.QuoteCurrency ==
                currentInstrument.Instrument.QuoteCurrency)
            {
                score += 40;
            }
        }

        if (instrument.Instrument.BaseCurrency == "BTC")
        {
            score += instrument.InstrumentKind switch
            {
                InstrumentKind.Spot => 15,
                InstrumentKind.Perp => 25,
                _ => 0
            };
        }

        score += instrument.Instrument.QuoteCurrency switch
        {
            "USDT" => 15,
            "USDC" => 10,
            "USD" => 5,
            _ => 0
        };

        return score;
    }

    /// <summary>
    /// Removes the load-progress callback before tearing down the redirection and completing every
    /// subject. Rx ignores values pushed after completion, and subscribers receive OnCompleted.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _subway.SubscribeToSWExchangeLoadProgress(
            SWSubscribeType.Remove,
            _accountLoadStatusCallback);

        _redirectionSubscription?.Dispose();
        _redirectionSubscription = null;

        _target = null;

        _selectedInstrumentSubject.OnCompleted();
        _selectedExchangeAccountSubject.OnCompleted();
        _instrumentSelectionMadeSubject.OnCompleted();
        _isRestoringSubject.OnCompleted();
        _dataInfoSubject.OnCompleted();
    }
}

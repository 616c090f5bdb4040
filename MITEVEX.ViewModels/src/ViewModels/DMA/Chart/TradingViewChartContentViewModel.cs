/*
 * Drives an embedded chart from the currently selected instrument. It follows the selection
 * service, looks up market data and account trading context for each instrument, builds a chart
 * symbol with the resolutions the exchange supports, and then initializes or retargets the
 * attached chart. A one-slot semaphore serializes chart initialization, symbol changes, clearing
 * and disposal. An instrument generation counter and a stop flag let outdated async work drop out
 * after each await. Order, position, fill, ticket preview, reload and theme events reach the chart
 * only while it reports Ready. InitializeAsync starts following the selection, AttachChartAsync
 * supplies the chart and its startup paths, and StopAsync tears everything down once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.TradingView;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart;

public partial class TradingViewChartContentViewModel : ViewModelBase
{
    private readonly InstrumentSelectionService _selectionService;
    private readonly ISubWay _subway;
    private readonly ISWFunnel _swFunnel;
    private readonly PositionsDTOSource _positionsSource;
    private readonly TradingViewOrderTicketPreviewService _ticketPreview;
    /// <summary>
    /// Holds the last task returned by the chart's trading-state publication. It is compared by
    /// reference so that one in-flight task is wrapped for logging only once.
    /// </summary>
    private Task _tradingStatePublication;
    private readonly ITradingViewDatafeed _datafeed;
    private readonly TradingViewBroker _broker;
    /// <summary>
    /// Remembers whether the fill subscription succeeded, so StopAsync unsubscribes only in that
    /// case.
    /// </summary>
    private readonly bool _isSubscribedToFills;
    private readonly CompositeDisposable _disposeAll = new();
    /// <summary>
    /// Allows one holder at a time around chart initialization, symbol changes, clearing and
    /// disposal. StopAsync disposes it after its final release.
    /// </summary>
    private readonly SemaphoreSlim _chartGate = new(1, 1);
    /// <summary>
    /// Guards the pair of publication fields below, so the raw task and its logging wrapper are
    /// always replaced together.
    /// </summary>
    private readonly object _tradingStateNotificationSync = new();
    /// <summary>
    /// Starts completed, so callers that await before any publication has happened get a finished
    /// task.
    /// </summary>
    private Task _observedTradingStatePublication = Task.CompletedTask;
    /// <summary>
    /// Cancelled once by StopAsync. It is linked into attach calls and passed to chart calls, so
    /// waits on the gate and in-flight chart work abort on stop.
    /// </summary>
    private readonly CancellationTokenSource _chartLifetimeCancellation = new();

    /// <summary>
    /// These four are published together on the dispatcher by OnInstrumentChanged. The datafeed
    /// reads the symbol and the bob through lambdas, so it always sees the latest pair.
    /// </summary>
    private InstrumentViewModel _currentInstrument;
    private IBob _currentBob;
    private TradingViewSymbol _currentSymbol;
    private TradingViewAccountContext _tradingContext;
    /// <summary>
    /// Set by the first AttachChartAsync and cleared only by StopAsync. Every later attach must
    /// pass the same instance.
    /// </summary>
    private ITradingViewChart _chart;
    /// <summary>
    /// These three stay null until AttachChartAsync runs, and EnsureChartForCurrentInstrumentAsync
    /// skips initialization while any of them is null.
    /// </summary>
    private string _documentUrl;
    private string _nativeLibraryPath;
    private string _cacheDirectory;
    private bool _isDarkTheme;
    private bool _initialized;
    /// <summary>
    /// Incremented for every selection and once on stop. Async steps capture it and compare after
    /// each await, so results for a superseded instrument are discarded.
    /// </summary>
    private long _instrumentGeneration;
    /// <summary>
    /// Holds 0 while running and 1 after stop. StopAsync sets it with Interlocked.Exchange, so
    /// teardown runs only once.
    /// </summary>
    private int _stopState;
    /// <summary>
    /// Stopwatch timestamp of the last automatic memory restart, used to space restarts at least
    /// ten minutes apart.
    /// </summary>
    private long? _lastAutomaticMemoryRestart;
    /// <summary>
    /// A 0/1 flag taken with CompareExchange, so only one automatic recovery runs at a time.
    /// </summary>
    private int _automaticMemoryRestartPending;
    /// <summary>
    /// Bumped by every error display and every initialization attempt. A posted error or ready
    /// update applies only if its captured value is still the latest.
    /// </summary>
    private long _errorDisplayVersion;
    /// <summary>
    /// Fixes the order of the resolution list handed to the chart. For example, if the supported
    /// intervals are OneDay, OneMin and FiveMin, the list becomes ["1", "5", "D"].
    /// </summary>
    private static readonly string[] ResolutionDisplayOrder = ["1", "3", "5", "10", "15", "30", "60", "120", "240", "480", "720", "D", "3D", "W", "M"];
    /// <summary>
    /// Intervals missing from this map resolve to null and are dropped from the supported list.
    /// </summary>
    private static readonly Dictionary<Interval, string> IntervalToResolutionMap = new()
    {
        [Interval.OneMin]         = "1",
        [Interval.ThreeMin]       = "3",
        [Interval.FiveMin]        = "5",
        [Interval.TenMin]         = "10",
        [Interval.FifteenMin]     = "15",
        [Interval.ThirtyMin]      = "30",
        [Interval.SixtyMin]       = "60",
        [Interval.TwoHour]        = "120",
        [Interval.FourHour]       = "240",
        [Interval.EightHour]      = "480",
        [Interval.TwelveHour]     = "720",
        [Interval.OneDay]         = "D",
        [Interval.ThreeDay]       = "3D",
        [Interval.OneWeek]        = "W",
        [Interval.OneMonth]       = "M"
    };

    [ObservableProperty]
    public partial bool IsChartLoaded { get; private set; }

    [ObservableProperty]
    public partial bool IsChartReloading { get; private set; }

    /// <summary>
    /// This and the next flag are both false while a selection is pending or when nothing is
    /// selected. Once a non-null instrument's symbol is published, exactly one of them is true.
    /// </summary>
    [ObservableProperty]
    public partial bool IsChartSupportedForExchange { get; private set; }

    [ObservableProperty]
    public partial bool IsChartUnsupportedForExchange { get; private set; }

    [ObservableProperty]
    public partial string SelectedExchange { get; private set; } = string.Empty;

    /// <summary>
    /// The default text is replaced by the message passed to ShowChartError.
    /// </summary>
    [ObservableProperty]
    public partial string ChartErrorText { get; private set; } = "The chart failed to start.";

    [ObservableProperty]
    public partial bool ChartError { get; private set; }

    public ITradingViewDatafeed Datafeed => _datafeed;

    /// <summary>
    /// Builds the datafeed and broker, reads the current theme, and subscribes to settings, reload,
    /// fill, order, position and ticket preview events. StopAsync undoes these subscriptions.
    /// </summary>
    public TradingViewChartContentViewModel(
        InstrumentSelectionService selectionService,
        ISubWay subway,
        ISWFunnel swFunnel,
        OrdersDTOSource ordersSource,
        PositionsDTOSource positionsSource,
        PositionCloseCommandService positionCloseCommands,
        TradingViewOrderTicketPreviewService ticketPreview,
        ITradingViewPersistenceService tradingViewPersistence)
    {
        _selectionService = selectionService;
        _subway = subway;
        _swFunnel = swFunnel;
        _positionsSource = positionsSource;
        _ticketPreview = ticketPreview;
        // When the environment variable is exactly "1" (ordinal comparison), the deterministic
        // datafeed is used and reads only the symbol. Otherwise the regular datafeed reads both
        // the bob and the symbol.
        ITradingViewDatafeed datafeed =
            string.Equals(
                Environment.GetEnvironmentVariable("IXNOREN_CHART_BENCHMARK_REPLAY"),
                "1",
                StringComparison.Ordinal)
                ? new DeterministicTradingViewDatafeed(() => _currentSymbol)
                : new TradingViewDatafeed(() => _currentBob, () => _currentSymbol);
        _datafeed = datafeed;
        // The broker receives GetCurrentTradingContext as a delegate, so it reads the context on
        // demand and gets null once stopped or while the selection is changing.
        _broker = new TradingViewBroker(
            GetCurrentTradingContext,
            swFunnel,
            ordersSource,
            positionsSource,
            positionCloseCommands,
            ticketPreview,
            tradingViewPersistence);

        // The theme is read once here. Later changes arrive through OnUISettingsChanged.
        UISettingsDTO uiSettings = DesktopServices.UISettingsService.GetUISettingsClone();
        _isDarkTheme = uiSettings.DarkTheme;

        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnUISettingsChanged);
        _subway.SubscribeToReloadAllProgress(SWSubscribeType.Subscribe, OnReloadAllProgress);
        _isSubscribedToFills = _swFunnel.SubscribeToFills(SWSubscribeType.Subscribe, OnFills);

        // Any change in the orders or positions cache triggers a trading-state publication. The
        // task is discarded because PublishTradingStateAsync already logs failures and does
        // nothing until the chart is Ready.
        ordersSource.Cache.Connect()
            .Subscribe(changes => _ = PublishTradingStateAsync())
            .DisposeWith(_disposeAll);

        _positionsSource.Cache.Connect()
            .Subscribe(changes => _ = PublishTradingStateAsync())
            .DisposeWith(_disposeAll);

        if (_ticketPreview != null)
        {
            _ticketPreview.PreviewChanged += OnTicketPreviewChanged;
        }
    }

    /// <summary>
    /// Later calls do nothing. Selections are observed on the main-thread scheduler, and each one
    /// gets a fresh generation, so earlier OnInstrumentChanged runs abandon their results.
    /// </summary>
    public Task InitializeAsync()
    {
        if (_initialized)
        {
            return Task.CompletedTask;
        }

        _initialized = true;

        _selectionService.SelectedInstrumentChanged
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Subscribe(instrument =>
            {
                if (Volatile.Read(ref _stopState) != 0)
                {
                    return;
                }
                long generation = Interlocked.Increment(ref _instrumentGeneration);
                _ = OnInstrumentChanged(instrument, generation);
            })
            .DisposeWith(_disposeAll);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Supplies the chart and its startup paths, then builds or retargets it for the current
    /// instrument under the gate. A Ready chart returns early, so reattaching a view does not
    /// reload it. Any failure, including cancellation, shows the default error and is rethrown.
    /// </summary>
    public async Task AttachChartAsync(
        ITradingViewChart chart,
        string documentUrl,
        string nativeLibraryPath,
        string cacheDirectory,
        CancellationToken cancellationToken = default,
        bool retryFaultedChart = false)
    {
        // Stop is checked both before and after waiting on the gate, because StopAsync may run
        // during the wait.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _stopState) != 0, this);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _chartLifetimeCancellation.Token);
        // The linked token lets StopAsync cancel a caller still waiting on the gate or inside
        // initialization.
        cancellationToken = linked.Token;
        await _chartGate.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _stopState) != 0, this);
            if (_chart is not null && !ReferenceEquals(_chart, chart))
            {
                throw new InvalidOperationException("A chart model must keep the same chart operations across view reattachment.");
            }
            if (_chart?.State == TradingViewChartState.Ready)
            {
                return;
            }

            // StateChanged is hooked only on first attach, so repeated attaches do not add
            // duplicate handlers.
            if (_chart is null)
            {
                _chart = chart;
                _chart.StateChanged += OnChartStateChanged;
            }

            // The paths are stored on every attach, so a retry uses the latest values.
            _documentUrl = documentUrl;
            _nativeLibraryPath = nativeLibraryPath;
            _cacheDirectory = cacheDirectory;

            await EnsureChartForCurrentInstrumentAsync(cancellationToken, retryFaultedChart);
        }
        catch (Exception)
        {
            ShowChartError();
            throw;
        }
        finally
        {
            _chartGate.Release();
        }
    }

    /// <summary>
    /// Returns null when stopped, when no instrument is published, or when the published instrument
    /// is no longer the selected one. That last case covers the gap between a selection change and
    /// OnInstrumentChanged publishing the new state.
    /// </summary>
    private TradingViewAccountContext GetCurrentTradingContext()
    {
        return Volatile.Read(ref _stopState) != 0 ||
               _currentInstrument is null ||
               !ReferenceEquals(_currentInstrument, _selectionService.SelectedInstrument)
            ? null
            : _tradingContext;
    }

    /// <summary>
    /// Resolves a selected instrument into a bob, resolutions, trading context and symbol,
    /// publishes them on the dispatcher, and points the chart at the symbol. Every await is
    /// followed by a stop and generation check, so only the newest selection takes effect.
    /// </summary>
    private async Task OnInstrumentChanged(InstrumentViewModel instrument, long generation)
    {
        try
        {
            if (Volatile.Read(ref _stopState) != 0)
            {
                return;
            }

            // Clearing the context first means the broker sees no account while the new instrument
            // resolves.
            _tradingContext = null;
            IsChartSupportedForExchange = false;
            IsChartUnsupportedForExchange = false;
            SelectedExchange = string.Empty;

            // With no selection, the state is cleared. The chart's symbol is cleared only if this
            // is still the latest generation and the chart is Ready.
            if (instrument is null)
            {
                _currentInstrument = null;
                _currentBob = null;
                _currentSymbol = null;
                if (_chart is null)
                {
                    return;
                }

                await _chartGate.WaitAsync(_chartLifetimeCancellation.Token);
                try
                {
                    if (generation == Volatile.Read(ref _instrumentGeneration) &&
                        _chart?.State == TradingViewChartState.Ready)
                    {
                        await _chart.ClearSymbolAsync(_chartLifetimeCancellation.Token);
                    }
                }
                finally
                {
                    _chartGate.Release();
                }

                return;
            }

            IBob bob = await _subway.GetBob(instrument.ExchangeName, instrument.Site, true);
            if (Volatile.Read(ref _stopState) != 0 ||
                generation != Volatile.Read(ref _instrumentGeneration))
            {
                return;
            }
            // An empty resolution list leaves the symbol null, which marks the exchange as
            // unsupported for charting.
            List<string> resolutions = GetSupportedResolutionsForTradingView(bob, instrument);
            TradingViewAccountContext tradingContext = CreateTradingContext(instrument, out string tradingDisabledReason);

            // The warning is logged only when an account instrument exists but trading is disabled
            // for it.
            if (tradingDisabledReason is not null && instrument.AccountInstrument is not null)
            {
                await GlobalServices.Logger.LogWarningMessageOnce(
                    $"Trading Platform chart trading disabled for {instrument.ExchangeName} {instrument.Site} {instrument.SymbolSW}. " +
                    $"Reason: {tradingDisabledReason}",
                    null);
            }

            // The description joins the main text, sub text and settlement currency with spaces.
            // Optional numeric fields stay null when the instrument has no value.
            TradingViewSymbol symbol = resolutions.Count == 0
                ? null
                : new TradingViewSymbol(
                    instrument.SymbolSW,
                    $"{instrument.AccountSymbolDisplay.SymbolMainText} {instrument.AccountSymbolDisplay.SymbolSubText} {instrument.AccountSymbolDisplay.SettlementCurrency}",
                    instrument.Instrument.ExchangeName.ToString(),
                    instrument.Instrument.PriceStepSize,
                    resolutions,
                    tradingContext?.AccountId,
                    new TradingViewInstrumentInfo(
                        GetCurrentInstrumentLastPrice(instrument, bob, tradingContext) is { } lastPrice ? (double?)lastPrice : null,
                        instrument.Instrument.QuantityStepSize is { } quantityStepSize ? (double?)quantityStepSize : null,
                        instrument.Instrument.MinQuantity is { } minimumQuantity ? (double?)minimumQuantity : null,
                        instrument.Instrument.MaxQuantityLimit is { } maximumQuantity ? (double?)maximumQuantity : null,
                        instrument.Instrument.GetDefaultQuantityCurrency() ?? string.Empty,
                        instrument.Instrument.BaseCurrency ?? string.Empty,
                        instrument.Instrument.QuoteCurrency ?? string.Empty));

            // State is assigned on the dispatcher behind a generation check, so a slower lookup
            // for an earlier selection cannot overwrite a later one.
            await PlatformServices.Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _stopState) != 0 ||
                    generation != Volatile.Read(ref _instrumentGeneration))
                {
                    return false;
                }

                _currentInstrument = instrument;
                _currentBob = bob;
                _currentSymbol = symbol;
            _tradingContext = tradingContext;
            IsChartSupportedForExchange = symbol != null;
            IsChartUnsupportedForExchange = symbol == null;
            SelectedExchange = instrument.ExchangeName.ToFriendlyName();
                return true;
            });

            // With no symbol or no chart yet, the work stops here. A later AttachChartAsync builds
            // the chart from the stored _currentSymbol.
            if (Volatile.Read(ref _stopState) != 0 ||
                generation != Volatile.Read(ref _instrumentGeneration) ||
                symbol is null ||
                _chart is null)
            {
                return;
            }

            // Stop and generation are checked again inside the gate, since another selection or
            // StopAsync may have run during the wait.
            await _chartGate.WaitAsync(_chartLifetimeCancellation.Token);
            try
            {
                if (Volatile.Read(ref _stopState) != 0 ||
                    generation != Volatile.Read(ref _instrumentGeneration))
                {
                    return;
                }
                await EnsureChartForCurrentInstrumentAsync(_chartLifetimeCancellation.Token);
            }
            finally
            {
                _chartGate.Release();
            }
        }
        catch (Exception ex)
        {
            // Failures from superseded or stopped runs are swallowed, which includes cancellations
            // caused by StopAsync. Only a failure for the current selection shows an error and is
            // logged.
            if (Volatile.Read(ref _stopState) != 0 ||
                generation != Volatile.Read(ref _instrumentGeneration))
            {
                return;
            }

            ShowChartError();
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// Callers hold _chartGate. Nothing happens until the chart, symbol and all three paths are
    /// known. A NotInitialized chart is initialized, a Faulted one only when a retry is requested,
    /// and a Ready one has its symbol switched. Any other state is left alone.
    /// </summary>
    private async Task EnsureChartForCurrentInstrumentAsync(
        CancellationToken cancellationToken,
        bool retryFaultedChart = false)
    {
        if (_chart is null ||
            _currentSymbol is null ||
            _documentUrl is null ||
            _nativeLibraryPath is null ||
            _cacheDirectory is null)
        {
            return;
        }

        if (_chart.State is TradingViewChartState.NotInitialized or TradingViewChartState.Faulted)
        {
            if (_chart.State == TradingViewChartState.Faulted && !retryFaultedChart)
            {
                return;
            }
            ITradingViewChart initializingChart = _chart;
            // The bump discards any error post queued before this attempt. For example, with the
            // version at 7, a fault during initialization that calls ShowChartError moves it to 8,
            // so the ready check below sees a mismatch and leaves the error shown.
            long errorDisplayVersion = Interlocked.Increment(ref _errorDisplayVersion);
            // The overrides turn on display of orders, positions, executions and execution labels
            // on the chart.
            await initializingChart.InitializeAsync(new TradingViewChartOptions
            {
                EngineMode = TradingViewEngineMode.Native,
                DocumentUrl = _documentUrl,
                NativeLibraryPath = _nativeLibraryPath,
                CompilationCacheDirectory = _cacheDirectory,
                InitialSymbol = _currentSymbol,
                InitialResolution = PickInitialResolution(_currentSymbol.SupportedResolutions),
                Theme = _isDarkTheme ? TradingViewTheme.Dark : TradingViewTheme.Light,
                Broker = _broker,
                Overrides = new Dictionary<string, object>
                {
                    ["tradingProperties.showOrders"] = true,
                    ["tradingProperties.showPositions"] = true,
                    ["tradingProperties.showExecutions"] = true,
                    ["tradingProperties.showExecutionsLabels"] = true
                }
            }, _datafeed, cancellationToken);
            // The loaded flag is raised only if the same chart instance reached Ready and no error
            // or newer attempt has occurred since.
            await PlatformServices.Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _stopState) != 0 ||
                    !ReferenceEquals(initializingChart, _chart) ||
                    initializingChart.State != TradingViewChartState.Ready ||
                    errorDisplayVersion != Volatile.Read(ref _errorDisplayVersion))
                {
                    return false;
                }
                IsChartLoaded = true;
                ChartError = false;
                return true;
            });
            return;
        }

        if (_chart.State == TradingViewChartState.Ready)
        {
            // After the symbol switch, trading state, executions and ticket preview are pushed
            // again, in that order.
            await _chart.SetSymbolAsync(_currentSymbol, PickInitialResolution(_currentSymbol.SupportedResolutions), cancellationToken);
            await PublishTradingStateAsync(cancellationToken);
            await PublishExecutionSnapshotAsync(cancellationToken);
            await PublishTicketPreviewAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Runs only once. The generation bump and cancellation make in-flight selection, attach and
    /// recovery work drop out. Events are unsubscribed before the chart is disposed.
    /// </summary>
    public async Task StopAsync()
    {
        if (Interlocked.Exchange(ref _stopState, 1) != 0)
        {
            return;
        }

        Interlocked.Increment(ref _instrumentGeneration);
        _tradingContext = null;
        _chartLifetimeCancellation.Cancel();
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(
            SWSubscribeType.Unsubscribe,
            OnUISettingsChanged);
        _subway.SubscribeToReloadAllProgress(SWSubscribeType.Unsubscribe, OnReloadAllProgress);
        if (_isSubscribedToFills)
        {
            _swFunnel.SubscribeToFills(SWSubscribeType.Unsubscribe, OnFills);
        }

        if (_ticketPreview != null)
        {
            _ticketPreview.PreviewChanged -= OnTicketPreviewChanged;
        }

        _disposeAll.Dispose();
        // This wait takes no token because the lifetime token is already cancelled. It waits for
        // the current gate holder to finish before disposing the chart.
        await _chartGate.WaitAsync();
        try
        {
            if (_chart is not null)
            {
                _chart.StateChanged -= OnChartStateChanged;
                await _chart.DisposeAsync();
                _chart = null;
            }
        }
        finally
        {
            _chartGate.Release();
            _chartGate.Dispose();
        }
    }

    /// <summary>
    /// Runs the caller's retry with IsChartReloading set, which also blocks automatic memory
    /// recovery. The flag is reset in finally even if the retry throws.
    /// </summary>
    public async Task RetryChartAsync(Func<Task> retry)
    {
        // A retry already in progress or a stopped model ignores the call.
        if (IsChartReloading || Volatile.Read(ref _stopState) != 0)
        {
            return;
        }

        IsChartReloading = true;
        try
        {
            await retry();
        }
        finally
        {
            IsChartReloading = false;
        }
    }

    /// <summary>
    /// Shows the default error and logs an exception raised outside this class while the chart
    /// starts.
    /// </summary>
    public void ReportChartStartupError(Exception error)
    {
        if (Volatile.Read(ref _stopState) != 0)
        {
            return;
        }

        ShowChartError();
        GlobalServices.Logger.Error_UI(error);
    }

    /// <summary>
    /// An unchanged theme is ignored. When the chart is not Ready, the new theme is only stored and
    /// is applied at the next initialization.
    /// </summary>
    private async Task OnUISettingsChanged(UISettingsDTO uiSettings)
    {
        try
        {
            if (Volatile.Read(ref _stopState) != 0)
            {
                return;
            }

            if (_isDarkTheme == uiSettings.DarkTheme)
            {
                return;
            }

            _isDarkTheme = uiSettings.DarkTheme;
            if (_chart?.State == TradingViewChartState.Ready)
            {
                await _chart.ChangeThemeAsync(
                    _isDarkTheme ? TradingViewTheme.Dark : TradingViewTheme.Light,
                    _chartLifetimeCancellation.Token);
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// After a completed reload, fetches a fresh bob for the published instrument. On a Ready chart
    /// it then invalidates backend subscriptions and republishes trading state, executions and
    /// ticket preview.
    /// </summary>
    private async Task OnReloadAllProgress(ReloadAllDTO dto)
    {
        try
        {
            if (Volatile.Read(ref _stopState) != 0)
            {
                return;
            }

            if (dto.Status != ReloadAllStatus.ReloadCompleted || _currentInstrument is null)
            {
                return;
            }

            InstrumentViewModel instrument = _currentInstrument;
            long generation = Volatile.Read(ref _instrumentGeneration);
            IBob bob = await _subway.GetBob(instrument.ExchangeName, instrument.Site, true);
            // The bob is discarded if stop happened, the selection changed, or a different
            // instrument was published during the lookup.
            if (Volatile.Read(ref _stopState) != 0 ||
                generation != Volatile.Read(ref _instrumentGeneration) ||
                !ReferenceEquals(instrument, _currentInstrument))
            {
                return;
            }

            _currentBob = bob;
            if (_chart?.State == TradingViewChartState.Ready)
            {
                await _chart.InvalidateBackendSubscriptionsAsync(_chartLifetimeCancellation.Token);
                await PublishTradingStateAsync();
                await PublishExecutionSnapshotAsync();
                await PublishTicketPreviewAsync();
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// Reacts only to faults that carry an error, showing a message chosen by error type.
    /// Memory-budget faults also start an automatic restart, unless a reload is running or the
    /// chart is no longer faulted.
    /// </summary>
    private void OnChartStateChanged(object sender, TradingViewChartStateChangedEventArgs args)
    {
        if (args.Current == TradingViewChartState.Faulted && args.Error is not null)
        {
            bool memoryBudget = args.Error is TradingViewMemoryBudgetExceededException;
            ShowChartError(memoryBudget
                ? "The chart was stopped because it was using too much memory. You can reload it manually."
                : "The chart stopped after an error. Please reload the chart or contact support.");
            if (memoryBudget && !IsChartReloading && _chart?.State == TradingViewChartState.Faulted)
            {
                // Restarts are at least ten minutes apart. For example, a restart at minute 0
                // means a fault at minute 4 only shows the message, while a fault at minute 11
                // restarts again.
                if (!_lastAutomaticMemoryRestart.HasValue ||
                    Stopwatch.GetElapsedTime(_lastAutomaticMemoryRestart.Value) >= TimeSpan.FromMinutes(10))
                {
                    if (Interlocked.CompareExchange(ref _automaticMemoryRestartPending, 1, 0) == 0)
                    {
                        // The timestamp is recorded before recovery starts, so the spacing counts
                        // from each attempt and not from its success.
                        _lastAutomaticMemoryRestart = Stopwatch.GetTimestamp();
                        _ = RecoverMemoryLimitedChartAsync(_chart);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reinitializes a faulted chart under the gate, provided the same instance is still current
    /// and still faulted. Cancellation caused by StopAsync ends it silently. Resetting the pending
    /// flag in finally lets a later fault schedule another attempt.
    /// </summary>
    private async Task RecoverMemoryLimitedChartAsync(ITradingViewChart failed)
    {
        IsChartReloading = true;
        try
        {
            await _chartGate.WaitAsync(_chartLifetimeCancellation.Token);
            try
            {
                if (Volatile.Read(ref _stopState) != 0 ||
                    !ReferenceEquals(failed, _chart) ||
                    failed.State != TradingViewChartState.Faulted)
                {
                    return;
                }
                await EnsureChartForCurrentInstrumentAsync(_chartLifetimeCancellation.Token, retryFaultedChart: true);
            }
            catch (OperationCanceledException) when (_chartLifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                if (Volatile.Read(ref _stopState) == 0)
                {
                    ShowChartError("The chart could not restart. Please reload the chart or contact support.");
                    await GlobalServices.Logger.Error_UI(ex);
                }
            }
            finally
            {
                _chartGate.Release();
            }
        }
        finally
        {
            IsChartReloading = false;
            Interlocked.Exchange(ref _automaticMemoryRestartPending, 0);
        }
    }

    /// <summary>
    /// Each call bumps the display version and posts the update. Only the newest post applies, so
    /// with several errors the last message wins, and an initialization that starts after the call
    /// suppresses it.
    /// </summary>
    private void ShowChartError(string message = "Unable to load the chart. Please reload the chart or contact support.")
    {
        if (Volatile.Read(ref _stopState) != 0)
        {
            return;
        }
        long version = Interlocked.Increment(ref _errorDisplayVersion);
        PlatformServices.Dispatcher.Post(() =>
        {
            if (Volatile.Read(ref _stopState) != 0 ||
                version != Volatile.Read(ref _errorDisplayVersion))
            {
                return;
            }
            ChartError = true;
            IsChartLoaded = false;
            ChartErrorText = message;
        });
    }

    /// <summary>
    /// Prefers "60", then the first entry in display order, then "1" for an empty list. For
    /// example, ["5", "D"] yields "5".
    /// </summary>
    private static string PickInitialResolution(IReadOnlyList<string> resolutions)
    {
        return resolutions.Contains("60", StringComparer.Ordinal)
            ? "60"
            : resolutions.FirstOrDefault() ?? "1";
    }

    /// <summary>
    /// The publication is started without awaiting, so the fill notifier is not held up by chart
    /// work.
    /// </summary>
    private Task OnFills(SWFillNotification notification)
    {
        _ = PublishExecutionDeltaAsync(notification);
        return Task.CompletedTask;
    }

    private void OnTicketPreviewChanged()
    {
        _ = PublishTicketPreviewAsync();
    }

    /// <summary>
    /// Returns a logging wrapper around the chart's publication task. A synchronous throw becomes a
    /// faulted task, and when the chart returns the same task as last time, the existing wrapper is
    /// reused so its failure is logged once.
    /// </summary>
    private Task PublishTradingStateAsync(CancellationToken cancellationToken = default)
    {
        lock (_tradingStateNotificationSync)
        {
            ITradingViewChart chart = _chart;
            if (chart?.State != TradingViewChartState.Ready)
            {
                return Task.CompletedTask;
            }
            Task publication;
            try
            {
                publication = chart.PublishTradingStateAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                publication = Task.FromException(ex);
            }
            if (!ReferenceEquals(publication, _tradingStatePublication))
            {
                _tradingStatePublication = publication;
                _observedTradingStatePublication = ObserveTradingStatePublicationAsync(publication);
            }
            return _observedTradingStatePublication;
        }
    }

    /// <summary>
    /// Logs failures other than cancellation. A cancellation still propagates to whoever awaits the
    /// wrapper.
    /// </summary>
    private static async Task ObserveTradingStatePublicationAsync(Task publication)
    {
        try
        {
            await publication;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// Pushes the full execution list to a Ready chart, logging failures other than cancellation.
    /// </summary>
    private async Task PublishExecutionSnapshotAsync(CancellationToken cancellationToken = default)
    {
        ITradingViewChart chart = _chart;
        if (chart?.State != TradingViewChartState.Ready)
        {
            return;
        }

        try
        {
            await chart.PublishTradingExecutionsAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// Turns one fill notification into an execution delta through the broker and sends it only
    /// when it adds or deletes something.
    /// </summary>
    private async Task PublishExecutionDeltaAsync(SWFillNotification notification, CancellationToken cancellationToken = default)
    {
        ITradingViewChart chart = _chart;
        if (chart?.State != TradingViewChartState.Ready)
        {
            return;
        }

        try
        {
            TradingViewBrokerExecutionDelta delta = _broker.CreateExecutionDelta(notification);
            if (delta.Upserts.Count == 0 && delta.DeletedKeys.Count == 0)
            {
                return;
            }
            await chart.PublishTradingExecutionDeltaAsync(delta, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// Pushes the current ticket preview to a Ready chart, logging failures other than
    /// cancellation.
    /// </summary>
    private async Task PublishTicketPreviewAsync(CancellationToken cancellationToken = default)
    {
        ITradingViewChart chart = _chart;
        if (chart?.State != TradingViewChartState.Ready)
        {
            return;
        }

        try
        {
            await chart.PublishTicketPreviewAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    /// <summary>
    /// The disabled reason is computed even without an account instrument. A context is built only
    /// when the account instrument has a non-blank ApiKeyUniqueId, and trading is enabled exactly
    /// when the reason is null.
    /// </summary>
    private static TradingViewAccountContext CreateTradingContext(
        InstrumentViewModel instrument,
        out string tradingDisabledReason)
    {
        AccountInstrumentDTO accountInstrument = instrument.AccountInstrument;
        tradingDisabledReason = TradingViewTradingProjector.GetTradingDisabledReason(accountInstrument);
        if (accountInstrument is null || string.IsNullOrWhiteSpace(accountInstrument.ApiKeyUniqueId))
        {
            return null;
        }

        string accountName = instrument.ApiKey?.AccountName;
        string exchange = accountInstrument.ExchangeName.ToString();
        // Prefixes the symbol with the exchange text when it is not blank. For example, exchange
        // "X" with symbol "ABC" gives "X:ABC".
        string accountSymbol = string.IsNullOrWhiteSpace(exchange)
            ? instrument.SymbolSW
            : $"{exchange}:{instrument.SymbolSW}";
        return new TradingViewAccountContext(
            accountInstrument.ApiKeyUniqueId,
            string.IsNullOrWhiteSpace(accountName) ? "Selected account" : accountName,
            accountSymbol,
            instrument.SymbolSW,
            accountInstrument.HashCode,
            accountInstrument.ExchangeName,
            accountInstrument.ExchangeSite,
            tradingDisabledReason is null,
            tradingDisabledReason,
            accountInstrument.PriceStepSize,
            accountInstrument.QuantityStepSize,
            accountInstrument.MinQuantity,
            accountInstrument.MaxQuantityLimit,
            accountInstrument.GetDefaultQuantityCurrency(),
            accountInstrument.BaseCurrency ?? string.Empty,
            accountInstrument.QuoteCurrency ?? string.Empty);
    }

    /// <summary>
    /// Uses the bob's last price when it is positive. Otherwise it uses the first position matching
    /// the context that has a positive quote-currency last price. It returns null when neither is
    /// available or when there is no context.
    /// </summary>
    private decimal? GetCurrentInstrumentLastPrice(
        InstrumentViewModel instrument,
        IBob bob,
        TradingViewAccountContext context)
    {
        if (bob is not null &&
            bob.TryGetSWPrice(instrument.SymbolSW, out SWPriceDTO price) &&
            price.LastPrice is > 0)
        {
            return price.LastPrice;
        }

        if (context is null)
        {
            return null;
        }
        SWPositionDTO position = _positionsSource.Cache.Items.FirstOrDefault(position =>
            TradingViewTradingProjector.MatchesContext(position, context) &&
            position.LastPriceQuoteCurrency is > 0);
        return position?.LastPriceQuoteCurrency;
    }

    /// <summary>
    /// A null bob yields an empty list, which marks charting as unsupported. Unmapped intervals and
    /// duplicates are dropped, and the result follows ResolutionDisplayOrder.
    /// </summary>
    private static List<string> GetSupportedResolutionsForTradingView(IBob bob, InstrumentViewModel instrument)
    {
        if (bob is null)
        {
            return new List<string>();
        }

        HashSet<string> supported = bob
            .GetSupportedCandleIntervals(instrument.Instrument)
            .Select(MapIntervalToResolution)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct()
            .ToHashSet();

        return ResolutionDisplayOrder.Where(supported.Contains).ToList();
    }

    private static string MapIntervalToResolution(Interval interval)
    {
        return IntervalToResolutionMap.TryGetValue(interval, out string resolution) ? resolution : null;
    }
}

/*
 * Hosts one chart session at a time in an Avalonia content control: it creates the session through
 * a factory, shows the session's view as Content, and routes every command to that session. Two
 * per-instance semaphores split the work. The lifetime gate serializes initialization, disposal,
 * moves and fault release. The command gate serializes commands, and cleanup also takes it, so a
 * session is never torn down in the middle of a command. Each session owns a generation
 * cancellation source that is linked into every command. Session events are filtered by reference
 * to the current session and marshalled to the UI thread, and JavaScript exceptions or terminal
 * diagnostics move the chart to Faulted and release its generation in the background.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using MITEVEX.TradingView.Native;

namespace MITEVEX.TradingView;

/// <summary>
/// Lifecycle coordinator for a hosted TradingView chart session.
/// </summary>
public sealed class TradingViewChart : ContentControl, IAsyncDisposable
{
    /// <summary>
    /// Identifies the chart lifecycle state.
    /// </summary>
    public static readonly DirectProperty<TradingViewChart, TradingViewChartState> StateProperty =
        AvaloniaProperty.RegisterDirect<TradingViewChart, TradingViewChartState>(nameof(MITEVEX.TradingView.TradingViewChart.State), c => c.State);

    /// <summary>
    /// Held for the whole of InitializeAsync, DisposeAsync, MoveSessionToAsync and
    /// ReleaseFaultedGenerationAsync, so these never overlap. A second InitializeAsync waits, then
    /// fails the state check unless the first one ended Faulted.
    /// </summary>
    private readonly SemaphoreSlim _lifetimeGate = new(1, 1);
    /// <summary>
    /// Each command holds this while it runs. DisposeGenerationAsync cancels the generation first
    /// and then takes this gate, so cleanup waits until the running command has ended.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    /// <summary>
    /// Guards _tradingStatePublication and the Pending and Running fields of every publication
    /// record.
    /// </summary>
    private readonly object _tradingStateSync = new();
    /// <summary>
    /// The coalescing record for PublishTradingStateAsync. It is null while no drain loop is
    /// running.
    /// </summary>
    private TradingStatePublication? _tradingStatePublication;
    /// <summary>
    /// Shared by all instances. A move takes gates in this order: this gate, source lifetime,
    /// source command, target lifetime, target command. Because moves are serialized process-wide,
    /// two opposite moves cannot each hold one chart's gates while waiting for the other chart's
    /// gates.
    /// </summary>
    private static readonly SemaphoreSlim ReparentGate = new(1, 1);
    private ITradingViewChartSessionFactory? _sessionFactory;
    private ITradingViewChartSession? _session;
    /// <summary>
    /// Cancelled when the current generation ends. Its token is linked into the initialization
    /// token and into every command token.
    /// </summary>
    private CancellationTokenSource? _generationCancellation;
    /// <summary>
    /// Set only by OnSessionJavaScriptException while the chart is Initializing. InitializeAsync's
    /// catch swaps it out and throws it instead of the cancellation it caused.
    /// </summary>
    private TradingViewJavaScriptException? _initializationJavaScriptError;
    /// <summary>
    /// Holds the linked initialization token only while InitializeAsync runs, and default
    /// otherwise. IsCurrentActiveSession reads it to ignore exceptions from an initialization that
    /// is already cancelled.
    /// </summary>
    private CancellationToken _initializationToken;
    private TradingViewChartState _state;
    /// <summary>
    /// Incremented each time InitializeAsync attaches a session, and copied to the target on a
    /// move. It is read through Interlocked.
    /// </summary>
    private long _generation;

    /// <summary>
    /// Ties a publication to one session. Pending is the completion source shared by every caller
    /// who asked since the last send. Running is true while a drain loop owns the record.
    /// </summary>
    private sealed class TradingStatePublication(ITradingViewChartSession session)
    {
        public ITradingViewChartSession Session { get; } = session;
        public TaskCompletionSource? Pending;
        public bool Running;
    }

    /// <summary>
    /// Initializes an empty chart control.
    /// </summary>
    public TradingViewChart()
    {
        // Keeps the hosted view's rendering inside the control's bounds.
        ClipToBounds = true;
    }

    /// <summary>
    /// Initializes an empty chart control with a session factory.
    /// </summary>
    /// <param name="sessionFactory">Factory used during initialization.</param>
    public TradingViewChart(ITradingViewChartSessionFactory sessionFactory)
        : this()
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
    }

    /// <summary>
    /// Gets the current lifecycle state.
    /// </summary>
    public TradingViewChartState State
    {
        get => _state;
        // SetAndRaise notifies Avalonia bindings of StateProperty. The StateChanged event is
        // raised separately, in TransitionTo.
        private set => SetAndRaise(StateProperty, ref _state, value);
    }

    /// <summary>
    /// Gets the current session generation identifier.
    /// </summary>
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>
    /// Gets or sets the factory used to create a session during initialization.
    /// </summary>
    public ITradingViewChartSessionFactory? SessionFactory
    {
        get => _sessionFactory;
        set
        {
            // Only a chart that has never been initialized, or whose session has been moved away,
            // accepts a new factory. A Faulted chart keeps its existing factory.
            if (State != TradingViewChartState.NotInitialized)
                throw new InvalidOperationException("The session factory cannot change after initialization.");
            _sessionFactory = value ?? throw new ArgumentNullException(nameof(value));
        }
    }

    /// <summary>
    /// Raised when the chart is ready for commands.
    /// </summary>
    public event EventHandler? ChartReady;

    /// <summary>
    /// Raised for console output from the native session.
    /// </summary>
    public event EventHandler<TradingViewConsoleMessageEventArgs>? ConsoleMessage;

    /// <summary>
    /// Raised when native JavaScript evaluation fails after a chart has accepted work.
    /// </summary>
    public event EventHandler<TradingViewJavaScriptExceptionEventArgs>? JavaScriptException;

    /// <summary>
    /// Raised for structured diagnostics from the active native session.
    /// </summary>
    public event EventHandler<TradingViewDiagnosticEventArgs>? Diagnostic;

    /// <summary>
    /// Raised after the externally visible lifecycle state changes.
    /// </summary>
    public event EventHandler<TradingViewChartStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Delegates a bounded diagnostic fault to the active native session.
    /// </summary>
    public void SimulateMemoryLimitForDiagnostics()
    {
        // Throws when called off the UI thread. Only NativeTradingViewChartSession supports this
        // call; any other session type gets NotSupportedException.
        Dispatcher.UIThread.VerifyAccess();
        if (GetReadySession() is not NativeTradingViewChartSession session)
            throw new NotSupportedException("Memory-limit simulation requires a native chart session.");

        session.SimulateMemoryLimitForDiagnostics();
    }

    /// <summary>
    /// Schedules an uncatchable page exception without destroying the chart generation.
    /// </summary>
    public async Task TriggerJavaScriptExceptionForDiagnosticsAsync()
    {
        // The expression schedules the throw 50 ms later and yields true at once. Evaluation
        // therefore completes normally, and the error reaches the page only after this call has
        // returned.
        Dispatcher.UIThread.VerifyAccess();
        const string expression = """
            (setTimeout(() => { throw new Error('Simulated uncaught JavaScript exception from UI Dev Tools.'); }, 50), true)
            """;
        using JsonDocument _ = await EvaluateJsonAsync(
                expression,
                documentName: "sytaza-devtools-simulated-js-failure.js");
    }

    /// <summary>
    /// Initializes or replaces the chart host.
    /// </summary>
    /// <param name="options">Chart host options.</param>
    /// <param name="datafeed">Datafeed source.</param>
    /// <param name="cancellationToken">Token used to cancel initialization.</param>
    public async Task InitializeAsync(
        TradingViewChartOptions options,
        ITradingViewDatafeed datafeed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(datafeed);
        // Arguments are validated before the gate is taken, so bad input throws without touching
        // any state.
        if (string.IsNullOrWhiteSpace(options.DocumentUrl))
            throw new ArgumentException("A TradingView document URL is required.", nameof(options));

        // If this wait is cancelled, it throws before the try, so the finally never releases a
        // gate that was not taken.
        await _lifetimeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ITradingViewChartSession? created = null;
        CancellationTokenSource? generationCancellation = null;
        // Failures after this point fault the chart. Earlier failures, such as a wrong state or a
        // missing factory, skip the catch filter and leave the state unchanged.
        var initializationStarted = false;
        try
        {
            // The Host is the single owner of session creation and lifecycle policy.
            if (State is not (TradingViewChartState.NotInitialized or TradingViewChartState.Faulted))
                throw new InvalidOperationException($"A chart in state {State} cannot be initialized.");
            var factory = _sessionFactory ?? throw new InvalidOperationException(
                "Set SessionFactory or use the constructor accepting ITradingViewChartSessionFactory.");
            initializationStarted = true;

            // Retires any generation left over from a Faulted chart before building a new one. For
            // a NotInitialized chart this only clears Content.
            await DisposeGenerationAsync().ConfigureAwait(false);
            TransitionTo(TradingViewChartState.Initializing);
            generationCancellation = new CancellationTokenSource();
            using CancellationTokenSource initializationCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generationCancellation.Token);
            // The timeout covers everything that follows: view creation, content assignment and
            // session initialization. When it fires, it appears as cancellation of this linked
            // token.
            initializationCancellation.CancelAfter(options.InitializationTimeout);
            // Published so the JavaScript exception handler can tell whether this initialization
            // is already cancelled.
            _initializationToken = initializationCancellation.Token;

            // View creation touches the UI; asset loading remains off that thread.
            created = await Dispatcher.UIThread.InvokeAsync(
                () => factory.Create(options.EngineMode)
                    ?? throw new InvalidOperationException($"No {options.EngineMode} TradingView session is available."),
                DispatcherPriority.Normal,
                initializationCancellation.Token).GetTask().ConfigureAwait(false);

            // Handlers are attached before _session is assigned. Because they filter on _session,
            // any event raised before the assignment is dropped.
            Subscribe(created);
            // Clears a stale JavaScript error from an earlier attempt so it cannot replace this
            // attempt's failure.
            _initializationJavaScriptError = null;
            _session = created;
            _generationCancellation = generationCancellation;
            // The generation advances before the session initializes, so Generation already
            // identifies the new session even if the rest of initialization fails.
            Interlocked.Increment(ref _generation);
            await SetContentAsync(created.View, initializationCancellation.Token).ConfigureAwait(false);
            await created.InitializeAsync(options, datafeed, initializationCancellation.Token).ConfigureAwait(false);

            // The final check and the Ready transition run on the UI thread, so they are ordered
            // with handlers posted there. One such handler is the JavaScript exception handler,
            // which may already have cancelled the token.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Disposal may win while the async command was in flight.
                initializationCancellation.Token.ThrowIfCancellationRequested();
                // If a terminal diagnostic has already moved the chart out of Initializing,
                // ChartReady is not raised.
                if (State == TradingViewChartState.Initializing)
                {
                    TransitionTo(TradingViewChartState.Ready);
                    RaiseOnUiThread(() => ChartReady?.Invoke(this, EventArgs.Empty));
                }
            }).GetTask().ConfigureAwait(false);
        }
        catch (Exception error) when (initializationStarted)
        {
            // When a JavaScript exception caused the cancellation, that exception is surfaced
            // instead of the OperationCanceledException. The exchange clears the field so a later
            // attempt cannot reuse it.
            var failure = Interlocked.Exchange(ref _initializationJavaScriptError, null) ?? error;
            // Preserve initialization as the failure scope while still retiring the generation.
            if (ReferenceEquals(_session, created)) _session = null;
            if (ReferenceEquals(_generationCancellation, generationCancellation)) _generationCancellation = null;
            try
            {
                // Cleanup errors are reported as diagnostics, so the caller still sees the
                // initialization failure.
                await CleanupSessionAsync(created, generationCancellation).ConfigureAwait(false);
            }
            catch (Exception cleanupError)
            {
                ReportCleanupFailure(cleanupError);
            }
            TransitionTo(TradingViewChartState.Faulted, failure);
            // Throws the stored JavaScript exception when it replaced the original error.
            // Otherwise the bare throw keeps the original stack trace.
            if (!ReferenceEquals(failure, error)) throw failure;
            throw;
        }
        finally
        {
            // Reset so that later JavaScript exceptions are not judged against a finished
            // initialization's token.
            _initializationToken = default;
            _lifetimeGate.Release();
        }
    }

    /// <summary>
    /// Changes the active TradingView symbol.
    /// </summary>
    /// <param name="symbol">Symbol descriptor.</param>
    /// <param name="resolution">TradingView resolution.</param>
    /// <param name="cancellationToken">Token used to cancel the command.</param>
    public Task SetSymbolAsync(TradingViewSymbol symbol, string resolution, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentException.ThrowIfNullOrWhiteSpace(resolution);
        // Each command wrapper checks its arguments and then defers to InvokeAsync. InvokeAsync
        // requires the Ready state, serializes calls through the command gate, and links the
        // caller's token with the generation token.
        return InvokeAsync((session, token) => session.SetSymbolAsync(symbol, resolution, token), cancellationToken);
    }

    /// <summary>
    /// Changes the active TradingView color theme.
    /// </summary>
    /// <param name="theme">Theme name.</param>
    /// <param name="cancellationToken">Token used to cancel the command.</param>
    public Task ChangeThemeAsync(TradingViewTheme theme, CancellationToken cancellationToken = default)
        => InvokeAsync((session, token) => session.ChangeThemeAsync(theme, token), cancellationToken);

    /// <summary>
    /// Clears the current symbol.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the command.</param>
    public Task ClearSymbolAsync(CancellationToken cancellationToken = default)
        => InvokeAsync((session, token) => session.ClearSymbolAsync(token), cancellationToken);

    /// <summary>
    /// Applies TradingView chart overrides.
    /// </summary>
    /// <param name="values">Property-path and value pairs.</param>
    /// <param name="cancellationToken">Token used to cancel the command.</param>
    public Task ApplyOverridesAsync(IReadOnlyDictionary<string, object> values, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        return InvokeAsync((session, token) => session.ApplyOverridesAsync(values, token), cancellationToken);
    }

    /// <summary>
    /// Resets loaded chart data in the active session.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the command.</param>
    public Task ResetDataAsync(CancellationToken cancellationToken = default)
        => InvokeAsync((session, token) => session.ResetDataAsync(token), cancellationToken);

    /// <summary>
    /// Invalidates backend datafeed subscriptions in the active native session.
    /// </summary>
    public Task InvalidateBackendSubscriptionsAsync(CancellationToken cancellationToken = default)
        => InvokeAsync((session, token) => session.InvalidateBackendSubscriptionsAsync(token), cancellationToken);

    /// <summary>
    /// Publishes the native-owned mutable state to the active session source.
    /// </summary>
    /// <param name="cancellationToken">Token used to stop waiting.</param>
    public Task PublishTradingStateAsync(CancellationToken cancellationToken = default)
    {
        // A caller whose token is already cancelled gets a cancelled task without joining or
        // starting a publication.
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled(cancellationToken);
        TradingStatePublication publication;
        Task result;
        var startDrain = false;
        lock (_tradingStateSync)
        {
            // Throws inside the lock when the chart is not ready; the lock is released as the
            // exception leaves the block.
            var session = GetReadySession();
            // A record that belongs to an older session is replaced. The old record's drain loop
            // sends nothing more, because its session no longer matches the active one.
            if (_tradingStatePublication is null || !ReferenceEquals(_tradingStatePublication.Session, session))
                _tradingStatePublication = new TradingStatePublication(session);
            publication = _tradingStatePublication;
            // Callers who arrive while a send is in flight share one new completion source. For
            // example: A starts a send, then B and C call; B and C both wait on one source, which
            // a single follow-up send completes.
            publication.Pending ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            result = publication.Pending.Task;
            // Only the caller who finds no running loop starts the drain; every other caller just
            // waits.
            if (!publication.Running)
            {
                publication.Running = true;
                startDrain = true;
            }
        }
        if (startDrain) _ = PublishLatestTradingStateAsync(publication);
        // WaitAsync lets this caller stop waiting without cancelling the shared send that other
        // callers still wait on.
        return cancellationToken.CanBeCanceled ? result.WaitAsync(cancellationToken) : result;
    }

    /// <summary>
    /// Sends repeatedly until a pass finds no pending requests. Each send covers every request that
    /// arrived before it started.
    /// </summary>
    private async Task PublishLatestTradingStateAsync(TradingStatePublication publication)
    {
        while (true)
        {
            TaskCompletionSource completion;
            lock (_tradingStateSync)
            {
                // No request arrived since the last send, so the loop ends and clears the record
                // if it is still the current one.
                if (publication.Pending is null)
                {
                    publication.Running = false;
                    if (ReferenceEquals(_tradingStatePublication, publication)) _tradingStatePublication = null;
                    return;
                }
                completion = publication.Pending;
                // The completion source is detached before sending, so requests made during the
                // send create a new one and receive another send.
                publication.Pending = null;
            }
            try
            {
                // The send is not bound to any caller's token, because it serves many callers.
                // Generation cancellation still applies through InvokeAsync.
                await InvokeAsync(
                        (session, token) => ReferenceEquals(session, publication.Session)
                            ? session.PublishTradingStateAsync(token)
                            : Task.FromCanceled(new CancellationToken(canceled: true)),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                completion.TrySetResult();
            }
            catch (Exception error)
            {
                // A failure completes both the current waiters and any waiters queued since the
                // send began, then stops the loop. The next call starts a fresh loop.
                CompleteTradingState(completion, error);
                lock (_tradingStateSync)
                {
                    if (publication.Pending is { } next) CompleteTradingState(next, error);
                    publication.Pending = null;
                    publication.Running = false;
                    if (ReferenceEquals(_tradingStatePublication, publication)) _tradingStatePublication = null;
                    return;
                }
            }
        }
    }

    private static void CompleteTradingState(TaskCompletionSource target, Exception error)
    {
        // Cancellation becomes a cancelled task that carries the original token; any other error
        // faults the task.
        if (error is OperationCanceledException canceled) target.TrySetCanceled(canceled.CancellationToken);
        else target.TrySetException(error);
    }

    /// <summary>
    /// Publishes the native-owned trading execution projection to the active session source.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the command.</param>
    public Task PublishTradingExecutionsAsync(CancellationToken cancellationToken = default)
        => InvokeAsync((session, token) => session.PublishTradingExecutionsAsync(token), cancellationToken);

    /// <summary>
    /// Publishes a bounded native-owned trading execution delta to the active session source.
    /// </summary>
    /// <param name="delta">The server-authoritative execution delta.</param>
    /// <param name="cancellationToken">Token that stops waiting while the delta is transferred.</param>
    public Task PublishTradingExecutionDeltaAsync(TradingViewBrokerExecutionDelta delta, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(delta);
        return InvokeAsync((session, token) => session.PublishTradingExecutionDeltaAsync(delta, token), cancellationToken);
    }

    /// <summary>
    /// Publishes the native-owned ticket preview to the active session source.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the command.</param>
    public Task PublishTicketPreviewAsync(CancellationToken cancellationToken = default)
        => InvokeAsync((session, token) => session.PublishTicketPreviewAsync(token), cancellationToken);

    /// <summary>
    /// Moves the ready native chart session to another initialized chart host.
    /// </summary>
    /// <param name="target">The target host; it must be initializable or faulted.</param>
    /// <param name="cancellationToken">Token used to stop waiting while the move transaction is in progress.</param>
    public async Task MoveSessionToAsync(TradingViewChart target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Moving a chart's session to the same chart does nothing.
        if (ReferenceEquals(this, target)) return;
        await ReparentGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _lifetimeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Holding both charts' command gates means no command can run on either chart
                // while the session changes hands.
                await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await target._lifetimeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await target._commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            // Both states are checked only after all gates are held, so neither
                            // chart can change state under the move.
                            if (State != TradingViewChartState.Ready || _session is null)
                                throw new InvalidOperationException($"Only a ready chart can move its session (state: {State}).");
                            if (target.State is not (TradingViewChartState.NotInitialized or TradingViewChartState.Faulted) ||
                                target._session is not null)
                                throw new InvalidOperationException($"The target chart cannot receive a session (state: {target.State}).");
                            var session = _session;
                            var cancellation = _generationCancellation;
                            var generation = Generation;
                            // The view is removed from this host first, because an Avalonia
                            // control can have only one visual parent at a time.
                            await SetContentAsync(null, CancellationToken.None).ConfigureAwait(false);
                            try
                            {
                                await target.SetContentAsync(session.View, CancellationToken.None).ConfigureAwait(false);
                            }
                            catch
                            {
                                // If the target cannot take the view, it goes back to this host
                                // and the source stays Ready with its session.
                                await SetContentAsync(session.View, CancellationToken.None).ConfigureAwait(false);
                                throw;
                            }

                            // Handlers switch owner so that session events are filtered against
                            // the target's _session from now on.
                            Unsubscribe(session);
                            target.Subscribe(session);

                            _session = null;
                            _generationCancellation = null;
                            target._sessionFactory = _sessionFactory;
                            target._session = session;
                            target._generationCancellation = cancellation;
                            // The target takes over the generation number, so Generation stays the
                            // same for the session across the move.
                            Interlocked.Exchange(ref target._generation, generation);

                            // The source becomes NotInitialized and can be initialized again. The
                            // target becomes Ready without raising ChartReady.
                            TransitionTo(TradingViewChartState.NotInitialized);
                            target.TransitionTo(TradingViewChartState.Ready);
                        }
                        finally { target._commandGate.Release(); }
                    }
                    finally { target._lifetimeGate.Release(); }
                }
                finally { _commandGate.Release(); }
            }
            finally { _lifetimeGate.Release(); }
        }
        finally { ReparentGate.Release(); }
    }

    /// <summary>
    /// Evaluates an expression in the active WebView and deserializes its JSON result.
    /// </summary>
    public Task<JsonDocument> EvaluateJsonAsync(
        string expression,
        string documentName = "sytaza-tradingview-native-evaluate.js",
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expression);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentName);
        return InvokeAsync((session, token) => session.EvaluateJsonAsync(expression, documentName, token), cancellationToken);
    }

    /// <summary>
    /// Disposes the active session and prevents further initialization.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Takes no token, and waits for any running initialization or move to finish.
        await _lifetimeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A repeated dispose returns at once. Disposed also blocks InitializeAsync, which
            // accepts only NotInitialized or Faulted.
            if (State == TradingViewChartState.Disposed) return;
            TransitionTo(TradingViewChartState.Disposing);
            // Disposed is set even when cleanup throws; the cleanup exception still reaches the
            // caller.
            try { await DisposeGenerationAsync().ConfigureAwait(false); }
            finally { TransitionTo(TradingViewChartState.Disposed); }
        }
        finally { _lifetimeGate.Release(); }
    }

    private async Task DisposeGenerationAsync()
    {
        // The generation is cancelled before waiting on the command gate, so a command in flight
        // ends and releases the gate.
        var cancellation = _generationCancellation;
        CancelGeneration(cancellation);
        await _commandGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var session = _session;
            // Fields are cleared while the command gate is held. A command that was waiting then
            // fails its GetReadySession recheck instead of using the retired session.
            _session = null;
            _generationCancellation = null;
            await CleanupSessionAsync(session, cancellation).ConfigureAwait(false);
        }
        finally { _commandGate.Release(); }
    }

    /// <summary>
    /// Every step runs even after an earlier step fails, and the errors are collected into one
    /// AggregateException. The order is cancel, detach handlers, clear Content, dispose the
    /// session, and dispose the cancellation source. Either argument may be null.
    /// </summary>
    private async Task CleanupSessionAsync(ITradingViewChartSession? session, CancellationTokenSource? cancellation)
    {
        var errors = new List<Exception>();
        CollectCleanupError(() => cancellation?.Cancel(), errors);
        if (session is not null)
            CollectCleanupError(() => Unsubscribe(session), errors);
        try { await SetContentAsync(null, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) { errors.Add(exception); }
        if (session is not null)
        {
            try { await session.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { errors.Add(exception); }
        }
        cancellation?.Dispose();
        if (errors.Count > 0)
            throw new AggregateException("TradingView session cleanup failed.", errors);
    }

    private static void CollectCleanupError(Action cleanup, List<Exception> errors)
    {
        try { cleanup(); }
        catch (Exception exception) { errors.Add(exception); }
    }

    /// <summary>
    /// Cancel can throw from registered callbacks. Such errors are reported as diagnostics instead
    /// of stopping the caller.
    /// </summary>
    private void CancelGeneration(CancellationTokenSource? cancellation)
    {
        try { cancellation?.Cancel(); }
        catch (Exception exception) { ReportCleanupFailure(exception); }
    }

    /// <summary>
    /// Emits an error-severity diagnostic whose details contain only the exception message,
    /// serialized as JSON.
    /// </summary>
    private void ReportCleanupFailure(Exception error)
        => NativeChartDiagnostics.Deliver(
            Diagnostic,
            this,
            new TradingViewDiagnosticEventArgs(
                "chart",
                "fault-cleanup-failed",
                "cleanup",
                TradingViewDiagnosticSeverity.Error,
                System.Text.Json.JsonSerializer.Serialize(new { message = error.Message }),
                DateTimeOffset.UtcNow,
                0,
                false));

    /// <summary>
    /// The session is captured before waiting and rechecked once the gate is held. If a move,
    /// dispose or re-initialization replaced it in the meantime, the call throws
    /// OperationCanceledException rather than running against another session.
    /// </summary>
    private async Task InvokeAsync(
        Func<ITradingViewChartSession, CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        var session = GetReadySession();
        using var linked = CreateOperationCancellation(cancellationToken);
        // The wait uses the linked token, so cancelling the generation also releases commands that
        // are still queued.
        await _commandGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(session, GetReadySession()))
                throw new OperationCanceledException("Chart session changed while waiting.");
            await operation(session, linked.Token).ConfigureAwait(false);
        }
        finally { _commandGate.Release(); }
    }

    /// <summary>
    /// Same gating and session recheck as the void overload, but returns the operation's result.
    /// </summary>
    private async Task<T> InvokeAsync<T>(
        Func<ITradingViewChartSession, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        var session = GetReadySession();
        using var linked = CreateOperationCancellation(cancellationToken);
        await _commandGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(session, GetReadySession()))
                throw new OperationCanceledException("Chart session changed while waiting.");
            return await operation(session, linked.Token).ConfigureAwait(false);
        }
        finally { _commandGate.Release(); }
    }

    /// <summary>
    /// Succeeds only when the state is Ready and a session is attached. Otherwise it throws
    /// InvalidOperationException that includes the current state.
    /// </summary>
    private ITradingViewChartSession GetReadySession()
    {
        if (State != TradingViewChartState.Ready || _session is null)
            throw new InvalidOperationException($"The chart is not ready (state: {State}).");
        return _session;
    }

    private CancellationTokenSource CreateOperationCancellation(CancellationToken callerToken)
    {
        // With no generation source, only the caller's token applies.
        var generationToken = _generationCancellation?.Token ?? CancellationToken.None;
        return CancellationTokenSource.CreateLinkedTokenSource(callerToken, generationToken);
    }

    private void Subscribe(ITradingViewChartSession session)
    {
        session.ChartReady += OnSessionChartReady;
        session.ConsoleMessage += OnSessionConsoleMessage;
        session.JavaScriptException += OnSessionJavaScriptException;
        // The Diagnostic handler is attached only when the session also implements
        // ITradingViewDiagnosticsSource.
        if (session is ITradingViewDiagnosticsSource diagnostics)
            diagnostics.Diagnostic += OnSessionDiagnostic;
    }

    /// <summary>
    /// Each handler is removed in its own attempt, so one failure does not stop the others. All
    /// failures are then thrown together.
    /// </summary>
    private void Unsubscribe(ITradingViewChartSession session)
    {
        var errors = new List<Exception>();
        CollectCleanupError(() => session.ChartReady -= OnSessionChartReady, errors);
        CollectCleanupError(() => session.ConsoleMessage -= OnSessionConsoleMessage, errors);
        CollectCleanupError(() => session.JavaScriptException -= OnSessionJavaScriptException, errors);
        if (session is ITradingViewDiagnosticsSource diagnostics)
            CollectCleanupError(() => diagnostics.Diagnostic -= OnSessionDiagnostic, errors);
        if (errors.Count > 0)
            throw new AggregateException("TradingView event cleanup failed.", errors);
    }

    /// <summary>
    /// Diagnostics are forwarded on the raising thread. Terminal ones fault the chart on the UI
    /// thread, after rechecking the session and state, because either may have changed before the
    /// posted action runs.
    /// </summary>
    private void OnSessionDiagnostic(object? sender, TradingViewDiagnosticEventArgs args)
    {
        if (!ReferenceEquals(sender, _session)) return;
        NativeChartDiagnostics.Deliver(Diagnostic, this, args);
        if (!args.IsTerminal) return;
        RaiseOnUiThread(() =>
        {
            if (!ReferenceEquals(sender, _session) || State != TradingViewChartState.Ready) return;
            // Commands in flight are cancelled before the fault is published and the generation is
            // released.
            CancelGeneration(_generationCancellation);
            // The kind "memory-budget-exceeded" maps to a dedicated exception type; every other
            // terminal kind becomes an InvalidOperationException.
            Exception failure = args.Kind == "memory-budget-exceeded"
                ? new TradingViewMemoryBudgetExceededException(args.Details)
                : new InvalidOperationException($"TradingView {args.Kind}: {args.Details}");
            TransitionTo(TradingViewChartState.Faulted, failure);
            _ = ReleaseFaultedGenerationAsync((ITradingViewChartSession)sender);
        });
    }

    /// <summary>
    /// Under the lifetime gate, disposes the generation only if the failed session is still current
    /// and the chart is still Faulted. If InitializeAsync or a move replaced the session first, it
    /// does nothing. Errors are reported as diagnostics because no caller awaits this task.
    /// </summary>
    private async Task ReleaseFaultedGenerationAsync(ITradingViewChartSession failed)
    {
        await _lifetimeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (ReferenceEquals(failed, _session) && State == TradingViewChartState.Faulted) await DisposeGenerationAsync().ConfigureAwait(false);
        }
        catch (Exception error) { ReportCleanupFailure(error); }
        finally { _lifetimeGate.Release(); }
    }

    private void OnSessionChartReady(object? sender, EventArgs args)
    {
        // The native session owns ready detection; the Host raises this event
        // only after its state machine accepts that notification.
        _ = sender;
        _ = _session;
    }

    /// <summary>
    /// The session reference is checked on the raising thread and again on the UI thread, since the
    /// session may change before the posted action runs.
    /// </summary>
    private void OnSessionConsoleMessage(object? sender, TradingViewConsoleMessageEventArgs args)
    {
        if (!ReferenceEquals(sender, _session)) return;
        RaiseOnUiThread(() =>
        {
            if (ReferenceEquals(sender, _session))
                NativeChartDiagnostics.Deliver(ConsoleMessage, this, args);
        });
    }

    private void OnSessionJavaScriptException(object? sender, TradingViewJavaScriptExceptionEventArgs args)
    {
        if (!ReferenceEquals(sender, _session)) return;
        RaiseOnUiThread(() =>
        {
            // Ignores exceptions from a stale session, from any state other than Initializing or
            // Ready, and from a generation or initialization that is already cancelled.
            if (!IsCurrentActiveSession(sender)) return;
            NativeChartDiagnostics.Deliver(JavaScriptException, this, args);
            // Checked again because the subscriber handlers invoked just above may have changed
            // the chart.
            if (!IsCurrentActiveSession(sender)) return;
            var exception = new TradingViewJavaScriptException(args);
            // During initialization, the exception is stored and the generation cancelled, and
            // InitializeAsync's catch then faults the chart and throws it. When Ready, the chart
            // faults here and the generation is released in the background.
            if (State == TradingViewChartState.Initializing)
            {
                _initializationJavaScriptError = exception;
                CancelGeneration(_generationCancellation);
            }
            else
            {
                CancelGeneration(_generationCancellation);
                TransitionTo(TradingViewChartState.Faulted, exception);
                _ = ReleaseFaultedGenerationAsync((ITradingViewChartSession)sender);
            }
        });
    }

    /// <summary>
    /// True only for the current session while the chart is Initializing or Ready, provided an
    /// Initializing chart's token is not cancelled and a generation source exists that is not
    /// cancelled.
    /// </summary>
    private bool IsCurrentActiveSession(object? session)
        => ReferenceEquals(session, _session)
            && State is TradingViewChartState.Initializing or TradingViewChartState.Ready
            && !(State == TradingViewChartState.Initializing && _initializationToken.IsCancellationRequested)
            && _generationCancellation is { IsCancellationRequested: false };

    /// <summary>
    /// From another thread, this blocks until the transition has run on the UI thread, so State and
    /// StateChanged always change on the UI thread. A transition to the current state raises
    /// nothing.
    /// </summary>
    private void TransitionTo(TradingViewChartState next, Exception? error = null)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.InvokeAsync(() => TransitionTo(next, error), DispatcherPriority.Normal)
                .GetAwaiter().GetResult();
            return;
        }

        var previous = State;
        if (previous == next) return;
        State = next;
        NativeChartDiagnostics.Deliver(
            StateChanged,
            this,
            new TradingViewChartStateChangedEventArgs(previous, next, error));
    }

    /// <summary>
    /// On the UI thread, Content is set synchronously. Otherwise the assignment is dispatched, and
    /// cancelling the token before it runs leaves Content unchanged.
    /// </summary>
    private Task SetContentAsync(Control? content, CancellationToken cancellationToken)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Content = content;
            return Task.CompletedTask;
        }

        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            var captured = content;
            var result = (object?)captured;
            Content = captured;
            return result;
        }, DispatcherPriority.Normal, cancellationToken).GetTask();
    }

    /// <summary>
    /// Runs the action inline on the UI thread; from any other thread it is posted without waiting.
    /// </summary>
    private static void RaiseOnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}

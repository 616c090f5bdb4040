/*
 * Keeps a DynamicData source of account instrument DTOs keyed by hash code, turns each into an
 * InstrumentViewModel that is updated in place, and publishes only tradeable ones. Every change to
 * the caches and view models is queued onto the UI scheduler, through PostUpdate for
 * fire-and-forget work or OnUiAsync when the caller needs a result. Initialization starts on
 * demand or when this account's exchange reports load status OK. It runs under the _lifecycle
 * semaphore, subscribes favourites, instruments, orders and positions in that order, and rolls
 * back if it fails. Order and position notifications only set a flag, which a 15-second timer
 * turns into a single recomputation of active interest, and Dispose stops the queue before
 * unsubscribing asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Instruments;

namespace MITEVEX.ViewModels.Services
{
    // Caches the instrument view models of one account and publishes them to the UI through DynamicData.
    internal sealed class AccountInstrumentsCache : IDisposable
    {
        public ApiKeyDTO ApiKey { get; }

        /// <summary>
        /// Subscribers see only view models whose instrument is tradeable; the others stay in
        /// _viewModels and are still reachable through Lookup.
        /// </summary>
        public IObservable<IChangeSet<InstrumentViewModel, int>> ChangeSet { get; }

        /// <summary>
        /// The key is the DTO's HashCode, and _viewModels, favourite lookups (favourite.UniqueId)
        /// and the active-interest sets all use that same int as the instrument key.
        /// </summary>
        private readonly SourceCache<AccountInstrumentDTO, int> _source = new SourceCache<AccountInstrumentDTO, int>(
            dto => dto.HashCode);

        private readonly IObservableCache<InstrumentViewModel, int> _viewModels;

        private readonly IFavouriteInstrumentsService _favourites;
        private readonly ISubWay _subway;
        private readonly Func<Exception, Task> _logError;
        private readonly Func<string, Task> _warn;

        /// <summary>
        /// ObserveOn delivers these actions one at a time in posting order, so every queued
        /// mutation is serialized on the UI scheduler.
        /// </summary>
        private readonly Subject<Action> _uiActions = new Subject<Action>();

        /// <summary>
        /// Set to 1 by order or position notifications and swapped back to 0 by the timer, so many
        /// notifications in one interval collapse into one update.
        /// </summary>
        private int _interestChanged;
        private readonly IDisposable _interestSubscription;
        /// <summary>
        /// Makes the disposed check and OnNext atomic with Dispose, so nothing is pushed into
        /// _uiActions after OnCompleted.
        /// </summary>
        private readonly object _queueGate = new object();
        private readonly object _initializationGate = new object();
        /// <summary>
        /// Held by InitializeAsync, RefreshActiveInterestAsync and DisposeSubscriptionsAsync, so
        /// subscribe, refresh and unsubscribe steps never interleave.
        /// </summary>
        private readonly SemaphoreSlim _lifecycle = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Completed by the first instruments notification processed on the UI queue, or by
        /// Dispose; GetSnapshotAsync waits on it.
        /// </summary>
        private readonly TaskCompletionSource _initialNotification =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private Task _initialization = Task.CompletedTask;

        /// <summary>
        /// Hash codes of instruments with a nonzero position or an active order at the last
        /// recomputation; read and replaced only by work running on the UI queue.
        /// </summary>
        private HashSet<int> _activeInterest = new HashSet<int>();
        private ISWExchange? _exchange;
        private bool _favouritesSubscribed;
        /// <summary>
        /// These three flags are set before each subscribe call, so a call that throws part way
        /// still gets a matching unsubscribe in DetachExchangeAsync.
        /// </summary>
        private bool _instrumentSubscriptionAttempted;
        private bool _ordersSubscriptionAttempted;
        private bool _positionsSubscriptionAttempted;
        private bool _initialized;
        private bool _initializationRequested;
        private int _disposed;

        /// <summary>
        /// Holds the asynchronous unsubscribe work started by Dispose, which callers can await;
        /// until Dispose runs it is a completed task.
        /// </summary>
        internal Task Disposal { get; private set; } = Task.CompletedTask;

        public AccountInstrumentsCache(
            ApiKeyDTO apiKey,
            IFavouriteInstrumentsService favourites,
            ISubWay subway,
            IScheduler uiScheduler,
            Func<Exception, Task> logError,
            Func<string, Task> warn,
            IScheduler? timerScheduler = null)
        {
            ApiKey = apiKey;
            _favourites = favourites;
            _subway = subway;
            _logError = logError;
            _warn = warn;
            // Insert runs on the first add of a key, and later updates call vm.Update on the
            // existing instance, so favourite and interest flags already applied survive updates.
            _viewModels = _source
                .Connect()
                .TransformWithInlineUpdate(
                    Insert,
                    (vm, dto) => vm.Update(dto))
                .AsObservableCache();
            ChangeSet = _viewModels
                .Connect()
                .Filter(vm => vm.Instrument.SWInstrumentTradeable);
            // The completion handler disposes the subject only after Dispose's OnCompleted has
            // passed through the UI scheduler.
            _uiActions
                .ObserveOn(uiScheduler)
                .Subscribe(action => action(), () => _uiActions.Dispose());
            // If no order or position notification arrived since the last tick, the tick does
            // nothing; timerScheduler replaces Scheduler.Default when given.
            _interestSubscription = Observable
                .Interval(TimeSpan.FromSeconds(15), timerScheduler ?? Scheduler.Default)
                .Subscribe(_ =>
                {
                    if (Interlocked.Exchange(ref _interestChanged, 0) == 0)
                    {
                        return;
                    }

                    PostUpdate(UpdateActiveInterest);
                });

            // Subscribing here lets initialization start by itself once the exchange finishes
            // loading, even if EnsureInitializedAsync is never called.
            _subway.SubscribeToSWExchangeLoadProgress(
                SWSubscribeType.Subscribe,
                OnLoadProgress);
        }

        /// <summary>
        /// Runs inside _source.Edit on the UI queue and seeds the new view model from the current
        /// favourites and _activeInterest, since earlier notifications skipped ids that had no view
        /// model.
        /// </summary>
        private InstrumentViewModel Insert(AccountInstrumentDTO dto)
        {
            var viewModel = new InstrumentViewModel(dto, ApiKey, _favourites);
            viewModel.ApplyFavouriteState(_favourites.IsFavourite(dto.HashCode));
            viewModel.IsActiveInterest = _activeInterest.Contains(dto.HashCode);
            return viewModel;
        }

        public int GetSourceCacheItemCount()
        {
            // Reports 0 after Dispose instead of reading a source cache that may already be
            // disposed.
            return Volatile.Read(ref _disposed) == 0 ? _source.Count : 0;
        }

        /// <summary>
        /// While a run is in progress every caller gets the same task and only sets
        /// _initializationRequested, which makes that run try again. The task completes even when
        /// the exchange is not ready or setup fails, so completion does not mean _initialized.
        /// </summary>
        public Task EnsureInitializedAsync()
        {
            lock (_initializationGate)
            {
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return Task.CompletedTask;
                }

                _initializationRequested = true;
                if (_initialization.IsCompleted)
                {
                    var completion = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    _initialization = completion.Task;
                    _ = InitializeUntilIdleAsync(completion);
                }

                return _initialization;
            }
        }

        private async Task InitializeUntilIdleAsync(TaskCompletionSource completion)
        {
            // Returns control to EnsureInitializedAsync at once, so the initialization work does
            // not run on the caller's thread while it holds _initializationGate.
            await Task.Yield();
            while (true)
            {
                // The flag is cleared before each attempt, so only a request that arrives during
                // the attempt can trigger a repeat.
                lock (_initializationGate) _initializationRequested = false;
                await InitializeAsync();
                lock (_initializationGate)
                {
                    // For example, the first attempt returns early because the exchange is still
                    // loading, then OnLoadProgress requests again, so the loop makes a second
                    // attempt. Once initialized, further requests end the loop.
                    if (_initializationRequested && !_initialized &&
                        Volatile.Read(ref _disposed) == 0)
                    {
                        continue;
                    }

                    completion.TrySetResult();
                    break;
                }
            }
        }

        /// <summary>
        /// Each early return after an await leaves the subscriptions made so far recorded in the
        /// attempted flags, so DisposeSubscriptionsAsync, which waits for _lifecycle, removes them.
        /// </summary>
        private async Task InitializeAsync()
        {
            await _lifecycle.WaitAsync();
            try
            {
                if (Volatile.Read(ref _disposed) != 0 || _initialized)
                {
                    return;
                }

                // A missing, disposed or not-yet-loaded exchange is not an error; _initialized
                // stays false so a later OK load-progress event retries.
                if (!_subway.TryGetSWExchange(ApiKey.UniqueId, out var exchange) ||
                    exchange == null ||
                    exchange.SWExchangeInfo.IsDisposed ||
                    exchange.SWExchangeInfo.LoadingStatus != SWExchangeLoadingStatus.OK)
                {
                    return;
                }

                _exchange = exchange;
                if (!_favouritesSubscribed)
                {
                    _favouritesSubscribed = true;
                    await _favourites.SubscribeToFavouriteInstrumentsService(
                        SWSubscribeType.Subscribe,
                        OnFavourites);
                }

                // Interest is computed before the delta subscriptions and again after them, so
                // orders or positions that changed in between are still reflected.
                await OnUiAsync(() => { UpdateActiveInterest(); return true; });
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                _instrumentSubscriptionAttempted = true;
                if (!await exchange.SubscribeToAccountInstrumentsUpdated(
                    SWSubscribeType.Subscribe,
                    OnInstruments,
                    includeSnapshot: false))
                {
                    // A rejected subscription goes through the catch block, which detaches
                    // everything and unsubscribes favourites so a later attempt starts from
                    // scratch.
                    throw new InvalidOperationException("Account instrument subscription was not accepted.");
                }
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                _ordersSubscriptionAttempted = true;
                await exchange.SubscribeToOrderDeltas(
                    SWSubscribeType.Subscribe,
                    OnOrders,
                    includeSnapshot: false);
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                _positionsSubscriptionAttempted = true;
                await exchange.SubscribeToPositionsDeltas(
                    SWSubscribeType.Subscribe,
                    OnPositions,
                    includeSnapshot: false);
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                await OnUiAsync(() => { UpdateActiveInterest(); return true; });
                _initialized = true;
            }
            catch (Exception ex)
            {
                // DetachExchangeAsync clears _exchange, _initialized and the attempted flags;
                // favourites are unsubscribed separately because DetachExchangeAsync does not
                // touch them.
                await LogErrorAsync(ex);
                await DetachExchangeAsync();
                if (_favouritesSubscribed)
                {
                    await UnsubscribeAsync(() => _favourites.SubscribeToFavouriteInstrumentsService(
                        SWSubscribeType.UnSubscribe,
                        OnFavourites));
                    _favouritesSubscribed = false;
                }
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        private Task OnLoadProgress(SWExchangeLoadProgressDTO dto)
        {
            // Events for other accounts, or with a status other than OK, are ignored; the
            // initialization task is not awaited.
            if (dto.ChangedApiKey.UniqueId == ApiKey.UniqueId &&
                dto.ChangedExchange?.SWExchangeInfo.LoadingStatus ==
                    SWExchangeLoadingStatus.OK)
            {
                _ = EnsureInitializedAsync();
            }

            return Task.CompletedTask;
        }

        private Task OnInstruments(AccountInstrumentsNotification notification)
        {
            // Adds and removes go through one Edit, so subscribers receive a single change set per
            // notification; _initialNotification completes after the first one, even if it is
            // empty.
            PostUpdate(() =>
            {
                _source.Edit(edit =>
                {
                    edit.AddOrUpdate(notification.AddedOrUpdated);
                    edit.Remove(notification.Deleted);
                });
                _initialNotification.TrySetResult();
            });
            return Task.CompletedTask;
        }

        private Task OnFavourites(FavouriteItemNotification notification)
        {
            PostUpdate(() =>
            {
                foreach (var favourite in notification.AddedOrUpdated)
                {
                    // Ids without a view model are skipped; Insert later reads IsFavourite for
                    // instruments that arrive afterwards.
                    if (_viewModels.Lookup(favourite.UniqueId) is { HasValue: true } found)
                    {
                        found.Value.ApplyFavouriteState(true);
                    }
                }

                foreach (var favourite in notification.Deleted)
                {
                    if (_viewModels.Lookup(favourite.UniqueId) is { HasValue: true } found)
                    {
                        found.Value.ApplyFavouriteState(false);
                    }
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The notification contents are ignored, because UpdateActiveInterest reads the current
        /// orders and positions from the exchange itself.
        /// </summary>
        private Task OnOrders(SWOrderNotification _) => SignalInterestChange();
        private Task OnPositions(SWPositionNotification _) => SignalInterestChange();
        private Task SignalInterestChange()
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                Interlocked.Exchange(ref _interestChanged, 1);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Must run on the UI queue. Example: old set {1,2} and new set {2,3} give the symmetric
        /// difference {1,3}, so 1 becomes false, 3 becomes true and 2 is not touched.
        /// </summary>
        private void UpdateActiveInterest()
        {
            var exchange = _exchange;
            if (exchange == null)
            {
                return;
            }

            var activeInterest = exchange.GetPositions()
                .Where(p => Math.Abs(p.QuantityExchange) > 0)
                .Select(p => p.InstrumentHashCode)
                .ToHashSet();
            activeInterest.UnionWith(exchange.GetOrders()
                .Where(o => o.IsActive)
                .Select(o => o.InstrumentHashCode));

            var changedIdentifiers = new HashSet<int>(_activeInterest);
            changedIdentifiers.SymmetricExceptWith(activeInterest);
            _activeInterest = activeInterest;
            foreach (var identifier in changedIdentifiers)
            {
                if (_viewModels.Lookup(identifier) is { HasValue: true } found)
                {
                    found.Value.IsActiveInterest = activeInterest.Contains(identifier);
                }
            }
        }

        /// <summary>
        /// Holding _lifecycle keeps this from overlapping initialization or disposal; if no
        /// exchange is attached, for example because initialization failed, nothing changes.
        /// </summary>
        public async Task RefreshActiveInterestAsync()
        {
            await EnsureInitializedAsync();
            await _lifecycle.WaitAsync();
            try
            {
                await OnUiAsync(() =>
                {
                    if (_exchange != null && !_exchange.SWExchangeInfo.IsDisposed)
                    {
                        UpdateActiveInterest();
                    }
                    return true;
                });
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        public async Task<List<InstrumentViewModel>> GetSnapshotAsync(TimeSpan? timeout = null)
        {
            _ = EnsureInitializedAsync();
            try
            {
                // Defaults to 3 seconds. After Dispose the wait ends at once and OnUiAsync yields
                // null, so the caller gets an empty list.
                await _initialNotification.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(3));
            }
            catch (TimeoutException)
            {
                await _warn($"Timed out waiting for account instruments for {ApiKey.AccountName} ({ApiKey.ExchangeName}). Returning the instruments currently available.");
            }
            return await OnUiAsync(() => _viewModels.Items
                .Where(vm => vm.Instrument.SWInstrumentTradeable)
                .ToList()) ?? new List<InstrumentViewModel>();
        }

        private void PostUpdate(Action action)
        {
            lock (_queueGate)
            {
                // The disposed flag is checked again when the action runs, because Dispose can
                // happen between posting and running; exceptions are logged rather than escaping
                // into the Subscribe callback.
                if (_disposed != 0)
                {
                    return;
                }

                _uiActions.OnNext(() =>
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    try { action(); }
                    catch (Exception ex) { _ = LogErrorAsync(ex); }
                });
            }
        }

        /// <summary>
        /// Like PostUpdate, but returns the result: default when disposed before posting or before
        /// running, and the action's exception is passed to the awaiting caller.
        /// </summary>
        private Task<T?> OnUiAsync<T>(Func<T> action)
        {
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the UI scheduler's thread.
            var result = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_queueGate)
            {
                if (_disposed != 0)
                {
                    return Task.FromResult<T?>(default);
                }

                _uiActions.OnNext(() =>
                {
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        result.TrySetResult(default);
                        return;
                    }

                    try
                    {
                        result.TrySetResult(action());
                    }
                    catch (Exception ex)
                    {
                        result.TrySetException(ex);
                    }
                });
            }

            return result.Task;
        }

        private async Task LogErrorAsync(Exception ex)
        {
            // Failures while logging are swallowed, so error paths never throw.
            try { await _logError(ex); } catch (Exception) { }
        }

        private async Task UnsubscribeAsync(Func<Task> unsubscribe)
        {
            // Each unsubscribe is independent: a failure is logged and the following unsubscribes
            // still run.
            try { await unsubscribe(); }
            catch (Exception ex) { await LogErrorAsync(ex); }
        }

        private async Task DetachExchangeAsync()
        {
            var exchange = _exchange;
            if (exchange == null)
            {
                return;
            }

            // Only feeds whose subscribe was attempted are unsubscribed, each with the same
            // handler delegate that was used to subscribe.
            if (_instrumentSubscriptionAttempted)
            {
                await UnsubscribeAsync(() =>
                    exchange.SubscribeToAccountInstrumentsUpdated(
                        SWSubscribeType.UnSubscribe,
                        OnInstruments,
                        includeSnapshot: false));
            }

            if (_ordersSubscriptionAttempted)
            {
                await UnsubscribeAsync(() =>
                    exchange.SubscribeToOrderDeltas(
                        SWSubscribeType.UnSubscribe,
                        OnOrders,
                        includeSnapshot: false));
            }

            if (_positionsSubscriptionAttempted)
            {
                await UnsubscribeAsync(() =>
                    exchange.SubscribeToPositionsDeltas(
                        SWSubscribeType.UnSubscribe,
                        OnPositions,
                        includeSnapshot: false));
            }

            _instrumentSubscriptionAttempted =
                _ordersSubscriptionAttempted =
                _positionsSubscriptionAttempted =
                _initialized = false;
            _exchange = null;
        }

        public void Dispose()
        {
            // Marks disposed, releases snapshot waiters, and queues cache disposal as the last UI
            // action; earlier queued actions see the flag and skip. A second call returns early.
            lock (_queueGate)
            {
                if (_disposed != 0) return;
                Volatile.Write(ref _disposed, 1);
                _initialNotification.TrySetResult();
                _uiActions.OnNext(() => { _viewModels.Dispose(); _source.Dispose(); });
                _uiActions.OnCompleted();
            }

            _interestSubscription.Dispose();
            try
            {
                _subway.SubscribeToSWExchangeLoadProgress(
                    SWSubscribeType.UnSubscribe,
                    OnLoadProgress);
            }
            catch (Exception ex) { _ = LogErrorAsync(ex); }
            // Unsubscribing is asynchronous, so Dispose returns before it finishes; await Disposal
            // to know when the feeds are detached.
            Disposal = DisposeSubscriptionsAsync();
        }

        private async Task DisposeSubscriptionsAsync()
        {
            // Waits for any running InitializeAsync to reach its next disposed check and release,
            // then removes everything that run subscribed.
            await _lifecycle.WaitAsync();
            try
            {
                await DetachExchangeAsync();

                if (_favouritesSubscribed)
                {
                    await UnsubscribeAsync(() => _favourites.SubscribeToFavouriteInstrumentsService(
                        SWSubscribeType.UnSubscribe,
                        OnFavourites));
                }
            }
            finally
            {
                _lifecycle.Release();
            }
        }
    }
}

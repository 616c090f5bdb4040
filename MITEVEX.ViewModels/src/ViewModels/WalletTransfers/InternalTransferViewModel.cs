/*
 * Lets the user move an available coin balance between two instrument kinds of one loaded exchange
 * account. Init binds ready exchanges that support internal transfers into Keys. Choosing an
 * exchange resets the selection, moves the balance-delta subscription to that exchange, fills both
 * instrument lists and picks the pair that can move the most coins. UI-facing instrument
 * properties are copied into the inner From/To properties, whose handlers keep the two lists apart
 * and reload the coins. Balance deltas are buffered and merged into the coin cache by timestamp,
 * and one shared semaphore orders selection changes, merges and transfers.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;
using System.Collections.ObjectModel;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ConcurrentCollections;
using ReactiveUI;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.Interfaces;
using SWExchangeLoadingStatus = MITEVEX.Models.EngineModels.SWExchangeLoadingStatus;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers;

public partial class InternalTransferViewModel : TransferViewModelBase
{
    /// <summary>
    /// Bound to the view; each change is copied into FromInstrument by HandleNewUIFromInstrument
    /// under the semaphore, and only the inner property drives the coin reload.
    /// </summary>
    [ObservableProperty]
    public partial ExchangeInstrumentKind? UIFromInstrument { get; set; }

    [ObservableProperty]
    public partial ExchangeInstrumentKind? UIToInstrument { get; set; }

    /// <summary>
    /// Inner selection that UpdateCoins, HandleNotifications and Transfer read; ResetInstruments
    /// and Swap write it directly while _manuallyUpdatingTransferSelection is set, so its handler
    /// skips those writes.
    /// </summary>
    [ObservableProperty]
    public partial ExchangeInstrumentKind? FromInstrument { get; set; }

    [ObservableProperty]
    public partial ExchangeInstrumentKind? ToInstrument { get; set; }

    /// <summary>
    /// Last applied selection on each side, kept so that when it changes, its entry can be put back
    /// into the opposite list; both are cleared in ResetInstruments and updated in Swap.
    /// </summary>
    private ExchangeInstrumentKind? _prevFromInstrument;
    private ExchangeInstrumentKind? _prevToInstrument;
    
    /// <summary>
    /// Each list holds every instrument kind of the chosen exchange's supported pairs, except the
    /// kind currently selected on the other side.
    /// </summary>
    public ObservableCollection<ExchangeInstrumentKind?> FromInstruments { get; set; } = [];

    public ObservableCollection<ExchangeInstrumentKind?> ToInstruments { get; set; } = [];

    /// <summary>
    /// The constructor returns before Init runs; nothing awaits Init, so its failures are only
    /// logged inside it.
    /// </summary>
    public InternalTransferViewModel(ITheCurrencyConverter currencyConverter) : base(currencyConverter)
    {
        Title = "Internal Transfer";
        AccountInfoMessage = $"Only loaded accounts that permit {Title}s are displayed";
        // scheduled call necessary for skipping the initial value
        RxApp.MainThreadScheduler.Schedule(new Action(async () => { await Init(); }));
    }

    #region Init

    private async Task Init()
    {
        LoadingDialogViewModel? loadingDialogViewModel = null;
        try
        {
            // The loading overlay covers the initial exchange scan; it is hidden in the try once
            // setup ends and again in finally if an exception skipped that step.
            loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(await WaitForOverlayDialog());
            // subscribe to account updates including updates to exchange loading progress.
            // they are split so account deltas can be streamed for each exchange while the
            // slower exchanges finish loading
            _subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.AllNotifications,
                HandleSWExchangeLoadProgressUpdate);
            // SetKeysInfo runs for every loaded exchange at once, and each call filters out
            // exchanges that are not ready or cannot transfer internally.
            var exchanges = _subway.GetLoadedSWExchanges();
            var tasks = new List<Task>();
            exchanges.ForEach(exchange =>
            {
                tasks.Add(SetKeysInfo(exchange));
            });
            await Task.WhenAll(tasks);
            // Each handler below is an async lambda passed to Do, so the pipeline does not await
            // it and several can run at once; the shared semaphore orders their effects. Null
            // values are filtered out, so clearing a selection to null never reloads anything.
            this.WhenAnyValue(x => x.UISWExchange)
                .Where(iSWExchange => iSWExchange != null)
                .Do(async iSWExchange => await UpdateInstruments())
                .Subscribe();
            this.WhenAnyValue(x => x.UIFromInstrument)
                .Where(exchangeInstrumentKind => exchangeInstrumentKind != null)
                .Do(async exchangeInstrumentKind => await HandleNewUIFromInstrument())
                .Subscribe();
            this.WhenAnyValue(x => x.UIToInstrument)
                .Where(exchangeInstrumentKind => exchangeInstrumentKind != null)
                .Do(async exchangeInstrumentKind => await HandleNewUIToInstrument())
                .Subscribe();
            this.WhenAnyValue(x => x.FromInstrument)
                .Where(exchangeInstrumentKind => exchangeInstrumentKind != null)
                .Do(async exchangeInstrumentKind => await HandleNewFromInstrument())
                .Subscribe();
            this.WhenAnyValue(x => x.ToInstrument)
                .Where(exchangeInstrumentKind => exchangeInstrumentKind != null)
                .Do(async exchangeInstrumentKind => await HandleNewToInstrument())
                .Subscribe();
            // The lambda ignores the emitted search text; each change only produces a fresh
            // predicate, which makes DynamicData re-evaluate every coin with DoesCoinMatchSearch.
            var coinFilter = this.WhenAnyValue(x => x.CoinSearchText)
                .Select(filter =>
                {
                    return new Func<CoinViewModel, bool>(coin =>
                    {
                        return DoesCoinMatchSearch(coin);
                    });
                });
            // Coins are filtered by search, sorted with _coinComparer and bound into
            // SelectableCoins; other code edits only _coinSourceCache and lets this binding update
            // the list.
            _coinSourceCache
                .Connect()
                .Filter(coinFilter)
                .SortAndBind(SelectableCoins, _coinComparer)
                .Subscribe();
            _swExchangeSourceCache
                .Connect()
                .SortAndBind(Keys, _swExchangeComparer)
                .Subscribe();
            // Time-based buffering emits a batch every 3 seconds, even when it is empty; an empty
            // batch yields no coin updates, so HandleNotifications returns early.
            _balanceNotificationDisposable = _balanceNotificationSubject
                .Buffer(TimeSpan.FromSeconds(3))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(async notifications => await HandleNotifications(notifications))
                .Subscribe();
            if (loadingDialogViewModel != null)
            {
                // Setting the reference to null after hiding stops the finally block from hiding
                // the same dialog a second time.
                await loadingDialogViewModel.Hide();
                loadingDialogViewModel = null;
            }

            // _initComplete becomes true only after the first exchange choice, so SetKeysInfo
            // calls that finish later will pick an exchange only if none is chosen yet.
            SetInitialSWExchange();
            _initComplete = true;
        }
        catch (Exception e)
        {
            // Cancels _endDialogSource when setup fails, then logs; the partly built subscriptions
            // stay as they are.
            _endDialogSource?.Cancel();
            await GlobalServices.Logger.Error(e, nameof(Init));
        }
        finally
        {
            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }

    protected override async Task SetKeysInfo(ISWExchange exchange)
    {
        try
        {
            // An exchange that is still loading, or whose status is not Ready, is skipped here
            // without being recorded.
            if (!exchange.SWExchangeInfo.IsFullyLoadedAndReady ||
                exchange.SWExchangeInfo.LoadingStatus !=
                SWExchangeLoadingStatus.Ready)
            {
                return;
            }

            if (!exchange.SupportsInternalTransfers())
            {
                return;
            }

            var keyID = exchange.SWExchangeInfo.KeyDTO.UniqueId;
            // Accounts are deduplicated by key UniqueId. That check also keeps the key from being
            // added to _supportedSWExchanges twice, which Dictionary.Add would reject.
            if (!_swExchangeSourceCache.Items.Any(iSWExchange =>
                    iSWExchange.SWExchangeInfo.KeyDTO.UniqueId == keyID))
            {
                _swExchangeSourceCache.AddOrUpdate(exchange);
                _supportedSWExchanges.Add(keyID, exchange);
                // its possible (albeit very unlikely) that the exchange to use finished loading before we could set it here
                // only set if not set already
                if (_swExchange == null && _initComplete)
                {
                    SetInitialSWExchange();
                }
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(SetKeysInfo));
        }
    }

    private async Task HandleNotifications(IList<SWBalanceNotificationWithTime> notifications)
    {
        try
        {
            // The exchange and both instruments are captured before any await, so the check under
            // the semaphore can detect a selection change made while coin values were being
            // converted.
            var methodSWExchange = _swExchange;
            var methodFromInstrument = FromInstrument;
            var methodToInstrument = ToInstrument;
            if (methodSWExchange == null || methodFromInstrument == null || methodToInstrument == null)
            {
                return;
            }

            var returnedCoinUpdates = await GetCoinUpdatesFromNotificationsAsync(methodSWExchange,
                methodFromInstrument.Value, methodToInstrument.Value, notifications);
            if (returnedCoinUpdates == null || returnedCoinUpdates.Count == 0)
            {
                return;
            }

            // Merging runs under the selection semaphore, so it cannot interleave with a reset,
            // swap, coin reload or transfer.
            await _walletTransferSelectionSemaphore.WaitAsync();
            try
            {
                // in the small chance the from or to instrument changed
                if (FromInstrument != methodFromInstrument ||
                    ToInstrument != methodToInstrument ||
                    _swExchange != methodSWExchange)
                {
                    return;
                }

                var validCoinUpdates = new List<CoinViewModel>();
                foreach (var coinUpdate in returnedCoinUpdates)
                {
                    // An update is dropped when the cache already holds a newer value for that
                    // coin; for example, a cached coin stamped t=5 rejects an update stamped t=3,
                    // but an update stamped t=5 is kept.
                    if (!_coinSourceCache.Items.Any(coin =>
                            coin.Name == coinUpdate.Name &&
                            coin.Timestamp > coinUpdate.Timestamp))
                    {
                        validCoinUpdates.Add(coinUpdate);
                    }
                }

                _coinSourceCache
                    .Edit(innerCache =>
                    {
                        // Updates with a positive balance are applied, and so is any update for
                        // the selected coin, whatever its value. A coin that is already cached is
                        // updated in place, so the bound instance stays the same.
                        foreach (var coinUpdate in validCoinUpdates.Where(x =>
                                     x == Coin || // if the update is for the current Coin, we need it regardless of it being above or below zero to handle automatic reset (we clear Coin at the start of each notification)
                                     (x.BaseCurrencyAvailable ?? 0) > 0))
                        {
                            var lookup = innerCache.Lookup(coinUpdate.Name);
                            if (lookup.HasValue)
                            {
                                lookup.Value.Update(coinUpdate);
                            }
                            else
                            {
                                innerCache.AddOrUpdate(coinUpdate);
                            }
                        }

                        // Non-positive updates remove their coins from the cache, except for the
                        // selected coin, which stays listed even when it reaches zero.
                        innerCache.Remove(validCoinUpdates.Where(x => x != Coin &&
                                                                      (x.BaseCurrencyAvailable ?? 0) <= 0));
                    });
                // recalculate the selected coin for internal transfer, (as we cleared it it's guaranteed to be retriggered) and
                // let the reactiveUI binding handling the UI update again
                if (validCoinUpdates.Any(coin => coin.Name == Coin?.Name))
                {
                    // Coin is set to null and then to the new value so that a change notification
                    // fires even if the new value counts as equal to the old one.
                    var updatedCoin = validCoinUpdates.First(coin => coin.Name == Coin?.Name);
                    Coin = null;
                    Coin = updatedCoin;
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(HandleNotifications));
            }
            finally
            {
                _walletTransferSelectionSemaphore.Release();
            }
        }
        catch (Exception e)
        {
            // The outer handler catches failures that happen before the semaphore is taken, such
            // as in fetching or converting updates.
            await GlobalServices.Logger.Error(e, nameof(HandleNotifications));
        }
    }

    #endregion

    #region functions

    /// <summary>
    /// Turns a batch of raw balance notifications into CoinViewModels for one account and source
    /// instrument. The notification only chooses which coins to refresh and supplies their
    /// timestamp; the amounts are read fresh from the exchange.
    /// </summary>
    private async Task<List<CoinViewModel>?> GetCoinUpdatesFromNotificationsAsync(ISWExchange methodSWExchange,
        ExchangeInstrumentKind methodFromInstrument, ExchangeInstrumentKind methodToInstrument,
        IList<SWBalanceNotificationWithTime> notifications)
    {
        // Keyed by base currency. If one coin appears in notifications at times 1 and 4, only the
        // entry from time 4 remains; a later entry with an equal time does not replace the earlier
        // one.
        var coinNamesToBalanceUpdateAndTime =
            new Dictionary<string, SWBalanceDTOWithNotificationTime>();
        // only save the last time any given coin was updated
        foreach (var swBalanceNotification in notifications)
        {
            // Notifications for other API keys are ignored, as are balances of any instrument kind
            // other than the source.
            if (methodSWExchange.SWExchangeInfo.KeyDTO.UniqueId !=
                swBalanceNotification.SWBalanceNotification.ApiKeyUniqueId)
            {
                continue;
            }

            foreach (var swBalance in swBalanceNotification.SWBalanceNotification.AddedOrUpdated)
            {
                if (swBalance.ExchangeInstrumentKind != methodFromInstrument)
                {
                    continue;
                }

                if (coinNamesToBalanceUpdateAndTime.TryGetValue(swBalance.BaseCurrency, out var existing))
                {
                    if (swBalanceNotification.NotificationTime > existing.NotificationTime)
                    {
                        coinNamesToBalanceUpdateAndTime[swBalance.BaseCurrency] =
                            new SWBalanceDTOWithNotificationTime(swBalance,
                                swBalanceNotification.NotificationTime);
                    }
                }
                else
                {
                    coinNamesToBalanceUpdateAndTime.Add(swBalance.BaseCurrency,
                        new SWBalanceDTOWithNotificationTime(swBalance,
                            swBalanceNotification.NotificationTime));
                }
            }
        }


        // only remove old balances for internal transfers where the exchange supports internal transfers
        // basically we want to only remove from the available balance if available balance (on most exchanges)
        // represents the amount for internal transfer, so that actions on the exchange website don't update available balance
        // after the previous rest request had been returned, but before the notification (received by the websocket)
        if (coinNamesToBalanceUpdateAndTime.Keys.Any(coinUpdateName =>
                !_coinSourceCache.Keys.Contains(coinUpdateName)))
        {
            // The supported-transfer list is only fetched when some coin is not yet cached. New
            // coins that this pair cannot transfer are then dropped, while coins that are already
            // cached always stay.
            var supportedInternalTransfers = await methodSWExchange.GetSupportedInternalTransfers();
            var supportedInstrumentTransfer = supportedInternalTransfers.FirstOrDefault(supportedInternalTransfer =>
                supportedInternalTransfer is not null &&
                supportedInternalTransfer.FromExchangeInstrumentKind == methodFromInstrument &&
                supportedInternalTransfer?.ToExchangeInstrumentKind == methodToInstrument);
            // If the exchange does not list this exact from/to pair, the list is empty, so every
            // coin that is not cached yet is dropped.
            var transferableCoins = supportedInstrumentTransfer?.TransferableCoins ?? [];
            foreach (var coinName in coinNamesToBalanceUpdateAndTime.Keys.Where(coinName =>
                         !transferableCoins.Contains(coinName) &&
                         !_coinSourceCache.Items.Select(x => x.Name).Contains(coinName)).ToList())
            {
                coinNamesToBalanceUpdateAndTime.Remove(coinName);
            }
        }

        // get any new coins by coinName
        var coinUpdates =
            new List<CoinViewModel>();
        foreach (var balanceWithTime in coinNamesToBalanceUpdateAndTime.Values)
        {
            // A missing transferable balance counts as 0, and so does a failed conversion to the
            // user currency; a 0 update can still remove a cached coin later.
            var updateAmount = methodSWExchange
                .GetAvailableBalanceForTransfers(methodFromInstrument, balanceWithTime.SWBalanceDTO.BaseCurrency) ??
                               0;
            var userCurrencyAmount = (await _currencyConverter.ConvertCurrency(balanceWithTime.SWBalanceDTO.BaseCurrency,
                    balanceWithTime.SWBalanceDTO.UserCurrency,
                    updateAmount, methodSWExchange.IBob.ExchangeName, methodSWExchange.IBob.ExchangeSite)).ReturnedValue ??
                                    0;
            coinUpdates.Add(new CoinViewModel(balanceWithTime.SWBalanceDTO.BaseCurrency,
                updateAmount,
                balanceWithTime.SWBalanceDTO.UserCurrency,
                userCurrencyAmount, balanceWithTime.NotificationTime));
        }

        // The result is an empty list when no coin qualifies.
        return coinUpdates;
    }


    /// <summary>
    ///     Take the SWBalanceNotification and add it to a subject, later to be processed on a separate thread.
    /// </summary>
    /// <param name="notification"></param>
    /// <returns></returns>
    private async Task UpdateFromSubscription(SWBalanceNotification notification)
    {
        try
        {
            // This only queues the notification; the buffered pipeline built in Init processes it
            // on the main thread.
            var balanceNotification =
                new SWBalanceNotificationWithTime(notification);
            _balanceNotificationSubject.OnNext(balanceNotification);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(UpdateFromSubscription));
        }
    }

    private async Task UpdateInstruments()
    {
        LoadingDialogViewModel? loadingDialogViewModel = null;
        try
        {
            var loadingService = GetService<IOverlayDialogService>();
            if (loadingService != null)
            {
                loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(loadingService);
            }

            // The reset runs before the null check, so an exchange that cannot be used still
            // leaves the selection and coin lists empty.
            await ResetInstruments();
            if (UISWExchange == null)
            {
                await GlobalServices.Logger.Warn("Could not get exchange from Subway for Internal Transfer");
                return;
            }

            // The handler is unsubscribed from the previous exchange before _swExchange changes,
            // so that account's deltas no longer enter the subject.
            _swExchange?.SubscribeToBalanceDeltas(SWSubscribeType.StopNotifications, UpdateFromSubscription, false);
            _swExchange = UISWExchange;
            await UISWExchange.SubscribeToBalanceDeltas(SWSubscribeType.AllNotifications, UpdateFromSubscription, false);
            var supportedInternalTransfers = await _swExchange.GetSupportedInternalTransfers();
            foreach (var supportedInternalTransfer in supportedInternalTransfers)
            {
                // Both sides of every pair go into both lists; AddToInstruments skips kinds that
                // are already present.
                AddToInstruments(supportedInternalTransfer.FromExchangeInstrumentKind);
                AddToInstruments(supportedInternalTransfer.ToExchangeInstrumentKind);
            }

            if (loadingDialogViewModel != null)
            {
                // The dialog is hidden before the pair is chosen, because that choice starts the
                // instrument handlers, which reload coins under their own loading dialog.
                await loadingDialogViewModel.Hide();
                loadingDialogViewModel = null;
            }

            await SetMostSupportedTransfer(supportedInternalTransfers);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(UpdateInstruments));
        }
        finally
        {
            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }

    private async Task ResetInstruments()
    {
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            // The specific coin, source and account are kept through the first reset, so
            // SetMostSupportedTransfer can still honor them on the first exchange load.
            if (_swExchange != null) // if already set, then we are initialized and need to clear
            {
                _specificCoin = null;
                _specificFrom = null;
                _specificSWExchangeUniqueId = null;
            }

            // While this flag is set, HandleNewFromInstrument and HandleNewToInstrument return at
            // once, so the changes below do not reload coins or shuffle the lists.
            _manuallyUpdatingTransferSelection = true;
            _prevFromInstrument = null;
            _prevToInstrument = null;
            // first change to a bogus value to clear selection (for when the UI is already loaded)
            FromInstruments.Add(ExchangeInstrumentKind.None);
            ToInstruments.Add(ExchangeInstrumentKind.None);
            FromInstrument = ExchangeInstrumentKind.None;
            UIFromInstrument = ExchangeInstrumentKind.None;
            ToInstrument = ExchangeInstrumentKind.None;
            UIToInstrument = ExchangeInstrumentKind.None;
            // The lists are cleared only after None has been selected; the inner and UI properties
            // then go to null, which the Where filters in Init ignore.
            FromInstruments.Clear();
            ToInstruments.Clear();
            FromInstrument = null;
            UIFromInstrument = null;
            ToInstrument = null;
            UIToInstrument = null;
            _manuallyUpdatingTransferSelection = false;
            // make sure we clear the coin selection too
            Coin = null;
            // The cache and the bound list are both cleared, so no coin from the previous exchange
            // stays selectable.
            _coinSourceCache.Clear();
            SelectableCoins.Clear();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(ResetInstruments));
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
        }
    }

    /// <summary>
    /// Adds the kind to each list only when absent, so repeated pairs never create duplicate
    /// entries.
    /// </summary>
    private void AddToInstruments(ExchangeInstrumentKind exchangeInstrument)
    {
        if (!FromInstruments.Contains(exchangeInstrument))
        {
            FromInstruments.Add(exchangeInstrument);
        }

        if (!ToInstruments.Contains(exchangeInstrument))
        {
            ToInstruments.Add(exchangeInstrument);
        }
    }

    private async Task SetMostSupportedTransfer(ConcurrentHashSet<SupportedInternalTransfer> supportedInternalTransfers)
    {
        SupportedInternalTransfer? mostSupportedTransfer = null;
        SupportedInternalTransfer? fallbackMostSupportedTransfer = null;
        // first we look for the most supported to and from instruments (based on the coins transferable)
        var noSpecificSelection = _specificFrom == null || _specificCoin == null;
        Func<SupportedInternalTransfer, bool> specificSelectionSupportedTransfer = supportedTransfer =>
            supportedTransfer.FromExchangeInstrumentKind == _specificFrom &&
            supportedTransfer.TransferableCoins?.Contains(_specificCoin) == true;
        // Counts must be strictly greater, so a pair that ties the current best does not replace
        // it, and a pair with zero coins is never chosen.
        var hasMoreSupportedCoins = new Func<SupportedInternalTransfer, bool>(supportedTransfer => (supportedTransfer.TransferableCoins?.Count ?? 0) > (mostSupportedTransfer?.TransferableCoins?.Count ?? 0));
        foreach (var supportedTransfer in supportedInternalTransfers)
        {
            if (!(noSpecificSelection || specificSelectionSupportedTransfer.Invoke(supportedTransfer)))
            {
                continue;
            }

            // Only pairs with API key permissions are considered. For example, if A has 10 coins
            // and a warning and B has 5 coins and no warning, then B is chosen in either
            // enumeration order, because A only ever becomes the fallback.
            if (hasMoreSupportedCoins.Invoke(supportedTransfer) && supportedTransfer.HasApiKeyPermissions)
            // supports more coins, select new item
            {
                fallbackMostSupportedTransfer = supportedTransfer;
                // use the one that has no warnings if possible, otherwise this should only be used for highlighting exchange accounts that have the wrong permission enabled
                if (supportedTransfer.UserWarningMessage == null || supportedTransfer.UserWarningMessage == "")
                {
                    mostSupportedTransfer = supportedTransfer;
                }
            }
        }

        // The fallback is used only when no pair without a warning was found; if neither was
        // found, the instruments stay null.
        mostSupportedTransfer ??= fallbackMostSupportedTransfer;

        if (mostSupportedTransfer != null)
        {
            await _walletTransferSelectionSemaphore.WaitAsync();
            try
            {
                // The UI properties are set while the semaphore is held, so the copy handlers they
                // trigger wait until it is released.
                UIFromInstrument = mostSupportedTransfer.FromExchangeInstrumentKind;
                UIToInstrument = mostSupportedTransfer.ToExchangeInstrumentKind;
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(SetMostSupportedTransfer));
            }
            finally
            {
                _walletTransferSelectionSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// Callers hold the selection semaphore while this runs; the method does not take it itself.
    /// </summary>
    private async Task UpdateCoins()
    {
        // The start time lets finally keep the dialog up for at least
        // _minLoadingDialogTimeSeconds.
        var startTime = DateTime.UtcNow;
        LoadingDialogViewModel? loadingDialogViewModel = null;
        try
        {
            // Everything is cleared first, so an invalid or unsupported pair leaves no coins
            // rather than stale ones.
            ResetTransferAmount();
            Coin = null;
            _coinSourceCache.Clear();
            SelectableCoins.Clear();
            if (FromInstrument != null && ToInstrument != null && _swExchange != null)
            {
                var loadingService = GetService<IOverlayDialogService>();
                if (loadingService != null)
                {
                    loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(loadingService);
                }

                var mostSupportedTransfer =
                    (await _swExchange.GetSupportedInternalTransfers()).FirstOrDefault(supportedInternalTransfer =>
                        supportedInternalTransfer?.FromExchangeInstrumentKind == FromInstrument &&
                        supportedInternalTransfer?.ToExchangeInstrumentKind == ToInstrument);
                if (mostSupportedTransfer != null)
                {
                    // ??= also writes the empty list back into the supported transfer object when
                    // its coin list is null.
                    var transferableCoins = mostSupportedTransfer.TransferableCoins ??= [];
                    var coinWithBalances = _swExchange.GetBalances().Where(swBalanceDTO =>
                        swBalanceDTO.BaseCurrency_Available > 0).Select(swBalanceDTO => swBalanceDTO.BaseCurrency).ToList() ?? throw new NullReferenceException();
                    // The pair's warning is shown first, and a missing-permission message replaces
                    // it.
                    ErrorText = mostSupportedTransfer.UserWarningMessage;
                    if (!mostSupportedTransfer.HasApiKeyPermissions)
                    {
                        ErrorText =
                            "You do not have API key permissions to perform this transfer. Please enable them through the exchange website";
                    }

                    // Only coins that are both transferable and held with a positive available
                    // balance are fetched; for example, transferable {X, Y, Z} and held {Y, W}
                    // fetch only Y.
                    await GetCoinsFromNames(transferableCoins
                        .Intersect(coinWithBalances)
                        .ToList());
                    SetAutoSelectedCoin();
                }
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(UpdateCoins));
        }
        finally
        {
            var endTime = DateTime.UtcNow;
            var timeTakenSeconds = (endTime - startTime).TotalSeconds;
            // if the operation itself takes less than the minimum loading time (dialog is probably still loading) wait for the remainder
            // so the user doesn't see the dialog load and then hide immediately
            if (loadingDialogViewModel != null && timeTakenSeconds < _minLoadingDialogTimeSeconds)
            {
                // For example, with a 1 s minimum and 0.3 s of work, this waits the remaining 0.7
                // s before hiding.
                await Task.Delay(TimeSpan.FromSeconds(_minLoadingDialogTimeSeconds - timeTakenSeconds));
            }

            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }

    private async Task GetCoinsFromNames(List<string> coinNames)
    {
        try
        {
            if (FromInstrument == null || _swExchange == null)
            {
                return;
            }

            // Every coin is fetched at the same time; results are converted into the user's base
            // currency.
            var getCoinTasks = new List<Task<CoinViewModel?>>();
            foreach (var coinName in coinNames)
            {
                getCoinTasks.Add(GetCoinFromName(coinName, _engineSettings.GetUserBaseCurrency(),
                    FromInstrument.Value, _swExchange));
            }

            var getCoins = await Task.WhenAll(getCoinTasks);
            // Null results (negative balances) and zero balances are left out; the Cast is safe
            // because the filter removes null.
            _coinSourceCache.AddOrUpdate(getCoins.Where(coin => coin is { BaseCurrencyAvailable: > 0 }).Cast<CoinViewModel>());
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(GetCoinsFromNames));
        }
    }

    private async Task<CoinViewModel?> GetCoinFromName(string coinName, string userCurrency,
        ExchangeInstrumentKind fromInstrument, ISWExchange exchangeService)
    {
        var transferableAmount =
            exchangeService.GetAvailableBalanceForTransfers(fromInstrument, coinName) ?? 0;
        // A negative balance gives null, while zero still produces a coin, so GetUpdateForCoin can
        // report a coin that was drained to zero.
        if (transferableAmount < 0) return null;
        var userCurrencyAmount =
            (await _currencyConverter.ConvertCurrency(coinName, userCurrency,
                transferableAmount, exchangeService.IBob.ExchangeName, exchangeService.IBob.ExchangeSite)).ReturnedValue ??
            0;
        // The timestamp is taken now, so a buffered notification stamped earlier than this refresh
        // is later rejected by HandleNotifications.
        return new CoinViewModel(coinName, transferableAmount, userCurrency, userCurrencyAmount, DateTime.UtcNow);
    }

    /// <summary>
    /// The whole transfer holds the selection semaphore, so the exchange, instruments and coin
    /// cannot change while the request is in flight.
    /// </summary>
    [RelayCommand]
    public async Task Transfer()
    {
        LoadingDialogViewModel? loadingDialogViewModel = null;
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            TransferStatus = string.Empty;
            TransferErrorMessage = string.Empty;
            // The amount is formatted before validation, so it is already set if the method
            // returns early with an error.
            TransferredAmount = GetFormattedTransferredAmount(TransferAmount);
            if (_swExchange == null)
            {
                TransferErrorMessage = "Could not make internal transfer due to null _swExchange";
                return;
            }

            if (FromInstrument == null || ToInstrument == null)
            {
                TransferErrorMessage = "Could not make internal transfer as to or from instrument info is missing";
                return;
            }

            var reasonTransferIsInvalid = GetReasonTransferIsInvalid();
            if (reasonTransferIsInvalid != null)
            {
                TransferErrorMessage =
                    $"Could not make internal transfer as it is invalid due to:{Environment.NewLine}{reasonTransferIsInvalid}";
                return;
            }

            var loadingService = GetService<IOverlayDialogService>();
            if (loadingService != null)
            {
                loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(loadingService, "Transferring");
            }

            var internalTransfer = new SWInternalTransfer();
            internalTransfer.Amount = TransferAmount!.Value;
            internalTransfer.CurrencySW = Coin!.Name;
            internalTransfer.FromExchangeInstrumentKind = FromInstrument!.Value;
            internalTransfer.ToExchangeInstrumentKind = ToInstrument!.Value;
            TransferredAmount = GetFormattedTransferredAmount(internalTransfer.Amount);
            // The refresh below runs whether or not the transfer succeeded, so the displayed
            // balance reflects what the exchange reports afterward.
            var transferFeedback = await _swExchange.InternalTransfer(internalTransfer);
            var retrievedCoinUpdate = await GetUpdateForCoin(); // basically we want to make sure the time we get the balance from verifies the Coin's timestamp is updated correctly (and to avoid disappearing)
            if (retrievedCoinUpdate != null)
            {
                _coinSourceCache.AddOrUpdate(retrievedCoinUpdate);
                Coin = null;
                Coin = retrievedCoinUpdate;
            }

            if (transferFeedback.Success)
            {
                TransferStatus = "Transfer Successful";
            }
            else
            {
                TransferStatus = "Transfer Failed";
                // The specific error message is preferred, and DisplayString is used when it is
                // empty.
                if (!string.IsNullOrEmpty(transferFeedback.ErrorMessage))
                {
                    TransferErrorMessage = transferFeedback.ErrorMessage;
                }
                else
                {
                    TransferErrorMessage = transferFeedback.DisplayString;
                }
                await GlobalServices.Logger.Warn($"Internal Transfer for account {_swExchange.SWExchangeInfo.KeyDTO.AccountName} of {internalTransfer.CurrencySW} from {internalTransfer.FromExchangeInstrumentKind} to {internalTransfer.ToExchangeInstrumentKind} Failed ");
            }
        }
        catch (Exception e)
        {
            // If an exception comes after a status was already set, that status is kept and only
            // the log gets the exception.
            if (string.IsNullOrWhiteSpace(TransferStatus))
            {
                TransferStatus = "Unknown Transfer Status";
                if (string.IsNullOrEmpty(TransferErrorMessage))
                {
                    TransferErrorMessage =
                        "Encountered exception when attempting Internal Transfer. Please see feedback for more info.";
                }
            }
            await GlobalServices.Logger.Error(e, nameof(Transfer));
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
            // The view leaves the main transfer page on every path, including the early returns
            // from validation failures.
            OnMainTransferPage = false;
            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }

    private async Task<CoinViewModel?> GetUpdateForCoin()
    {
        if (Coin == null || FromInstrument == null || _swExchange == null)
        {
            return null;
        }
        // The coin's own user currency is used when it has one, and the engine's base currency
        // otherwise.
        return await GetCoinFromName(Coin.Name, Coin.UserCurrency ?? _engineSettings.GetUserBaseCurrency(), FromInstrument.Value, _swExchange);
    }

    [RelayCommand]
    private async Task Swap()
    {
        // The flag is set before waiting on the semaphore, so handlers triggered by the swap skip
        // their list changes and reload.
        _manuallyUpdatingTransferSelection = true;
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            if (FromInstrument==null||ToInstrument==null)
            {
                return;
            }
            // Each value is first added to the opposite list, so the swapped selections are
            // already items there when they are assigned.
            FromInstruments.Add(ToInstrument);
            ToInstruments.Add(FromInstrument);
            // we use hidden versions of To & From to avoid triggering rules engine and other notifications (since we only set other values from inside here)
            (FromInstrument, ToInstrument) = (ToInstrument, FromInstrument);
            (UIFromInstrument, UIToInstrument) = (UIToInstrument, UIFromInstrument);
            // The previous values are updated to the swapped pair, so a later manual change puts
            // back the correct entries.
            _prevFromInstrument = FromInstrument;
            _prevToInstrument = ToInstrument;
            // Keeps each list free of the other side's selection. With From=A and To=B, the From
            // list {A, C} and the To list {B, C} become From {C, B} and To {C, A}.
            FromInstruments.Remove(ToInstrument);
            ToInstruments.Remove(FromInstrument);
            await UpdateCoins();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(Swap));
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
            _manuallyUpdatingTransferSelection = false;
        }
    }

    /// <summary>
    /// The copy waits on the semaphore, so a UI change made during a reset, swap, merge or transfer
    /// takes effect only after that finishes.
    /// </summary>
    private async Task HandleNewUIFromInstrument()
    {
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            FromInstrument = UIFromInstrument;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(HandleNewUIFromInstrument));
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
        }
    }

    private async Task HandleNewFromInstrument()
    {
        try
        {
            // During a reset or swap this returns at once, since those paths manage the lists and
            // reload coins themselves.
            if (FromInstrument == null || _manuallyUpdatingTransferSelection)
            {
                return;
            }
            // The new source leaves the destination list and the old source returns to it. For
            // example, changing From from A to C removes C from the To list and adds A back.
            ToInstruments.Remove(FromInstrument);
            if (_prevFromInstrument != null)
            {
                ToInstruments.Add(_prevFromInstrument.Value);
            }
            _prevFromInstrument = FromInstrument;
            // The list changes above run before the semaphore is taken; only the coin reload is
            // serialized.
            await _walletTransferSelectionSemaphore.WaitAsync();
            try
            {
                await UpdateCoins();
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(HandleNewFromInstrument));
            }
            finally
            {
                _walletTransferSelectionSemaphore.Release();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(HandleNewFromInstrument));
        }
    }
    
    private async Task HandleNewUIToInstrument()
    {
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            ToInstrument = UIToInstrument;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(HandleNewUIToInstrument));
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
        }
    }

    private async Task HandleNewToInstrument()
    {
        try
        {
            if (ToInstrument == null || _manuallyUpdatingTransferSelection)
            {
                return;
            }
            // This mirrors the source handler: the new destination leaves the source list and the
            // previous destination returns to it.
            FromInstruments.Remove(ToInstrument);
            if (_prevToInstrument != null)
            {
                FromInstruments.Add(_prevToInstrument.Value);
            }
            _prevToInstrument = ToInstrument;
            await _walletTransferSelectionSemaphore.WaitAsync();
            try
            {
                await UpdateCoins();
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(HandleNewToInstrument));
            }
            finally
            {
                _walletTransferSelectionSemaphore.Release();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(HandleNewToInstrument));
        }
    }

    /// <summary>
    /// Stops this exchange's balance deltas and the load-progress subscription, cancels the dialog
    /// source, and disposes the caches and the buffered pipeline.
    /// </summary>
    public override void Dispose()
    {
        _swExchange?.SubscribeToBalanceDeltas(SWSubscribeType.StopNotifications, UpdateFromSubscription, false);
        _endDialogSource?.Cancel();
        _endDialogSource?.Dispose();
        _coinSourceCache.Dispose();
        _swExchangeSourceCache.Dispose();
        _balanceNotificationDisposable?.Dispose();
        _subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.StopNotifications,
            HandleSWExchangeLoadProgressUpdate);
    }

    #endregion
}

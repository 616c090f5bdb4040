/*
 * Lets the user move a coin balance between an exchange key's main account and its sub-accounts.
 * It builds From and To menus from the exchange's supported transfers and lists only coins that
 * can move along the chosen pair. Init, queued from the constructor, loads eligible exchange keys
 * and wires reactive subscriptions that drive everything else. A new UISWExchange rebuilds the
 * accounts and auto-picks the transfer with the most coins, and a new From or To selection prunes
 * the menus and reloads coins. Balance deltas for the active key are queued, buffered into
 * three-second batches and merged into the coin cache. Coin reloads, notification merges,
 * programmatic selection and the transfer itself wait on _walletTransferSelectionSemaphore, and
 * _manuallyUpdatingTransferSelection makes the selection handlers stand aside while code sets both
 * sides itself.
 */
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ConcurrentCollections;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.Common;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers;

public partial class SubAccountTransferViewModel : TransferViewModelBase
{
    /// <summary>
    /// Account name that marks the main account: an account whose name equals it gets IsMainAccount
    /// set, and the menu code looks it up by this key in both dictionaries.
    /// </summary>
    private const string _mainAccountName = "Main Account";
    
    /// <summary>
    /// Last From and To selections, read and written only in the sub-to-sub paths, to put the
    /// previously hidden menu entry back when the selection moves on.
    /// </summary>
    private SubAccountTransferSelection? _prevFromAccount;
    private SubAccountTransferSelection? _prevToAccount;
    /// <summary>
    /// Recomputed from ExchangeAllowsSubToSubTransfers on each exchange change and cleared by
    /// ResetAccounts; when false, the menus force one side to be the main account and the other a
    /// sub-account.
    /// </summary>
    private bool _allowsSubToSubTransfers;
    
    /// <summary>
    /// Assigning either property fires the WhenAnyValue handlers set up in Init, which ignore null
    /// values.
    /// </summary>
    [ObservableProperty] public partial SubAccountTransferSelection? ToAccount { get; set; }
    [ObservableProperty] public partial SubAccountTransferSelection? FromAccount { get; set; }
    
    /// <summary>
    /// Per-side lookup by account name holding that side's selection object and its top-level menu
    /// item, so the menu code can remove and re-add an account's entry; ResetAccounts replaces it
    /// with a new dictionary.
    /// </summary>
    private Dictionary<string, MenuItemTransferSelection> _fromAccountDict = new();
    
    private Dictionary<string, MenuItemTransferSelection> _toAccountDict = new();
    
    /// <summary>
    /// Top-level menu entries, one per account, each holding one child item per instrument kind
    /// that runs the matching Select...Instrument command.
    /// </summary>
    public ObservableCollection<MenuItemViewModel> FromMenu { get; } = [];
    public ObservableCollection<MenuItemViewModel> ToMenu { get; } = [];

    #region (==========[ Constructor ])==========
    public SubAccountTransferViewModel(ITheCurrencyConverter currencyConverter)
        : base(currencyConverter)
    {
        Title = "Sub-Account Transfer";
        AccountInfoMessage = $"Only loaded accounts that permit {Title}s are displayed";

        // Init is queued on the UI scheduler rather than awaited, so the constructor returns
        // before any exchange is loaded and _initComplete stays false until Init ends.
        RxApp.MainThreadScheduler.Schedule(async () => await Init()); // doing this way to make it async
    }
    
    /// <summary>
    /// Shows a loading overlay, registers for exchange load progress, checks every already loaded
    /// exchange in parallel, wires the reactive pipelines, then picks the starting exchange. Any
    /// exception cancels _endDialogSource and is logged, and the finally block hides the overlay if
    /// it was not already hidden.
    /// </summary>
    private async Task Init()
    {
        LoadingDialogViewModel? loadingDialogViewModel = null;
        try
        {
            // Awaits WaitForOverlayDialog to get the dialog service the loading overlay is shown
            // on.
            loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(await WaitForOverlayDialog());
            
            _subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Post, HandleSWExchangeLoadProgressUpdate);
            
            List<ISWExchange> loadedSWExchanges = _subway.GetLoadedSWExchanges();
            List<Task> tasks = [];
            // Each SetKeysInfo call catches and logs its own exceptions, so WhenAll here completes
            // even when one exchange fails.
            loadedSWExchanges.ForEach(exchange => tasks.Add(SetKeysInfo(exchange)));
            await Task.WhenAll(tasks);

            // Set up a subscription for any new SWExchanges using our subscription service
            this.WhenAnyValue(subAccountTransferViewModel => subAccountTransferViewModel.UISWExchange)
                .Where(iSWExchange => iSWExchange != null)
                .Do(async iSWExchange => await UpdateAccounts())
                .Subscribe();
            // Null values are filtered out, so clearing FromAccount or ToAccount in ResetAccounts
            // or the select commands never triggers a menu update or coin reload; on each non-null
            // assignment the async handler starts without the setter waiting for it.
            this.WhenAnyValue(subAccountTransferViewModel => subAccountTransferViewModel.FromAccount)
                .Where(FromAccount => FromAccount != null)
                .Do(async FromAccount => await HandleNewFromAccount())
                .Subscribe();
            this.WhenAnyValue(subAccountTransferViewModel => subAccountTransferViewModel.ToAccount)
                .Where(ToAccount => ToAccount != null)
                .Do(async ToAccount => await HandleNewToAccount())
                .Subscribe();

            // Setup the coin search filters and futures options search filters
            var coinSearchFilter = this.WhenAnyValue(subAccountTransferViewModel => subAccountTransferViewModel.CoinSearchText)
                .Select(filter => new Func<CoinViewModel, bool>(coin => DoesCoinMatchSearch(coin)));
            // The filter predicate is rebuilt whenever CoinSearchText changes, which makes
            // DynamicData run DoesCoinMatchSearch over the cached coins again; matches are kept in
            // SelectableCoins, sorted by _coinComparer.
            _coinSourceCache.Connect()
                .Filter(coinSearchFilter)
                .SortAndBind(SelectableCoins, _coinComparer)
                .Subscribe();
            // Exchange keys that SetKeysInfo admits show up in Keys, sorted by
            // _swExchangeComparer.
            _swExchangeSourceCache.Connect()
                .SortAndBind(Keys, _swExchangeComparer)
                .Subscribe();
            
            // Set up our balance notification queue that we will take from on a loop with a concurrent dictionary to attempt to prevent waterfalls and minimize excessive #s of UI updates
            _balanceNotificationDisposable = _balanceNotificationSubject
                .Buffer(TimeSpan.FromSeconds(3))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(async notifications => await HandleNotifications(notifications))
                .Subscribe();

            // Hide loading, API requests should be done to get account/api key info
            if (loadingDialogViewModel != null)
            {
                // Hidden here and set to null so the finally block does not hide it a second time;
                // SetInitialSWExchange below runs without the overlay.
                await loadingDialogViewModel.Hide();
                loadingDialogViewModel = null;
            }
            
            // Called after the pipelines above are wired, so any exchange it selects is handled by
            // them.
            SetInitialSWExchange();

            // Once this is set, SetKeysInfo chooses a starting exchange itself when an eligible
            // exchange arrives and none is selected yet.
            _initComplete = true;
        }
        catch (Exception e)
        {
            // Cancels _endDialogSource before logging, the same step Dispose takes.
            _endDialogSource?.Cancel();
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }
    
    /// <summary>
    /// Admits an exchange into Keys only when it is fully loaded, its status is exactly
    /// KeysInfoLoaded and it reports support for account transfers. A key already present, matched
    /// by KeyDTO.UniqueId, is not added again, which also keeps the Add into _supportedSWExchanges
    /// from receiving a duplicate id. Errors are logged, not thrown.
    /// </summary>
    protected override async Task SetKeysInfo(ISWExchange exchange)
    {
        try
        {
            if (!exchange.SWExchangeInfo.IsFullyLoadedAndReady || exchange.SWExchangeInfo.LoadingStatus != SWExchangeLoadingStatus.KeysInfoLoaded)
            {
                return;
            }
            if (!await exchange.SupportsAccountTransfers())
            {
                return;
            }
            
            string keyID = exchange.SWExchangeInfo.KeyDTO.UniqueId;
            if (!_swExchangeSourceCache.Items.Any(key => key.SWExchangeInfo.KeyDTO.UniqueId == keyID))
            {
                _swExchangeSourceCache.AddOrUpdate(exchange);
                _supportedSWExchanges.Add(keyID, exchange);
            }

            // Before Init completes, Init itself chooses the starting exchange; afterwards, the
            // first eligible exchange to arrive while none is selected triggers the choice here.
            if (_swExchange == null && _initComplete)
            {
                SetInitialSWExchange();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }
    #endregion (==========[ Constructor ])==========
    
    #region (==========[ Balance Delta Notification ])==========
    /// <summary>
    /// Receives each three-second batch from the buffered notification subject on the UI scheduler.
    /// A batch can be empty; then no coin updates come back and the method returns early. Otherwise
    /// it merges the newest balance per coin into the coin cache, drops coins whose balance reached
    /// zero and refreshes Coin if it was updated.
    /// </summary>
    private async Task HandleNotifications(IList<SWBalanceNotificationWithTime> notifications)
    {
        try
        {
            // The exchange and both selections are captured before the awaits below, so the
            // results can be checked against the live selection once the semaphore is held.
            ISWExchange? swExchange = _swExchange;
            SubAccountTransferSelection? fromAccount = FromAccount;
            SubAccountTransferSelection? toAccount = ToAccount;
            // Without an instrument chosen on both sides there is no transfer pair to read
            // balances for, so the batch is dropped.
            if (swExchange == null || fromAccount?.SelectedInstrumentKind == null || toAccount?.SelectedInstrumentKind == null)
            {
                return;
            }

            List<CoinViewModel>? coinUpdates = await GetCoinUpdatesFromNotificationsAsync(methodSWExchange: swExchange, methodFromAccount: fromAccount, methodToAccount: toAccount, notifications: notifications);
            if (coinUpdates == null || coinUpdates.Count == 0)
            {
                return;
            }
            
            // Taken only after the balance reads above, so those slow calls do not hold up
            // selection changes; the captured values are checked again right after.
            await _walletTransferSelectionSemaphore.WaitAsync();
            try
            {
                try
                {
                    // If the user switched exchange or either account while the balances were
                    // being read, the computed amounts belong to the old pair and are discarded.
                    if (FromAccount != fromAccount ||
                        ToAccount != toAccount ||
                        _swExchange != swExchange)
                    {
                        return;
                    }

                    // Add coin data updates if valid
                    List<CoinViewModel> validCoinUpdates = [];
                    foreach (CoinViewModel? coinUpdate in coinUpdates)
                    {
                        // An update is skipped when the cache already holds the same coin with a
                        // newer Timestamp, so a delayed notification cannot overwrite a fresher
                        // balance, such as one read by UpdateCoins or after a transfer.
                        if (!_coinSourceCache.Items.Any(coin => coin.Name == coinUpdate.Name && coin.Timestamp > coinUpdate.Timestamp))
                        {
                            validCoinUpdates.Add(coinUpdate);
                        }
                    }
                    // Coins with a positive balance, and the currently selected Coin, are updated
                    // in place or added; every other coin in the batch is removed, so a coin whose
                    // balance drops to zero leaves the list unless it is the selected one.
                    _coinSourceCache.Edit(innerCache =>
                    {
                        // Add/Update
                        foreach (CoinViewModel coinDataWithBalanceNotification in validCoinUpdates.Where(x => x == Coin || x.BaseCurrencyAvailable > 0))
                        {
                            DynamicData.Kernel.Optional<CoinViewModel> optionalCoin = innerCache.Lookup(coinDataWithBalanceNotification.Name);
                            if (optionalCoin.HasValue)
                            {
                                optionalCoin.Value.Update(coinDataWithBalanceNotification);
                            }
                            else
                            {
                                innerCache.AddOrUpdate(coinDataWithBalanceNotification);
                            }
                        }

                        // Remove
                        innerCache.Remove(validCoinUpdates.Where(x => x != Coin && x.BaseCurrencyAvailable <= 0));
                    });

                    // Update the current coin if need be
                    if (validCoinUpdates.Any(coin => coin.Name == Coin?.Name) && validCoinUpdates.First(coin => coin.Name == Coin?.Name) is var coinDataUpdate)
                    {
                        // Clearing to null first means the assignment always counts as a change
                        // for Coin's observers, even when the new value compares equal to the old
                        // one.
                        Coin = null;
                        Coin = coinDataUpdate;
                    }
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error(e);
                }
            }
            finally
            {
                // Finally, release our semaphore
                _walletTransferSelectionSemaphore.Release();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }
    
    /// <summary>
    /// Reduces a batch to one CoinViewModel per base currency for the given exchange key and From
    /// instrument, keeping the entry from the newest notification. The amount is not taken from the
    /// notification: it is read again from the exchange through the main-account or sub-account
    /// path, then converted into the balance's user currency.
    /// </summary>
    private async Task<List<CoinViewModel>?> GetCoinUpdatesFromNotificationsAsync(ISWExchange methodSWExchange, SubAccountTransferSelection methodFromAccount, SubAccountTransferSelection methodToAccount, IList<SWBalanceNotificationWithTime> notifications)
    {
        Dictionary<string, SWBalanceDTOWithNotificationTime> coinNamesToBalanceUpdateAndTime = new();
        foreach (SWBalanceNotificationWithTime notificationWithTime in notifications)
        {
            // Notifications from other API keys are skipped.
            if (methodSWExchange.SWExchangeInfo.KeyDTO.UniqueId != notificationWithTime.SWBalanceNotification.ApiKeyUniqueId)
            {
                continue;
            }

            foreach (SWBalanceDTO balance in notificationWithTime.SWBalanceNotification.AddedOrUpdated)
            {
                ExchangeInstrumentKind? exchangeInstrumentKind = balance.ExchangeInstrumentKind;
                // Only balances for the From side's instrument kind matter, because the listed
                // amounts are what can be sent from there.
                if (exchangeInstrumentKind != methodFromAccount.SelectedInstrumentKind)
                {
                    continue;
                }

                // Get our coin update
                if (coinNamesToBalanceUpdateAndTime.TryGetValue(balance.BaseCurrency, out SWBalanceDTOWithNotificationTime? balanceWithTime))
                {
                    // Only a strictly newer time replaces the kept entry. Example: BTC updates at
                    // t=1 s and t=3 s keep the t=3 s entry, and with two equal times the one seen
                    // first stays.
                    if (notificationWithTime.NotificationTime > balanceWithTime.NotificationTime)
                    {
                        // if our new balance notification is newer, use that
                        coinNamesToBalanceUpdateAndTime[balance.BaseCurrency] = new SWBalanceDTOWithNotificationTime(balance, notificationWithTime.NotificationTime);
                    }
                }
                else
                {
                    coinNamesToBalanceUpdateAndTime.Add(balance.BaseCurrency, new SWBalanceDTOWithNotificationTime(balance, notificationWithTime.NotificationTime));
                }
            }
        }

        // If any of our new update coins aren't supported, make the check
        if (coinNamesToBalanceUpdateAndTime.Keys.Any(coinUpdateName => !_coinSourceCache.Keys.Contains(coinUpdateName)))
        {
            // Fetched only when the batch names a coin not yet in the cache, to learn whether that
            // coin can move along the selected pair.
            ConcurrentHashSet<SupportedAccountTransfer>? subAccountTransferAccounts = await methodSWExchange.GetSupportedAccountTransfers();
            List<string> transferableCoins = subAccountTransferAccounts?.FirstOrDefault(supportedAccountTransfer => supportedAccountTransfer?.FromAccountName == methodFromAccount.AccountName &&
                                                  supportedAccountTransfer?.FromExchangeInstrumentKind == methodFromAccount.SelectedInstrumentKind &&
                                                  supportedAccountTransfer?.ToAccountName == methodToAccount.AccountName &&
                                                  supportedAccountTransfer?.ToExchangeInstrumentKind == methodToAccount.SelectedInstrumentKind)?.TransferableCoins ?? [];
            // A coin is dropped only if it is neither transferable on the exact From/To
            // account-and-instrument pair nor already cached; when no supported transfer matches,
            // the list is empty and every uncached coin is dropped. ToList copies the names before
            // the dictionary they come from is changed.
            foreach (string? coinName in coinNamesToBalanceUpdateAndTime.Keys.Where(coinName => !transferableCoins.Contains(coinName) && !_coinSourceCache.Items.Select(x => x.Name).Contains(coinName)).ToList())
            {
                coinNamesToBalanceUpdateAndTime.Remove(coinName);
            }
        }
        
        // now, convert to update coins
        List<CoinViewModel> coinUpdates = [];
        foreach (SWBalanceDTOWithNotificationTime balanceWithTime in coinNamesToBalanceUpdateAndTime.Values)
        {
            decimal updateAmount;

            // A missing balance is treated as 0, which still yields an update; HandleNotifications
            // then removes such a coin unless it is selected.
            if (methodFromAccount.IsMainAccount)
            {
                updateAmount = methodSWExchange.GetAvailableBalanceForTransfers(methodFromAccount.SelectedInstrumentKind, balanceWithTime.SWBalanceDTO.BaseCurrency) ?? 0;
            }
            else
            {
                updateAmount = await methodSWExchange.GetAvailableSubAccountBalanceForTransfer(methodFromAccount.AccountName, methodFromAccount.SelectedInstrumentKind, balanceWithTime.SWBalanceDTO.BaseCurrency) ?? 0;
            }

            // Converts into the balance's UserCurrency; a null ReturnedValue becomes 0.
            decimal updateAmountInUSD = (await _currencyConverter.ConvertCurrency(balanceWithTime.SWBalanceDTO.BaseCurrency, balanceWithTime.SWBalanceDTO.UserCurrency, updateAmount, methodSWExchange.IBob.ExchangeName, methodSWExchange.IBob.ExchangeSite)).ReturnedValue ?? 0;
            coinUpdates.Add(new CoinViewModel(balanceWithTime.SWBalanceDTO.BaseCurrency, updateAmount, balanceWithTime.SWBalanceDTO.UserCurrency, updateAmountInUSD, balanceWithTime.NotificationTime));
        }
        
        return coinUpdates;
    }
    #endregion (==========[ Balance Delta Notification ])==========
    
    #region (==========[ Account Management ])==========
    /// <summary>
    /// Handler passed to SubscribeToBalanceDeltas; it only stamps and queues the notification, so
    /// the caller is not held up by the UI merge.
    /// </summary>
    private async Task UpdateFromSubscription(SWBalanceNotification notification)
    {
        try
        {
            // We will just queue the notification. The balance notification subject event handler will queue processing the
            // notifications, so we are not waiting on it.
            SWBalanceNotificationWithTime notificationWithTime = new (notification);
            _balanceNotificationSubject.OnNext(notificationWithTime);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }
    
    /// <summary>
    /// Runs on each non-null UISWExchange change. It clears all account and coin state, moves the
    /// balance-delta registration to the new exchange and turns its supported transfers into one
    /// selection per account name. It then builds the menus and auto-selects a transfer. The
    /// overlay is hidden before SetMostSupportedTransfer, which shows its own overlay through
    /// UpdateCoins.
    /// </summary>
    private async Task UpdateAccounts()
    {
        LoadingDialogViewModel? loadingDialogViewModel = null;
        try
        {
            IOverlayDialogService? overlayDialogService = GetService<IOverlayDialogService>();
            if (overlayDialogService != null)
            {
                loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(overlayDialogService);
            }

            // Reset runs first and holds the semaphore, so no notification merge or coin reload
            // works on the old exchange's accounts while they are being replaced.
            await ResetAccounts();

            if (UISWExchange == null)
            {
                await GlobalServices.Logger.Warn("Could not get exchange from Subway for Sub-Account Transfer");
                return;
            }

            // The previous exchange's handler is passed SWSubscribeType.Pre before the new
            // exchange's Post registration, the same pairing Dispose uses.
            _swExchange?.SubscribeToBalanceDeltas(SWSubscribeType.Pre, UpdateFromSubscription, false);
            _swExchange = UISWExchange;
            await _swExchange.SubscribeToBalanceDeltas(SWSubscribeType.Post, UpdateFromSubscription, includeSnapshot: false);

            _allowsSubToSubTransfers = ExchangeAllowsSubToSubTransfers();
            
            ConcurrentHashSet<SupportedAccountTransfer> supportedTransfers = await _swExchange.GetSupportedAccountTransfers();

            List<SubAccountTransferSelection> accounts = [];
            // Every supported transfer contributes both its From and its To account; an account
            // gets one selection whose Instruments is the union over both roles. Example:
            // Main/Spot to SubA/Spot and SubA/Futures to Main/Spot give Main with {Spot} and SubA
            // with {Spot, Futures}.
            foreach (SupportedAccountTransfer supportedTransfer in supportedTransfers)
            {
                // A null TransferableCoins is replaced with an empty list, so the later Count and
                // Contains calls on it do not fail.
                supportedTransfer.TransferableCoins ??= [];
                
                // Setup from
                var fromAccount = accounts.FirstOrDefault(transferSelection => transferSelection?.AccountName == supportedTransfer.FromAccountName);
                if (fromAccount == null)
                {
                    // IsMainAccount is decided purely by name equality with _mainAccountName.
                    fromAccount = new SubAccountTransferSelection(supportedTransfer.FromAccountName, supportedTransfer.FromAccountName == _mainAccountName);
                    accounts.Add(fromAccount);
                }
                if (!fromAccount.Instruments.Contains(supportedTransfer.FromExchangeInstrumentKind))
                {
                    fromAccount.Instruments.Add(supportedTransfer.FromExchangeInstrumentKind);
                }
                
                // Setup to
                var toAccount = accounts.FirstOrDefault(transferSelection => transferSelection?.AccountName == supportedTransfer.ToAccountName);
                if (toAccount == null)
                {
                    toAccount = new SubAccountTransferSelection(supportedTransfer.ToAccountName, supportedTransfer.ToAccountName == _mainAccountName);
                    accounts.Add(toAccount);
                }
                if (!toAccount.Instruments.Contains(supportedTransfer.ToExchangeInstrumentKind))
                {
                    toAccount.Instruments.Add(supportedTransfer.ToExchangeInstrumentKind);
                }
            }
            // Accounts keep the order in which they were first met while enumerating the supported
            // transfer set, and the menus show them in that order.
            accounts.ForEach(account => AddToAccounts(account));
            
            // Hide loading, we are moving off API reliant methods
            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
                loadingDialogViewModel = null;
            }
            
            // Called after the menus and dictionaries exist, since it indexes _fromAccountDict and
            // _toAccountDict by account name.
            await SetMostSupportedTransfer(supportedTransfers);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }

    /// <summary>
    /// Adds an account to each side once, keyed by name; a name already present on a side is
    /// ignored. Each side gets its own SubAccountTransferSelection built from the given one, so
    /// choosing an instrument on the From side does not set SelectedInstrumentKind on the To side.
    /// </summary>
    private void AddToAccounts(SubAccountTransferSelection transferSelection)
    {
        // add from
        if (!_fromAccountDict.ContainsKey(transferSelection.AccountName))
        {
            SubAccountTransferSelection newFromTransfer = new SubAccountTransferSelection(transferSelection);

            List<IMenuItemViewModel> menuItems = [];
            foreach (ExchangeInstrumentKind instrument in newFromTransfer.Instruments)
            {
                // Each instrument item carries the account name and instrument as its command
                // parameter, which the select command uses to find the selection in the
                // dictionary.
                menuItems.Add(new MenuItemViewModel
                {
                    Header = instrument,
                    Command = SelectFromAccountInstrumentCommand,
                    CommandParameter = new AccountInstrumentSelection(instrument, newFromTransfer.AccountName)
                });
            }
            MenuItemViewModel fromMenuItem = new MenuItemViewModel
            {
                Header = newFromTransfer.AccountName,
                MenuItems = menuItems
            };
            
            FromMenu.Add(fromMenuItem);
            _fromAccountDict.Add(newFromTransfer.AccountName, new MenuItemTransferSelection(newFromTransfer, fromMenuItem));
        }
        
        // add to
        if (!_toAccountDict.ContainsKey(transferSelection.AccountName))
        {
            SubAccountTransferSelection newToTransfer = new SubAccountTransferSelection(transferSelection);

            List<IMenuItemViewModel> menuItems = [];
            foreach (ExchangeInstrumentKind instrument in newToTransfer.Instruments)
            {
                menuItems.Add(new MenuItemViewModel
                {
                    Header = instrument,
                    Command = SelectToAccountInstrumentCommand,
                    CommandParameter = new AccountInstrumentSelection(instrument, newToTransfer.AccountName)
                });
            }
            
            {
                MenuItemViewModel toMenuItem = new MenuItemViewModel
                {
                    Header = transferSelection.AccountName,
                    MenuItems = menuItems
                };
                
                ToMenu.Add(toMenuItem);
                _toAccountDict.Add(newToTransfer.AccountName, new MenuItemTransferSelection(newToTransfer, toMenuItem));
            }
            
        }
    }

    /// <summary>
    /// Clears the selections, menus, sub-to-sub flag, error text and all coin data while holding
    /// the semaphore.
    /// </summary>
    private async Task ResetAccounts()
    {
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            // The _specificCoin and _specificFrom hints survive only the first load, when no
            // exchange has been set yet, so SetMostSupportedTransfer can still use them; any later
            // exchange change discards them. _specificSWExchangeUniqueId is cleared either way.
            if (_swExchange != null)
            {
                _specificCoin = null;
                _specificFrom = null;
                _specificSWExchangeUniqueId = null;
            }
            _specificSWExchangeUniqueId = null;
            ErrorText = null;
            // These null assignments are ignored by the WhenAnyValue handlers, which filter out
            // null.
            FromAccount = null;
            _prevFromAccount = null;
            ToAccount = null;
            _prevToAccount = null;
            _fromAccountDict = new();
            _toAccountDict = new();
            FromMenu.Clear();
            ToMenu.Clear();
            _allowsSubToSubTransfers = false;

            // Clear out our coin data
            Coin = null;
            _coinSourceCache.Clear();
            SelectableCoins.Clear();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Returns false, so _allowsSubToSubTransfers is false after every exchange change and only the
    /// main-to-sub and sub-to-main menu paths run.
    /// </summary>
    private bool ExchangeAllowsSubToSubTransfers()
    {
        return false;
    }

    /// <summary>
    /// Chooses a starting transfer pair, applies it to both sides, prunes the menus to match and
    /// loads the coins. Throws if no exchange is set, which UpdateAccounts catches and logs.
    /// </summary>
    private async Task SetMostSupportedTransfer(ConcurrentHashSet<SupportedAccountTransfer> subAccountTransferAccounts)
    {
        if (_swExchange == null)
        {
            throw new Exception("exchangeService was null when trying to set SubAccountTransferViewModel most supported transfer.");
        }
        
        SupportedAccountTransfer? mostSupportedTransfer = null;
        SupportedAccountTransfer? optionalMostSupportedTransfer = null;
        
        // A key that is itself the main account only starts from Main Account; any other key only
        // starts from a sub-account.
        Func<string, bool> keysMatchingFrom = _swExchange.SWExchangeInfo.IsMainAccount ? (accountName => accountName == _mainAccountName) : (accountName => accountName != _mainAccountName);

        // The specific filter applies only when both _specificFrom and _specificCoin are set; it
        // then keeps transfers from that instrument kind that list that coin.
        bool specificSearchNotNeeded = !_specificFrom.HasValue || _specificCoin == null;
        var specificTransfer = new Func<SupportedAccountTransfer, bool>(supportedTransfer => supportedTransfer.FromExchangeInstrumentKind == _specificFrom && (supportedTransfer.TransferableCoins?.Contains(_specificCoin) ?? false));
        
        // Compares against mostSupportedTransfer, the best pick without a warning, not against
        // optionalMostSupportedTransfer.
        var closestToMostSupportedTransfer = new Func<SupportedAccountTransfer, bool>(supportedTransfer => supportedTransfer.TransferableCoins.Count >= (mostSupportedTransfer?.TransferableCoins.Count ?? 0));
        
        // Example with A (5 coins, no warning), B (7 coins, warning) and C (6 coins, no warning)
        // visited in that order: A passes 5 >= 0 and becomes both picks; B passes 7 >= 5 but only
        // becomes the optional pick; C passes 6 >= 5 and becomes the pick. C wins. A warned
        // transfer is used only when no unwarned one passes, and ties go to the later one, so the
        // result can depend on the set's enumeration order.
        foreach (SupportedAccountTransfer supportedAccountTransfer in subAccountTransferAccounts)
        {
            if (!keysMatchingFrom(supportedAccountTransfer.FromAccountName))
            {
                continue;
            }

            if (!specificSearchNotNeeded && !specificTransfer(supportedAccountTransfer))
            {
                continue;
            }

            if (!closestToMostSupportedTransfer(supportedAccountTransfer))
            {
                continue;
            }
            
            // If we don't hae API key permissions, don't auto set it
            if (!supportedAccountTransfer.HasApiKeyPermissions)
            {
                continue;
            }

            optionalMostSupportedTransfer = supportedAccountTransfer;
            if (string.IsNullOrEmpty(supportedAccountTransfer.UserWarningMessage))
            {
                mostSupportedTransfer = supportedAccountTransfer;
            }
        }
        if (mostSupportedTransfer == null)
        {
            mostSupportedTransfer = optionalMostSupportedTransfer;
        }
        
        if (mostSupportedTransfer != null)
        {
            // Set from
            await _walletTransferSelectionSemaphore.WaitAsync();
            // With the flag set, the WhenAnyValue handlers return at once for the two assignments
            // below instead of pruning menus and waiting on the semaphore held here.
            _manuallyUpdatingTransferSelection = true;
            try
            {
                // Set from
                FromAccount = _fromAccountDict[mostSupportedTransfer.FromAccountName].TransferSelection;
                FromAccount.SelectedInstrumentKind = mostSupportedTransfer.FromExchangeInstrumentKind;
                FromAccount.UpdateDisplayMessage();

                // Set to
                ToAccount = _toAccountDict[mostSupportedTransfer.ToAccountName].TransferSelection;
                ToAccount.SelectedInstrumentKind = mostSupportedTransfer.ToExchangeInstrumentKind;
                ToAccount.UpdateDisplayMessage();

                // Remove from the menus
                if (_allowsSubToSubTransfers)
                {
                    FromMenu.Remove(_fromAccountDict[mostSupportedTransfer.ToAccountName].MenuItem);
                    ToMenu.Remove(_toAccountDict[mostSupportedTransfer.FromAccountName].MenuItem);
                }
                else
                {
                    // When From is main, Main Account leaves the To menu and every sub-account
                    // leaves the From menu, so the menus only offer main to sub; the else branch
                    // is the mirror and only offers sub to main.
                    if (FromAccount.IsMainAccount)
                    {
                        ToMenu.Remove(_toAccountDict[_mainAccountName].MenuItem);
                        foreach (MenuItemTransferSelection subAccountMenuItemSelection in _fromAccountDict.Values)
                        {
                            if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                            {
                                FromMenu.Remove(subAccountMenuItemSelection.MenuItem);
                            }
                        }
                    }
                    else
                    {
                        FromMenu.Remove(_fromAccountDict[_mainAccountName].MenuItem);
                        foreach (MenuItemTransferSelection subAccountMenuItemSelection in _toAccountDict.Values)
                        {
                            if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                            {
                                ToMenu.Remove(subAccountMenuItemSelection.MenuItem);
                            }
                        }
                    }
                }

                // UpdateCoins runs while the semaphore is still held and reuses the supported
                // transfers already fetched instead of asking the exchange again.
                await UpdateCoins(subAccountTransferAccounts);
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e);
            }
            finally
            {
                _manuallyUpdatingTransferSelection = false;
                _walletTransferSelectionSemaphore.Release();
            }
        }
    }
    
    /// <summary>
    /// Rebuilds the coin list for the current From/To pair. It does not take the semaphore itself;
    /// each caller holds it. The transfer amount, Coin and both coin collections are cleared first,
    /// so an incomplete selection or an unsupported pair leaves an empty list.
    /// </summary>
    private async Task UpdateCoins(ConcurrentHashSet<SupportedAccountTransfer>? subAccountTransferAccounts = null)
    {
        DateTime startTime = DateTime.UtcNow;
        LoadingDialogViewModel? loadingDialogViewModel = null;
        try
        {
            ResetTransferAmount();
            Coin = null;
            _coinSourceCache.Clear();
            SelectableCoins.Clear();
            if (FromAccount?.SelectedInstrumentKind == null ||
                ToAccount?.SelectedInstrumentKind == null ||
                _swExchange == null)
            {
                return;
            }

            IOverlayDialogService? overlayDialogService = GetService<IOverlayDialogService>();
            if (overlayDialogService != null)
            {
                loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(overlayDialogService);
            }

            // Fetched from the exchange only when the caller did not pass the set.
            subAccountTransferAccounts ??= await _swExchange.GetSupportedAccountTransfers();
            // The pair must match account name and instrument kind on both sides exactly.
            SupportedAccountTransfer? supportedAccountTransfer = subAccountTransferAccounts.FirstOrDefault(supportedAccountTransfer => supportedAccountTransfer?.FromAccountName == FromAccount.AccountName &&
                                          supportedAccountTransfer?.FromExchangeInstrumentKind == FromAccount.SelectedInstrumentKind &&
                                          supportedAccountTransfer?.ToAccountName == ToAccount.AccountName &&
                                          supportedAccountTransfer?.ToExchangeInstrumentKind == ToAccount.SelectedInstrumentKind);
            if (supportedAccountTransfer == null)
            {
                return;
            }

            supportedAccountTransfer.TransferableCoins ??= [];
            
            // Get our coin names
            List<string> coinNamesWithBalance = _swExchange.GetBalances()
                .Where(swBalanceDTO => swBalanceDTO.BaseCurrency_Available > 0)
                .Select(swBalanceDTO => swBalanceDTO.BaseCurrency)
                .ToList();
            
            // The transfer's warning message is shown, replaced by the permissions message when
            // the key lacks API permissions; coins still load in both cases.
            ErrorText = supportedAccountTransfer.UserWarningMessage;
            if (!supportedAccountTransfer.HasApiKeyPermissions)
            {
                ErrorText = "You do not have API key permissions to perform this transfer. Please enable them through the exchange website";
            }
            
            // Only coins that are transferable on this pair and have a positive available balance
            // somewhere in the exchange's balances are fetched, and GetCoinsFromNames then checks
            // the From-side amount. Example: transferable {BTC, ETH, SOL} with positive balances
            // {ETH, SOL, XRP} fetches ETH and SOL.
            await GetCoinsFromNames(supportedAccountTransfer.TransferableCoins.Intersect(coinNamesWithBalance).ToList());
            // Called only after the cache is filled, so it sees the new coins.
            SetAutoSelectedCoin();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            TimeSpan differenceBetweenTimeNowAndStartTime = DateTime.UtcNow - startTime;
            // Keeps the overlay up for at least 0.1 seconds: a reload that took 0.04 seconds waits
            // another 0.06 before hiding, so the overlay does not just flash.
            if (loadingDialogViewModel != null &&
                differenceBetweenTimeNowAndStartTime.TotalSeconds < .1)
            {
                await Task.Delay(TimeSpan.FromSeconds(.1 - differenceBetweenTimeNowAndStartTime.TotalSeconds));
            }
            
            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }

    /// <summary>
    /// Fetches all named coins in parallel for the current From selection and adds only those that
    /// came back with a positive amount. A zero, negative or null result is left out, and if any
    /// fetch throws, nothing is added and the error is logged.
    /// </summary>
    private async Task GetCoinsFromNames(List<string> coinNames)
    {
        try
        {
            if (FromAccount == null || _swExchange == null)
            {
                return;
            }
            
            // Get our coins
            List<Task<CoinViewModel?>> coinTasks = [];
            foreach (string coinName in coinNames)
            {
                // The engine's user base currency is the conversion target for every coin.
                coinTasks.Add(GetCoinFromName(coinName, _engineSettings.GetUserBaseCurrency(), FromAccount, _swExchange));
            }
            CoinViewModel?[] coins = await Task.WhenAll(coinTasks);
            _coinSourceCache.AddOrUpdate(coins.Where(coin => coin != null && coin.BaseCurrencyAvailable > 0).Cast<CoinViewModel>());
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }

    /// <summary>
    /// Reads the amount available to transfer, either from the main account by instrument or from
    /// the named sub-account; a missing value counts as 0. Builds a coin stamped with the current
    /// UTC time for any non-negative amount and returns null for a negative one, so a zero balance
    /// still yields a coin here.
    /// </summary>
    private async Task<CoinViewModel?> GetCoinFromName(string coinName, string userCurrency, SubAccountTransferSelection fromAccount, ISWExchange exchangeService)
    {
        decimal transferableAmount;
        if (fromAccount.IsMainAccount)
        {
            transferableAmount = exchangeService.GetAvailableBalanceForTransfers(fromAccount.SelectedInstrumentKind, coinName) ?? 0;
        }
        else
        {
            transferableAmount = await exchangeService.GetAvailableSubAccountBalanceForTransfer(fromAccount.AccountName, fromAccount.SelectedInstrumentKind, coinName) ?? 0;
        }
        
        if (transferableAmount >= 0)
        {
            decimal transferableAmountInUSD = (await _currencyConverter.ConvertCurrency(coinName, userCurrency, transferableAmount, exchangeService.IBob.ExchangeName, exchangeService.IBob.ExchangeSite)).ReturnedValue ?? 0;
            return new CoinViewModel(coinName, transferableAmount, userCurrency, transferableAmountInUSD, DateTime.UtcNow);
        }
        
        return null;
    }
    #endregion (==========[ Account Management ])==========
    
    #region (==========[ Manage Transfer Selection ])==========
    /// <summary>
    /// Exchanges the From and To selections, rearranges both menus for the reversed direction and
    /// reloads coins. The flag is set before waiting on the semaphore, so the assignments never
    /// trigger the selection handlers. The finally releases the semaphore even on the early return,
    /// because it was already acquired by then.
    /// </summary>
    [RelayCommand]
    private async Task Swap()
    {
        try
        {
            _manuallyUpdatingTransferSelection = true;
            await _walletTransferSelectionSemaphore.WaitAsync();
            
            if (FromAccount == null || ToAccount == null)
            {
                return;
            }

            // With only main-to-sub transfers, if From was main, main becomes the target after the
            // swap: the To menu gets Main Account back and loses every sub-account, and the From
            // menu drops Main Account and gets the sub-accounts back. The opposite holds when From
            // was a sub-account.
            if (!_allowsSubToSubTransfers)
            {
                // Add the menu back we are going to select (if it has just been clicked)
                if (FromAccount.IsMainAccount)
                {
                    ToMenu.Add(_toAccountDict[FromAccount.AccountName].MenuItem);
                    foreach (MenuItemTransferSelection subAccountMenuItemSelection in _toAccountDict.Values)
                    {
                        if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                        {
                            ToMenu.Remove(subAccountMenuItemSelection.MenuItem);
                        }
                    }
                }
                else
                {
                    ToMenu.Remove(_toAccountDict[_mainAccountName].MenuItem);
                    foreach (MenuItemTransferSelection subAccountMenuItemSelection in _toAccountDict.Values)
                    {
                        if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                        {
                            ToMenu.Add(subAccountMenuItemSelection.MenuItem);
                        }
                    }
                }
                
                // Add the menu back we are going to select (if it has just been clicked)
                if (ToAccount.IsMainAccount)
                {
                    FromMenu.Add(_fromAccountDict[ToAccount.AccountName].MenuItem);
                    foreach (MenuItemTransferSelection subAccountMenuItemSelection in _fromAccountDict.Values)
                    {
                        if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                        {
                            FromMenu.Remove(subAccountMenuItemSelection.MenuItem);
                        }
                    }
                }
                else
                {
                    FromMenu.Remove(_fromAccountDict[_mainAccountName].MenuItem);
                    foreach (MenuItemTransferSelection subAccountMenuItemSelection in _fromAccountDict.Values)
                    {
                        if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                        {
                            FromMenu.Add(subAccountMenuItemSelection.MenuItem);
                        }
                    }
                }

                // Remove the menu we are going to select
                SubAccountTransferSelection? temp = FromAccount;
                // The swap happens after the menus are rearranged and while the flag is set, so
                // HandleNewFromAccount and HandleNewToAccount leave the menus alone.
                FromAccount = ToAccount;
                ToAccount = temp;
            }
            else
            {
                // Add the menu back we are going to select (if it has just been clicked)
                FromMenu.Add(_fromAccountDict[ToAccount.AccountName].MenuItem);
                // Add the menu back we are going to select (if it has just been clicked)
                ToMenu.Add(_toAccountDict[FromAccount.AccountName].MenuItem);
                
                // Remove the menu we are going to select
                SubAccountTransferSelection? temp = FromAccount;
                // In the sub-to-sub path the previous selections are recorded here, since the
                // handlers that normally record them return early while the flag is set.
                FromAccount = ToAccount;
                ToAccount = temp;
                _prevFromAccount = FromAccount;
                _prevToAccount = ToAccount;
                FromMenu.Remove(_fromAccountDict[ToAccount.AccountName].MenuItem);
                ToMenu.Remove(_toAccountDict[ToAccount.AccountName].MenuItem);
            }
    
            // Reloads coins for the reversed pair while the semaphore is still held.
            await UpdateCoins();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
            _manuallyUpdatingTransferSelection = false;
        }
    }
    
    /// <summary>
    /// Reacts to a From selection made by the user: prunes the menus to match, then reloads coins
    /// under the semaphore. It returns at once while _manuallyUpdatingTransferSelection is set.
    /// </summary>
    private async Task HandleNewFromAccount()
    {
        try
        {
            if (FromAccount == null || _manuallyUpdatingTransferSelection)
            {
                return;
            }
            
            if (!_allowsSubToSubTransfers)
            {
                // When From is main, only Main Account is removed from the To menu; when From is a
                // sub-account, Main Account leaves the From menu and every sub-account leaves the
                // To menu, so To can then only be main.
                if (FromAccount.IsMainAccount)
                {
                    ToMenu.Remove(_toAccountDict[FromAccount.AccountName].MenuItem);
                }
                else
                {
                    FromMenu.Remove(_fromAccountDict[_mainAccountName].MenuItem);
                    foreach (MenuItemTransferSelection subAccountMenuItemSelection in _toAccountDict.Values)
                    {
                        if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                        {
                            ToMenu.Remove(subAccountMenuItemSelection.MenuItem);
                        }
                    }
                }
            }
            else
            {
                // Remove the menu we are going to select
                ToMenu.Remove(_toAccountDict[FromAccount.AccountName].MenuItem);
                
                // Add the menu back we are going to select (if it has just been clicked)
                if (_prevFromAccount != null)
                {
                    ToMenu.Add(_toAccountDict[_prevFromAccount.AccountName].MenuItem);
                }
                
                _prevFromAccount = FromAccount;
            }

            // Menu pruning runs before this wait. When the change came from
            // SelectFromAccountInstrument, which still holds the semaphore, the reload waits here
            // until that command releases it.
            await _walletTransferSelectionSemaphore.WaitAsync();
            try
            {
                await UpdateCoins();
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e);
            }
            finally
            {
                _walletTransferSelectionSemaphore.Release();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }

    /// <summary>
    /// Mirror of HandleNewFromAccount for the To side, with the same flag check and the reload
    /// under the semaphore.
    /// </summary>
    private async Task HandleNewToAccount()
    {
        try
        {
            if (ToAccount == null || _manuallyUpdatingTransferSelection)
            {
                return;
            }

            if (!_allowsSubToSubTransfers)
            {
                // When To is main, Main Account leaves the From menu; otherwise Main Account
                // leaves the To menu and every sub-account leaves the From menu.
                if (ToAccount.IsMainAccount)
                {
                    FromMenu.Remove(_fromAccountDict[ToAccount.AccountName].MenuItem);
                }
                else
                {
                    ToMenu.Remove(_toAccountDict[_mainAccountName].MenuItem);
                    foreach (MenuItemTransferSelection subAccountMenuItemSelection in _fromAccountDict.Values)
                    {
                        if (!subAccountMenuItemSelection.TransferSelection.IsMainAccount)
                        {
                            FromMenu.Remove(subAccountMenuItemSelection.MenuItem);
                        }
                    }
                }
            }
            else
            {
                // Remove the menu we are going to select
                FromMenu.Remove(_fromAccountDict[ToAccount.AccountName].MenuItem);
                
                // Add the menu back we are going to select (if it has just been clicked)
                if (_prevToAccount != null)
                {
                    FromMenu.Add(_fromAccountDict[_prevToAccount.AccountName].MenuItem);
                }

                _prevToAccount = ToAccount;
            }

            await _walletTransferSelectionSemaphore.WaitAsync();
            try
            {
                await UpdateCoins();
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e);
            }
            finally
            {
                _walletTransferSelectionSemaphore.Release();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }
    
    /// <summary>
    /// Command behind each From menu instrument item. It does nothing when that account and
    /// instrument are already selected; otherwise it clears the old selection's instrument and
    /// selects the chosen account's selection object with the new instrument.
    /// </summary>
    [RelayCommand]
    private async Task SelectFromAccountInstrument(AccountInstrumentSelection accountInstrumentSelection)
    {
        // Set the transfer selection
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            ExchangeInstrumentKind? exchangeInstrumentKind = accountInstrumentSelection.Instrument;
            string? accountName = accountInstrumentSelection.AccountName;
            if (exchangeInstrumentKind != null && accountName != null &&
                (FromAccount?.AccountName != accountName || FromAccount.SelectedInstrumentKind != exchangeInstrumentKind))
            {
                if (FromAccount != null)
                {
                    // The old selection object stays in _fromAccountDict, so its instrument is
                    // cleared and its display message refreshed to stop it showing as chosen.
                    FromAccount.SelectedInstrumentKind = null;
                    FromAccount.UpdateDisplayMessage();
                    // Setting null before reassigning makes another instrument on the same account
                    // still count as a FromAccount change, since the dictionary returns the same
                    // object; the null itself is ignored by the WhenAnyValue filter. Example: From
                    // is SubA with Spot and the user picks SubA Futures; without the null step the
                    // property would be given its current value.
                    FromAccount = null;
                }
                // An account name not in the dictionary throws here, and the catch logs it.
                _fromAccountDict[accountName].TransferSelection.SelectedInstrumentKind = exchangeInstrumentKind;
                FromAccount = _fromAccountDict[accountName].TransferSelection;
                FromAccount?.UpdateDisplayMessage();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Same as the From command, for the To side and _toAccountDict.
    /// </summary>
    [RelayCommand]
    private async Task SelectToAccountInstrument(AccountInstrumentSelection accountInstrumentSelection)
    {
        // Set the transfer selection
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            ExchangeInstrumentKind? exchangeInstrumentKind = accountInstrumentSelection.Instrument;
            string? accountName = accountInstrumentSelection.AccountName;
            if (exchangeInstrumentKind != null && accountName != null &&
                (ToAccount?.AccountName != accountName || ToAccount.SelectedInstrumentKind != exchangeInstrumentKind))
            {
                if (ToAccount != null)
                {
                    ToAccount.SelectedInstrumentKind = null;
                    ToAccount.UpdateDisplayMessage();
                    // Same null-then-set step as on the From side, so a new instrument on the same
                    // account still changes ToAccount.
                    ToAccount = null;
                }
                _toAccountDict[accountName].TransferSelection.SelectedInstrumentKind = exchangeInstrumentKind;
                ToAccount = _toAccountDict[accountName].TransferSelection;
                ToAccount?.UpdateDisplayMessage();
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
        }
    }
    
    #region (==========[ Transfer Methods ])==========
    /// <summary>
    /// Sends the transfer for the selected coin and amount, holding the semaphore for the whole
    /// call so no selection change or coin reload interleaves. Validation failures set
    /// TransferErrorMessage and return before any request. After the request the coin balance is
    /// read again whether or not it succeeded, and the finally leaves the main transfer page on
    /// every outcome.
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

            // Set before validation so an early return still has the formatted amount; set again
            // below from the decimal that is actually sent.
            TransferredAmount = GetFormattedTransferredAmount(TransferAmount);

            if (_swExchange == null)
            {
                TransferErrorMessage = $"Could not make sub-account transfer due to null _swExchange";
                return;
            }

            if (FromAccount?.AccountName == null || ToAccount?.AccountName == null)
            {
                TransferErrorMessage = $"Could not make sub-account transfer as to or from account info is missing";
                return;
            }

            string? reasonInvalid = GetReasonTransferIsInvalid();
            if (reasonInvalid != null)
            {
                TransferErrorMessage = $"Could not make sub-account transfer from: {FromAccount.AccountName} to : {ToAccount.AccountName} as it is invalid due to:{Environment.NewLine}{reasonInvalid}";
                return;
            }

            IOverlayDialogService? overlayDialogService = GetService<IOverlayDialogService>();
            if (overlayDialogService != null)
            {
                loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(overlayDialogService, "Transferring");
            }

            SWAccountTransfer accountTransfer = new();
            accountTransfer.FromAccountName = FromAccount.AccountName;
            accountTransfer.ToAccountName = ToAccount.AccountName;
            // If an instrument or Coin is unset at this point, the access throws and the catch
            // reports Unknown Transfer Status.
            accountTransfer.FromExchangeInstrumentKind = FromAccount.SelectedInstrumentKind!.Value;
            accountTransfer.ToExchangeInstrumentKind = ToAccount.SelectedInstrumentKind!.Value;
            accountTransfer.CurrencySW = Coin!.Name;
            accountTransfer.Amount = (decimal)TransferAmount!;

            TransferredAmount = GetFormattedTransferredAmount(accountTransfer.Amount);

            SWTransferFeedback transferFeedback = await _swExchange.AccountTransfer(accountTransfer);

            // Reads the From-side balance of the coin again and replaces the cached coin and Coin,
            // with a null step so Coin's observers see the change.
            CoinViewModel? coinUpdate = await GetUpdateForCoin();
            if (coinUpdate != null)
            {
                _coinSourceCache.AddOrUpdate(coinUpdate);
                Coin = null;
                Coin = coinUpdate;
            }

            // A failed response shows its ErrorMessage, or DisplayString when that is empty, and
            // is logged as a warning.
            if (transferFeedback.Success)
            {
                TransferStatus = "Transfer Successful";
            }
            else
            {
                TransferStatus = "Transfer Failed";
                if (!string.IsNullOrEmpty(transferFeedback.ErrorMessage))
                {
                    TransferErrorMessage = transferFeedback.ErrorMessage;
                }
                else
                {
                    TransferErrorMessage = transferFeedback.DisplayString;
                }
                await GlobalServices.Logger.Warn($"Sub Account Transfer on account {_swExchange.SWExchangeInfo.KeyDTO.AccountName} of {accountTransfer.CurrencySW} from {accountTransfer.FromAccountName} to {accountTransfer.ToAccountName} Failed");
            }
        }
        catch (Exception e)
        {
            // TransferStatus is still blank only if the exception came before the request's result
            // was handled, so a status already set by a completed request is kept.
            if(string.IsNullOrWhiteSpace(TransferStatus))
            {
                TransferStatus = "Unknown Transfer Status";
                if (string.IsNullOrEmpty(TransferErrorMessage))
                {
                    TransferErrorMessage = $"Encountered exception when attempting Sub-Account Transfer. Please see feedback for more info.";
                }
            }
            await GlobalServices.Logger.Error(e);
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
            // Runs on every outcome, including validation failures and exceptions.
            OnMainTransferPage = false;

            if (loadingDialogViewModel != null)
            {
                await loadingDialogViewModel.Hide();
            }
        }
    }
    
    /// <summary>
    /// Returns null when no coin, From instrument or exchange is set; otherwise reads the coin
    /// again as UpdateCoins would, falling back to the engine's base currency when the coin has no
    /// UserCurrency.
    /// </summary>
    private async Task<CoinViewModel?> GetUpdateForCoin()
    {
        if (Coin == null ||
            FromAccount?.SelectedInstrumentKind == null ||
            _swExchange == null)
        {
            return null;
        }
        return await GetCoinFromName(Coin.Name, Coin.UserCurrency ?? _engineSettings.GetUserBaseCurrency(), FromAccount, _swExchange);
    }
    #endregion (==========[ Transfer Methods ])==========
    #endregion (==========[ Manage Transfer Selection ])==========

    /// <summary>
    /// Releases the exchange registrations, the dialog cancellation source, both source caches and
    /// the notification buffer subscription. Balance deltas and load progress are passed
    /// SWSubscribeType.Pre with the same handlers they were registered with using Post.
    /// </summary>
    public override void Dispose()
    {
        _swExchange?.SubscribeToBalanceDeltas(SWSubscribeType.Pre, UpdateFromSubscription, includeSnapshot: false);
        _endDialogSource?.Cancel();
        _endDialogSource?.Dispose();
        _coinSourceCache.Dispose();
        _swExchangeSourceCache.Dispose();
        _balanceNotificationDisposable?.Dispose();
        _subway.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Pre, HandleSWExchangeLoadProgressUpdate);
    }
}

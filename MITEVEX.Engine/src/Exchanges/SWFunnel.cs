/*
 * Gathers each followed account's balances, positions, orders and fills into per-account stores
 * and fans every change out to the funnel's own subscribers. It also derives exposures and
 * notional risk metrics from those stores and offers cancel calls and several feedback streams.
 * SubWay supplies the accounts: a constructed exchange gets followed, and a finished load event
 * for a followed key drops that account's data. Balance and position changes, as well as a dropped
 * account, recompute exposures and risk under one lock, so those snapshots go out one at a time.
 * The getters read the stores as they are at the moment of the call.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Brings every loaded account together: it follows each SWExchange's balances, positions,
    /// orders and fills as they change, keeps the latest of each per account, passes the changes on
    /// to its own subscribers, works out exposures and notional risk per account and for all accounts
    /// together, and carries the app, trade, transfer, margin and position-mode feedback.
    /// </summary>
    public class SWFunnel : ISWFunnel
    {
        private readonly ILogger _logger;
        private readonly SubWay _subWay;
        private readonly IEngineSettingsService _engineSettingsService;
        /// <summary>
        /// Stays null until PopulateServices is called; until then every exposure row gets
        /// CoinClassification.None.
        /// </summary>
        private IClassificationHelper? _classificationHelper;

        /// <summary>
        /// Each store maps an account's key UniqueId to that account's items, keyed by the item's
        /// own UniqueId, and holds only the latest version of each item.
        /// </summary>
        private readonly SWConcDictionary<string, SWConcDictionary<int, SWBalanceDTO>> _balances = new();
        private readonly SWConcDictionary<string, SWConcDictionary<int, SWPositionDTO>> _positions = new();
        private readonly SWConcDictionary<string, SWConcDictionary<int, SWOrderDTO>> _orders = new();
        private readonly SWConcDictionary<string, SWConcDictionary<int, SWFillDTO>> _fills = new();
        /// <summary>
        /// This set does two jobs: it stops an account from being subscribed to twice, and it is
        /// the list of accounts that exposures and risk metrics are built from. The getters, by
        /// contrast, read every key present in the stores.
        /// </summary>
        private readonly ConcurrentHashSet<string> _followedAccounts = new();
        /// <summary>
        /// One slot, so only one exposure and risk computation and notification runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _exposuresAndRiskLock = new(1, 1);

        /// <summary>
        /// Each subscriber set holds delegates, so adding the same callback twice has no effect,
        /// and calls follow the set's enumeration order, not the order of subscription.
        /// </summary>
        private readonly ConcurrentHashSet<Func<SWBalanceNotification, Task>> _balanceSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWPositionNotification, Task>> _positionSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWOrderNotification, Task>> _orderSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWFillNotification, Task>> _fillSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWExposureNotification, Task>> _exposureSubscribers = new();
        private readonly ConcurrentHashSet<Func<List<NotionalRiskMetric>, Task>> _riskMetricSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWAppFeedback, Task>> _appFeedbackSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWTradeFeedback, Task>> _tradeFeedbackSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWTransferFeedback, Task>> _transferFeedbackSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWMarginAndLeverageFeedback, Task>> _marginAndLeverageFeedbackSubscribers = new();
        private readonly ConcurrentHashSet<Func<SWPositionModeFeedback, Task>> _positionModeFeedbackSubscribers = new();

        public SWFunnel(ILogger logger, SubWay subWay, IEngineSettingsService engineSettingsService)
        {
            _logger = logger;
            _subWay = subWay;
            _engineSettingsService = engineSettingsService;
            // Both SubWay subscriptions are made in the constructor, so the funnel follows
            // accounts from the moment it exists, before PopulateServices has run.
            _subWay.SubscribeToSWExchangeConstructed(OnSWExchangeConstructed);
            _subWay.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Subscribe, OnSWExchangeLoadProgress);
        }

        public void PopulateServices(IClassificationHelper classificationHelper)
        {
            _classificationHelper = classificationHelper;
        }

        #region Following accounts

        private Task OnSWExchangeConstructed(ISWExchange swExchange) => EnsureSubscribedTo(swExchange);

        /// <summary>
        /// Subscribes to the account's four delta streams with their snapshots, once per account.
        /// </summary>
        internal async Task EnsureSubscribedTo(ISWExchange swExchange)
        {
            // The key is marked before any subscription is awaited, so a concurrent second call
            // for the same account returns here. A subscription that throws leaves the account
            // marked, and a later call will not retry it.
            if (!_followedAccounts.Add(swExchange.SWExchangeInfo.KeyDTO.UniqueId))
            {
                return;
            }
            await swExchange.SubscribeToBalanceDeltas(SWSubscribeType.Subscribe, OnBalances, true);
            await swExchange.SubscribeToPositionsDeltas(SWSubscribeType.Subscribe, OnPositions, true);
            await swExchange.SubscribeToOrderDeltas(SWSubscribeType.Subscribe, OnOrders, true);
            await swExchange.SubscribeToFillDeltas(SWSubscribeType.Subscribe, OnFills, true);
        }

        /// <summary>
        /// An unloaded account's data leaves the funnel, and its subscribers are told it is gone.
        /// </summary>
        private async Task OnSWExchangeLoadProgress(SWExchangeLoadProgressDTO progress)
        {
            // Events that report a load still in progress are ignored.
            if (progress.IsLoading)
            {
                return;
            }
            string id = progress.ChangedApiKey.UniqueId;
            // Returns when the key was never followed or was already removed, so repeated events
            // for one key do no further work.
            if (!_followedAccounts.TryRemove(id))
            {
                return;
            }
            // Each store's remaining items are sent as Deleted, so subscribers can drop them.
            await Remove(id, _balances, _balanceSubscribers);
            await Remove(id, _positions, _positionSubscribers);
            await Remove(id, _orders, _orderSubscribers);
            await Remove(id, _fills, _fillSubscribers);
            // The removed id is passed on, so exposure subscribers receive an empty list for this
            // account and can clear it.
            await NotifyExposuresAndRisk(id);
        }

        private async Task Remove<TDTO, TNotification>(string apiKeyUniqueId, SWConcDictionary<string, SWConcDictionary<int, TDTO>> store, ConcurrentHashSet<Func<TNotification, Task>> subscribers)
            where TNotification : SWAccountNotification<TDTO>, new()
        {
            // Sends nothing when the account had no entry or an empty one.
            if (store.TryRemove(apiKeyUniqueId, out var items) && !items.IsEmpty)
            {
                await Notify(subscribers, new TNotification { ApiKeyUniqueId = apiKeyUniqueId, Deleted = items.Values.ToList() });
            }
        }

        private async Task OnBalances(SWBalanceNotification notification)
        {
            // The store is updated before anyone is notified, so subscribers that call the
            // getters, and the exposure computation, see this change.
            Apply(_balances, notification, b => b.UniqueId);
            await Notify(_balanceSubscribers, notification);
            await NotifyExposuresAndRisk(notification.ApiKeyUniqueId);
        }

        private async Task OnPositions(SWPositionNotification notification)
        {
            Apply(_positions, notification, p => p.UniqueId);
            await Notify(_positionSubscribers, notification);
            await NotifyExposuresAndRisk(notification.ApiKeyUniqueId);
        }

        /// <summary>
        /// Orders and fills feed no exposure or risk figure, so they trigger no recomputation.
        /// </summary>
        private async Task OnOrders(SWOrderNotification notification)
        {
            Apply(_orders, notification, o => o.UniqueId);
            await Notify(_orderSubscribers, notification);
        }

        private async Task OnFills(SWFillNotification notification)
        {
            Apply(_fills, notification, f => f.UniqueId);
            await Notify(_fillSubscribers, notification);
        }

        /// <summary>
        /// Added-or-updated items overwrite by key, then deletions run. An item listed in both ends
        /// up removed. A null account id is filed under the empty string.
        /// </summary>
        private static void Apply<TDTO>(SWConcDictionary<string, SWConcDictionary<int, TDTO>> store, SWAccountNotification<TDTO> notification, Func<TDTO, int> key)
        {
            var items = store.GetOrAdd(notification.ApiKeyUniqueId ?? string.Empty, _ => new());
            foreach (var item in notification.AddedOrUpdated)
            {
                items[key(item)] = item;
            }
            foreach (var item in notification.Deleted)
            {
                items.TryRemove(key(item), out _);
            }
        }

        #endregion

        #region Subscriptions

        public bool SubscribeToBalances(SWSubscribeType subscribe, Func<SWBalanceNotification, Task> callback) => Subscribe(_balanceSubscribers, subscribe, callback);
        public bool SubscribeToPositions(SWSubscribeType subscribe, Func<SWPositionNotification, Task> callback) => Subscribe(_positionSubscribers, subscribe, callback);
        public bool SubscribeToOrders(SWSubscribeType subscribe, Func<SWOrderNotification, Task> callback) => Subscribe(_orderSubscribers, subscribe, callback);
        public bool SubscribeToFills(SWSubscribeType subscribe, Func<SWFillNotification, Task> callback) => Subscribe(_fillSubscribers, subscribe, callback);
        public bool SubscribeToExposures(SWSubscribeType subscribe, Func<SWExposureNotification, Task> callback) => Subscribe(_exposureSubscribers, subscribe, callback);
        public bool SubscribeToNotionalRiskMetric(SWSubscribeType subscribe, Func<List<NotionalRiskMetric>, Task> callback) => Subscribe(_riskMetricSubscribers, subscribe, callback);
        public bool SubscribeToAppFeedback(SWSubscribeType subscribe, Func<SWAppFeedback, Task> callback) => Subscribe(_appFeedbackSubscribers, subscribe, callback);
        public bool SubscribeToTradeFeedback(SWSubscribeType subscribe, Func<SWTradeFeedback, Task> callback) => Subscribe(_tradeFeedbackSubscribers, subscribe, callback);
        public bool SubscribeToTransferFeedback(SWSubscribeType subscribe, Func<SWTransferFeedback, Task> callback) => Subscribe(_transferFeedbackSubscribers, subscribe, callback);
        public bool SubscribeToMarginAndLeverageFeedback(SWSubscribeType subscribe, Func<SWMarginAndLeverageFeedback, Task> callback) => Subscribe(_marginAndLeverageFeedbackSubscribers, subscribe, callback);
        public bool SubscribeToPositionModeFeedback(SWSubscribeType subscribe, Func<SWPositionModeFeedback, Task> callback) => Subscribe(_positionModeFeedbackSubscribers, subscribe, callback);

        /// <summary>
        /// Returns true only when the set changed: subscribing an already present callback, or
        /// unsubscribing one that is absent, returns false. Delegates match when they share the
        /// same method and target.
        /// </summary>
        private static bool Subscribe<T>(ConcurrentHashSet<Func<T, Task>> subscribers, SWSubscribeType subscribe, Func<T, Task> callback)
        {
            return subscribe == SWSubscribeType.Subscribe ? subscribers.Add(callback) : subscribers.TryRemove(callback);
        }

        /// <summary>
        /// Calls the subscribers one by one; one that throws is logged and the rest still run.
        /// </summary>
        private async Task Notify<T>(ConcurrentHashSet<Func<T, Task>> subscribers, T item)
        {
            // Subscribers are awaited one after another, so a slow one holds up the rest and the
            // caller.
            foreach (var subscriber in subscribers)
            {
                try
                {
                    await subscriber(item);
                }
                catch (Exception ex)
                {
                    // The exception is swallowed after logging, so the caller never sees it.
                    await _logger.Error(ex, nameof(SWFunnel));
                }
            }
        }

        #endregion

        #region Getters

        public List<SWBalanceNotification> GetBalances() => Snapshot<SWBalanceDTO, SWBalanceNotification>(_balances);
        public List<SWPositionNotification> GetPositions() => Snapshot<SWPositionDTO, SWPositionNotification>(_positions);
        public List<SWOrderNotification> GetOrders() => Snapshot<SWOrderDTO, SWOrderNotification>(_orders);
        public List<SWFillNotification> GetFills() => Snapshot<SWFillDTO, SWFillNotification>(_fills);

        /// <summary>
        /// Yields one notification per stored account, with all current items in AddedOrUpdated and
        /// Deleted left at its default, in the form of a full-state delta.
        /// </summary>
        private static List<TNotification> Snapshot<TDTO, TNotification>(SWConcDictionary<string, SWConcDictionary<int, TDTO>> store)
            where TNotification : SWAccountNotification<TDTO>, new()
        {
            return store.Select(account => new TNotification { ApiKeyUniqueId = account.Key, AddedOrUpdated = account.Value.Values.ToList() }).ToList();
        }

        /// <summary>
        /// Orders each account has dropped from its list after they completed unfilled.
        /// </summary>
        public int GetRemovedCompletedOrdersCount()
        {
            // Sums over the exchanges SubWay reports as loaded, not over the funnel's followed
            // accounts.
            return _subWay.GetLoadedSWExchangesBase().Sum(x => x.RemovedCompletedOrdersCount);
        }

        /// <summary>
        /// Figures missing in user currency count as zero in these sums.
        /// </summary>
        public decimal GetWalletBalanceInUserCurrency() => AllBalances().Sum(b => b.UserCurrency_WalletBalance ?? 0);
        public decimal GetNAVInUserCurrency() => AllBalances().Sum(b => b.UserCurrency_NAV ?? 0);
        public decimal GetUpnlInUserCurrency() => AllBalances().Sum(b => b.UserCurrency_UPnl ?? 0);

        private IEnumerable<SWBalanceDTO> AllBalances() => _balances.Values.SelectMany(b => b.Values);

        #endregion

        #region Exposures and risk

        /// <summary>
        /// Every account's exposures. Perc_EE is each one's share of the total absolute exposure in
        /// user currency over all accounts, so the shares of a group of rows (a coin, an exchange,
        /// a classification) add up to that group's share of the whole.
        /// </summary>
        public List<SWExposureDTO> GetExposures()
        {
            // Worked example: rows at 300 and -100 for one account and 600 for another give a
            // total of 1000. Perc_EE is then 0.3, -0.1 and 0.6: signed shares over an absolute
            // total. A total of zero leaves every share null.
            var exposures = _followedAccounts.SelectMany(GetExposures).ToList();
            decimal total = exposures.Sum(e => Math.Abs(e.Effective_Exposure_UC ?? 0));
            foreach (var exposure in exposures)
            {
                exposure.Perc_EE = total == 0 ? null : (exposure.Effective_Exposure_UC ?? 0) / total;
            }
            return exposures;
        }

        /// <summary>
        /// One exposure per coin of the account: what its balances hold, plus what its positions
        /// add in their base coin.
        /// </summary>
        private List<SWExposureDTO> GetExposures(string apiKeyUniqueId)
        {
            var exposures = new Dictionary<string, SWExposureDTO>();
            string userCurrency = _engineSettingsService.GetUserBaseCurrency();
            // Creates one row per coin the first time the coin is seen. That first balance or
            // position fixes the exchange, site, account name and DataType, so a coin found in
            // both balances and positions keeps DataType Balances. The UniqueId comes from
            // HashCode.Combine over strings, and string hashes are randomized per process, so it
            // is stable only within one run.
            SWExposureDTO For(string coin, ExchangeName exchangeName, ExchangeSite site, string accountName, SWDataType dataType)
            {
                if (!exposures.TryGetValue(coin, out var exposure))
                {
                    exposure = new SWExposureDTO
                    {
                        UniqueId = HashCode.Combine(apiKeyUniqueId, coin),
                        ApiKeyUniqueId = apiKeyUniqueId,
                        AccountName = accountName,
                        ExchangeName = exchangeName,
                        ExchangeSite = site,
                        Coin = coin,
                        Underlying = coin,
                        DataType = dataType,
                        UserCurrency = userCurrency,
                        Classification = _classificationHelper?.GetCoinClassification(coin) ?? CoinClassification.None,
                    };
                    exposures[coin] = exposure;
                }
                return exposure;
            }

            // User-currency sums start as null and become numbers once any balance adds to them;
            // missing native or user-currency values count as zero.
            if (_balances.TryGetValue(apiKeyUniqueId, out var balances))
            {
                foreach (var balance in balances.Values)
                {
                    var exposure = For(balance.BaseCurrency, balance.ExchangeName, balance.ExchangeSite, balance.AccountName, SWDataType.Balances);
                    exposure.EE_FromWalletBalance += balance.BaseCurrency_WalletBalance ?? 0;
                    exposure.EE_FromUPnL += balance.BaseCurrency_UPnl ?? 0;
                    exposure.EE_FromNAV += balance.BaseCurrency_NAV;
                    exposure.EE_FromWalletBalance_UC = (exposure.EE_FromWalletBalance_UC ?? 0) + (balance.UserCurrency_WalletBalance ?? 0);
                    exposure.EE_FromUPnL_UC = (exposure.EE_FromUPnL_UC ?? 0) + (balance.UserCurrency_UPnl ?? 0);
                    exposure.EE_FromNAV_UC = (exposure.EE_FromNAV_UC ?? 0) + (balance.UserCurrency_NAV ?? 0);
                }
            }
            if (_positions.TryGetValue(apiKeyUniqueId, out var positions))
            {
                // Positions with zero quantity are skipped, so a flat position adds no row and no
                // DataType of its own.
                foreach (var position in positions.Values.Where(p => p.QuantityExchange != 0))
                {
                    var exposure = For(position.BaseCurrency, position.ExchangeName, position.ExchangeSite, position.AccountName, SWDataType.Positions);
                    exposure.EE_FromPositions += position.ExposureBaseCurrency ?? 0;
                    exposure.EE_FromPositions_UC = (exposure.EE_FromPositions_UC ?? 0) + (position.ExposureUserCurrency ?? 0);
                }
            }

            foreach (var exposure in exposures.Values)
            {
                // Effective exposure is NAV plus positions only; the wallet and UPnL parts are
                // kept on the row but not added in. Example: NAV_UC 1000 with positions_UC -400
                // gives Effective_Exposure_UC 600.
                exposure.Effective_Exposure = exposure.EE_FromNAV + exposure.EE_FromPositions;
                exposure.Effective_Exposure_UC = (exposure.EE_FromNAV_UC ?? 0) + (exposure.EE_FromPositions_UC ?? 0);
            }
            return exposures.Values.ToList();
        }

        /// <summary>
        /// Each account's metric, and the metric of all accounts together under the empty key
        /// (the one the notional risk widget and the Telegram home screen read): the accounts'
        /// figures added up, and its leverage against their net asset value together.
        /// </summary>
        public List<NotionalRiskMetric> GetNotionalRiskMetrics()
        {
            // One metric per followed account, in the set's enumeration order; the combined metric
            // is added last.
            var metrics = _followedAccounts.Select(GetNotionalRiskMetric).ToList();
            var all = new NotionalRiskMetric
            {
                ApiKeyUniqueId = "",
                ExchangeName = ExchangeName.All,
                UserCurrency = _engineSettingsService.GetUserBaseCurrency(),
                DerivativeNotional = metrics.Sum(m => m.DerivativeNotional),
                SpotWalletBalance = metrics.Sum(m => m.SpotWalletBalance),
                StableCoinWalletBalance = metrics.Sum(m => m.StableCoinWalletBalance),
                FiatWalletBalance = metrics.Sum(m => m.FiatWalletBalance),
                UPnL = metrics.Sum(m => m.UPnL),
            };
            // The combined leverage is recomputed from summed notional and summed NAV, not
            // averaged. Example: an account at 2000 notional and 1000 NAV next to one at 0
            // notional and 3000 NAV gives 2000 / 4000 = 0.5, not the mean of 2 and 0.
            decimal nav = _followedAccounts.Sum(id => _balances.TryGetValue(id, out var balances) ? balances.Values.Sum(b => b.UserCurrency_NAV ?? 0) : 0);
            // A zero NAV gives leverage 0 rather than a division by zero.
            all.CustomLeverageNumber = nav == 0 ? 0 : all.DerivativeNotional / nav;
            metrics.Add(all);
            return metrics;
        }

        /// <summary>
        /// An account's notional risk in user currency: the absolute exposure of its derivative
        /// positions against its wallet split into crypto, stablecoins and fiat, and the leverage
        /// that makes against its net asset value.
        /// </summary>
        private NotionalRiskMetric GetNotionalRiskMetric(string apiKeyUniqueId)
        {
            // ExchangeName and AccountName come from the balances, with the last balance seen
            // winning; an account without balances keeps the defaults for both.
            var metric = new NotionalRiskMetric { ApiKeyUniqueId = apiKeyUniqueId, UserCurrency = _engineSettingsService.GetUserBaseCurrency() };
            decimal nav = 0;
            if (_balances.TryGetValue(apiKeyUniqueId, out var balances))
            {
                foreach (var balance in balances.Values)
                {
                    metric.ExchangeName = balance.ExchangeName;
                    metric.AccountName = balance.AccountName;
                    decimal wallet = balance.UserCurrency_WalletBalance ?? 0;
                    // Each balance lands in exactly one bucket, and stablecoins are checked first.
                    // The stablecoin list is matched on the coin as given, the fiat list on its
                    // lower-cased form; anything in neither counts as spot.
                    if (EngineStatics.StableCoins.Contains(balance.BaseCurrency))
                    {
                        metric.StableCoinWalletBalance += wallet;
                    }
                    else if (EngineStatics.FiatCurrencies.Contains(balance.BaseCurrency.ToLowerInvariant()))
                    {
                        metric.FiatWalletBalance += wallet;
                    }
                    else
                    {
                        metric.SpotWalletBalance += wallet;
                    }
                    metric.UPnL += balance.UserCurrency_UPnl ?? 0;
                    nav += balance.UserCurrency_NAV ?? 0;
                }
            }
            if (_positions.TryGetValue(apiKeyUniqueId, out var positions))
            {
                // Takes the absolute value of each position, so long and short exposures add up
                // instead of cancelling.
                metric.DerivativeNotional = positions.Values.Sum(p => Math.Abs(p.ExposureUserCurrency ?? 0));
            }
            metric.CustomLeverageNumber = nav == 0 ? 0 : metric.DerivativeNotional / nav;
            return metric;
        }

        /// <summary>
        /// One at a time: the accounts' streams call this from several threads, and a snapshot
        /// worked out earlier must not reach the subscribers after a later one.
        /// </summary>
        private async Task NotifyExposuresAndRisk(string apiKeyUniqueId)
        {
            // Waiting here queues callers from all account streams, so their computations and
            // notifications never overlap.
            await _exposuresAndRiskLock.WaitAsync();
            try
            {
                // When no one listens, nothing is computed.
                if (_exposureSubscribers.Count > 0)
                {
                    // Every account's shares change with one account's exposure.
                    var exposures = GetExposures();
                    // Sends one notification for each account that has rows, plus the triggering
                    // account even when it has none left, so a dropped or emptied account gets an
                    // empty list.
                    foreach (var id in exposures.Select(e => e.ApiKeyUniqueId).Append(apiKeyUniqueId).Distinct())
                    {
                        await Notify(_exposureSubscribers, new SWExposureNotification { ApiKeyUniqueId = id, AddedOrUpdated = exposures.Where(e => e.ApiKeyUniqueId == id).ToList() });
                    }
                }
                if (_riskMetricSubscribers.Count > 0)
                {
                    // Subscribers always get the full list, with every account and the combined
                    // metric, not just the account that changed.
                    await Notify(_riskMetricSubscribers, GetNotionalRiskMetrics());
                }
            }
            finally
            {
                // Releasing in finally keeps a throwing computation or subscriber from blocking
                // every later call.
                _exposuresAndRiskLock.Release();
            }
        }

        #endregion

        #region Trading

        /// <summary>
        /// Sends each account its own cancels; feedback comes back in the order of the accounts.
        /// </summary>
        public async Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> orders)
        {
            var feedback = new List<SWTradeFeedback>();
            // GroupBy keeps the order in which each account first appears in the input, and the
            // accounts are handled one after another.
            foreach (var accountOrders in orders.GroupBy(o => o.ApiKeyUniqueId))
            {
                if (_subWay.TryGetSWExchange(accountOrders.Key, out var swExchange))
                {
                    feedback.AddRange(await swExchange.CancelOrders(accountOrders.ToList()));
                }
                else
                {
                    // Orders for an account that is not loaded produce no trade feedback, only
                    // this warning.
                    await AppFeedback($"Could not cancel {accountOrders.Count()} order(s): the account is not loaded.", LoggerLevel.Warning);
                }
            }
            return feedback;
        }

        public async Task<List<SWTradeFeedback>> CancelAllOrders()
        {
            var feedback = new List<SWTradeFeedback>();
            // Exchanges are cancelled one at a time; an exception from one propagates and leaves
            // the later exchanges untouched.
            foreach (var swExchange in _subWay.GetLoadedSWExchanges())
            {
                feedback.AddRange(await swExchange.CancelAllOrders());
            }
            return feedback;
        }

        #endregion

        #region Feedback

        public Task AppFeedback(string message, LoggerLevel logLevel, ExchangeName exchangeName = ExchangeName.None, object? sender = null)
        {
            return Notify(_appFeedbackSubscribers, new SWAppFeedback(message, logLevel, exchangeName, sender));
        }

        public Task AppFeedback(ExchangeError exchangeError)
        {
            // The message is the first of these that is set: the parsed error message, then the
            // raw response, then the exception text, then a fixed fallback.
            string message = exchangeError.ExchangeErrorMessage ?? exchangeError.ExchangeErrorResponseString ?? exchangeError.Exception?.Message ?? "Exchange error.";
            // The error itself is passed as the sender, so subscribers can reach its details.
            return AppFeedback(message, LoggerLevel.Error, exchangeError.ApiKey?.ExchangeName ?? ExchangeName.None, exchangeError);
        }

        /// <summary>
        /// These forward the feedback unchanged to their own subscribers, with the same error
        /// handling as every other notification.
        /// </summary>
        public Task TradeFeedback(SWTradeFeedback swTradeFeedback) => Notify(_tradeFeedbackSubscribers, swTradeFeedback);
        public Task TransferFeedback(SWTransferFeedback swTransferFeedback) => Notify(_transferFeedbackSubscribers, swTransferFeedback);
        public Task MarginAndLeverageFeedback(SWMarginAndLeverageFeedback swMarginAndLeverageFeedback) => Notify(_marginAndLeverageFeedbackSubscribers, swMarginAndLeverageFeedback);
        public Task PositionModeFeedback(SWPositionModeFeedback swPositionModeFeedback) => Notify(_positionModeFeedbackSubscribers, swPositionModeFeedback);

        #endregion
    }
}

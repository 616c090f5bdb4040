/*
 * Connects a Bybit private exchange to the shared exchange base: it keeps a Bybit account
 * configuration, turns it into per-instrument margin, hedge and leverage settings, and serves
 * balance, order, fill and position subscriptions. Init first reads API-key and account info into
 * `_accountConfig`, then loads position-symbol info for the linear and inverse categories, and
 * then starts the configuration timer. Two one-shot timers reschedule themselves after each run.
 * The recon timer polls only the data kinds that have subscribers and then raises change
 * notifications. The configuration timer re-reads account info and reapplies symbol info. Each
 * subscription type loads its snapshot once, under its own semaphore, before live updates flow
 * into the `On*` handlers.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public partial class BybitSWExchange : SWExchangeBase
    {
        /// <summary>
        /// Its items carry no payload, so the buffer only signals that
        /// `ProcessPositionMarginAdjustments` should run. It is created in the constructor as a
        /// last-item buffer.
        /// </summary>
        private SWBuffer<EmptyBufferType> _bufferMarginAdjustments;

        /// <summary>
        /// Null until the first `QueryAccountInfoAndUpdate`, which creates it. Later calls update
        /// the same instance in place, so anything that reads it before `Init_Internal` finds it
        /// null.
        /// </summary>
        private BybitAccountConfig _accountConfig;
        /// <summary>
        /// Hard cast, so this throws if `PrivateExchange` is not a `BybitPrivateExchange`.
        /// </summary>
        private BybitPrivateExchange _bybitPrivateExchange => (BybitPrivateExchange)PrivateExchange;

        /// <summary>
        /// Created without a due time in `SetupTimers`. It first fires from `Init_Internal`, and
        /// after that only from the `finally` of its own tick.
        /// </summary>
        private System.Threading.Timer? _accountConfigurationTimer { get; set; }

        /// <summary>
        /// The setter is protected, so a derived class can replace this list of position index
        /// strings.
        /// </summary>
        protected List<string> PositionIndices { get; set; } = ["0", "1", "2"];

        public BybitSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel) : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
            // The buffer label uses the first six characters of `Key.UniqueId`; `Substring(0, 6)`
            // throws if the id is shorter than that.
            _bufferMarginAdjustments = _exchangeServicePackage.BufferManager.CreateLastItemBuffer<EmptyBufferType>(ProcessPositionMarginAdjustments, 1000, $"Margin Adjustment|Bybit|" + Key.UniqueId.Substring(0, 6) + "...");
        }

        #region Setup

        /// <summary>
        /// The steps run in this order because every later step reads `_accountConfig`, and the
        /// first call is what creates it. Passing false means no instrument notification is sent
        /// while initialization is still running.
        /// </summary>
        protected override async Task Init_Internal()
        {
            await QueryAccountInfoAndUpdate(updateAccountInstruments: false);

            // In portfolio margin mode no symbol info is requested, so both lists stay empty and
            // the two `ApplyPositionSymbolInfo` calls below receive empty input.
            var linearSymbolInfo = new List<Bybit_Position_Symbol_Info>();
            var inverseSymbolInfo = new List<Bybit_Position_Symbol_Info>();
            if (!_accountConfig.IsPortfolioMarginMode)
            {
                linearSymbolInfo = await _bybitPrivateExchange.GetPositionSymbolInfo("linear");
                inverseSymbolInfo = await _bybitPrivateExchange.GetPositionSymbolInfo("inverse");
            }

            await Init_Internal_Common();

            // Symbol info is fetched before `Init_Internal_Common` but applied after it, so
            // whatever the common init prepares exists before symbol info is written onto it.
            await ApplyPositionSymbolInfo("linear", linearSymbolInfo);
            await ApplyPositionSymbolInfo("inverse", inverseSymbolInfo);

            // Raised once, after both categories are applied, rather than once per category.
            InvokeAccountInstrumentsUpdatedAndCleanDirtyPOCOs();

            // Both timers exist from here on, but only the configuration timer is started, with
            // its first reconciliation 10 seconds later. The recon timer is started by the
            // position snapshot load further down.
            SetupTimers();
            _accountConfigurationTimer?.Change(10000, Timeout.Infinite);

            _swExchangeInfo.IsMainAccount = _accountConfig.IsMainAccount;
        }

        /// <summary>
        /// Both REST calls run in parallel. The awaits after `WhenAll` only read results that are
        /// already complete. If either call fails, `WithAggregatedExceptions` raises the error
        /// before `_accountConfig` or the key's extra information is touched.
        /// </summary>
        private async Task QueryAccountInfoAndUpdate(bool updateAccountInstruments)
        {
            var keyInfoTask = _bybitPrivateExchange.GetApiKeyInfo();
            var accountInfoTask = _bybitPrivateExchange.GetAccountInfo();
            await Task.WhenAll(keyInfoTask, accountInfoTask).WithAggregatedExceptions();
            var keyInfo = await keyInfoTask;
            var accountInfo = await accountInfoTask;

            // The config is updated in place instead of replaced, so code that already holds a
            // reference sees the new flags.
            if (_accountConfig == null)
            {
                _accountConfig = new BybitAccountConfig(keyInfo, accountInfo);
            }
            else
            {
                _accountConfig.UpdateAccountInformation(keyInfo, accountInfo);
            }
            // The key info reports each account flag as a number. Only the value 1 becomes "true";
            // any other value, including 0, becomes "false".
            PrivateExchange.Requestor.Key.AdditionalInformation["UnifiedMarginAccount"] = (keyInfo.UnifiedMarginAccount == 1) ? "true" : "false";
            PrivateExchange.Requestor.Key.AdditionalInformation["UnifiedTradingAccount"] = (keyInfo.UnifiedTradingAccount == 1) ? "true" : "false";

            _swExchangeInfo.IsMainAccount = _accountConfig.IsMainAccount;
            // Permissions are recalculated only after the config and the key's extra information
            // have been refreshed.
            await SetPermissions();

            // Only the configuration timer passes true. Every instrument from `Bob` is re-sent as
            // added or updated, so `UpdateAccountInstruments` can re-evaluate them against the
            // refreshed config. If `Bob` is null, this step is skipped.
            if (updateAccountInstruments && Bob != null)
            {
                var notification = new SWInstrumentsNotification();
                notification.AddedOrUpdated = Bob.GetSWInstruments();
                await UpdateAccountInstruments(notification);
            }
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds()
        {
            return [ExchangeInstrumentKind.CryptoSpot, ExchangeInstrumentKind.CryptoDerivativesLinear, ExchangeInstrumentKind.CryptoDerivativesInverse];
        }

        #endregion Setup

        #region Timers

        /// <summary>
        /// A `System.Threading.Timer` built with only a callback does not fire until `Change` is
        /// called, so creating the timers here does not start them.
        /// </summary>
        private void SetupTimers()
        {
            _bpoReconTimer = new System.Threading.Timer(BPOReconTimer_Tick);
            _accountConfigurationTimer = new System.Threading.Timer(AccountConfigurationTimer_Tick);
        }

        /// <summary>
        /// `async void` callback, so every exception has to be caught here. One that escaped would
        /// be raised on the thread pool instead of to a caller. A data kind is polled only when it
        /// has subscribers; with none at all, the tick only sends notifications and cleans up
        /// orders.
        /// </summary>
        private async void BPOReconTimer_Tick(object? state)
        {
            try
            {
                // Returning early still reaches the `finally`, so polling resumes 15 seconds later
                // even while offline.
                if (!_exchangeServicePackage.OnlineMonitor.OnlineAtLastCheck)
                    return;

                List<Task> reconTasks = [];

                if (!_balanceDeltaSubscribers.IsEmpty)
                {
                    reconTasks.Add(GetSpotWalletBalancesAndUpdate());
                    reconTasks.Add(GetFundingWalletBalancesAndUpdate());
                    reconTasks.Add(GetUnifiedWalletBalancesAndUpdate());
                    reconTasks.Add(GetContractWalletBalancesAndUpdate());
                }

                if (!_orderDeltaSubscribers.IsEmpty)
                {
                    reconTasks.Add(GetSpotOrdersAndUpdate());
                    reconTasks.Add(GetLinearOrdersAndUpdate());
                    reconTasks.Add(GetInverseOrdersAndUpdate());
                }

                if (!_fillDeltaSubscribers.IsEmpty)
                {
                    reconTasks.Add(GetSpotFillsSinceLastReconAndUpdate());
                    reconTasks.Add(GetLinearFillsSinceLastReconAndUpdate());
                    reconTasks.Add(GetInverseFillsSinceLastReconAndUpdate());
                }

                if (!_positionDeltasSubscribers.IsEmpty)
                {
                    reconTasks.Add(GetLinearDerivativePositionsAndUpdate());
                    reconTasks.Add(GetInverseDerivativePositionsAndUpdate());
                }

                // A failed fetch is logged here but does not stop the notifications, the order
                // cleanup or the completion timestamp that follow.
                try
                {
                    if (reconTasks.Count > 0)
                        await Task.WhenAll(reconTasks).WithAggregatedExceptions();
                }
                catch (Exception e)
                {
                    await Logger.Error(e, nameof(BPOReconTimer_Tick));
                }

                await NotifyBalancesChanged();
                await NotifyOrdersChanged();
                await NotifyPositionsChanged();

                await RemoveCompletedUnfilledOrdersIfNecessary();

                _lastSuccessfulReconTimerCompletionTimeSWUTC = SWDateTime.UTCNow;
            }
            catch (Exception e)
            {
                // Errors from the logger itself are swallowed so that the `finally` always
                // reschedules the timer.
                try { await Logger.Error(e, nameof(BPOReconTimer_Tick)); } catch (Exception) { }
            }
            finally
            {
                // The timer is re-armed only after the work finishes, so ticks never overlap. The
                // next run starts 15 seconds after this one ends, not at a fixed rate.
                _bpoReconTimer?.Change(15000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Same pattern as the recon tick: skipped when offline, errors logged, and the timer
        /// re-armed 10 seconds after each run ends.
        /// </summary>
        private async void AccountConfigurationTimer_Tick(object? state)
        {
            try
            {
                if (!_exchangeServicePackage.OnlineMonitor.OnlineAtLastCheck)
                    return;

                await ReconcileAccountConfiguration();
            }
            catch (Exception e)
            {
                try { await Logger.Error(e, nameof(AccountConfigurationTimer_Tick)); } catch (Exception) { }
            }
            finally
            {
                _accountConfigurationTimer?.Change(10000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Refreshed account flags are pushed to instruments first. In portfolio margin mode,
        /// symbol info is then skipped because those instruments have fixed settings.
        /// </summary>
        private async Task ReconcileAccountConfiguration()
        {
            await QueryAccountInfoAndUpdate(updateAccountInstruments: true);

            if (_accountConfig.IsPortfolioMarginMode)
                return;

            var linearTask = ReconcilePositionSymbolInfoCategory("linear");
            var inverseTask = ReconcilePositionSymbolInfoCategory("inverse");
            // Each category task catches and logs its own errors. A failure in one therefore
            // cannot abort the other, and it cannot stop the instruments-updated event below.
            await Task.WhenAll(linearTask, inverseTask).WithAggregatedExceptions();

            InvokeAccountInstrumentsUpdatedAndCleanDirtyPOCOs();
        }

        /// <summary>
        /// Logs but never rethrows, so a failed category leaves the previous symbol info on its
        /// instruments until the next tick.
        /// </summary>
        private async Task ReconcilePositionSymbolInfoCategory(string category)
        {
            try
            {
                var items = await _bybitPrivateExchange.GetPositionSymbolInfo(category);
                await ApplyPositionSymbolInfo(category, items);
            }
            catch (Exception e)
            {
                try { await Logger.Error(e, nameof(ReconcilePositionSymbolInfoCategory)); } catch (Exception) { }
            }
        }
        #endregion Timers

        #region Account Info

        /// <summary>
        /// Builds a new instrument's settings from the account flags. Only derivatives get a margin
        /// mode: Cross when the account is classic or not in isolated mode, otherwise Isolated. For
        /// example, a non-classic account in isolated mode gets Isolated, while a classic account
        /// always starts at Cross. Spot instruments come back with only the key id set here.
        /// </summary>
        protected internal override AccountInstrument SetupDefaultAccountInstrumentsValues(ISWInstrument swi)
        {
            var accountInstrument = new Models.Private.AccountInstrument(PrivateExchange.Requestor.Key.UniqueId);

            var isDerivativeType = swi.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesLinear || swi.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesInverse;
            if (isDerivativeType)
                accountInstrument.MarginMode = _accountConfig.IsClassicAccount || !_accountConfig.IsIsolatedMarginMode ? MarginMode.Cross : MarginMode.Isolated;

            // In portfolio margin mode derivatives return early as one-way, with no leverage
            // values and no leverage adjustment. `MarginModeAdjustmentLevel` is not set on this
            // path.
            if (_accountConfig.IsPortfolioMarginMode && isDerivativeType)
            {
                accountInstrument.PositionMode = PositionMode.OneWay;
                accountInstrument.CanAdjustHedgeMode = false;
                accountInstrument.CrossMarginLeverage = null;
                accountInstrument.IsolatedMarginLeverage = null;
                accountInstrument.CrossMarginLeverageAdjustmentLevel = AdjustmentLevel.NoAdjustment;
                accountInstrument.IsolatedMarginLeverageAdjustmentLevel = AdjustmentLevel.NoAdjustment;
                return accountInstrument;
            }

            // Inverse: a `IsUnifiedAccount2` account can neither switch hedge mode nor change
            // margin mode. Leverage stays manually adjustable either way.
            if (swi.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesInverse)
            {
                accountInstrument.CanAdjustHedgeMode = !_accountConfig.IsUnifiedAccount2;
                accountInstrument.MarginModeAdjustmentLevel = _accountConfig.IsUnifiedAccount2 ? AdjustmentLevel.NoAdjustment : AdjustmentLevel.ManualAdjustment;
                accountInstrument.CrossMarginLeverageAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
                accountInstrument.IsolatedMarginLeverageAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
            }
            else if (swi.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesLinear)
            {
                accountInstrument.CanAdjustHedgeMode = true;
                if (_accountConfig.IsUnifiedAccount1 || _accountConfig.IsUnifiedAccount2)
                {
                    accountInstrument.MarginModeAdjustmentLevel = AdjustmentLevel.NoAdjustment;
                    accountInstrument.IsolatedMarginLeverageAdjustmentLevel = _accountConfig.IsIsolatedMarginMode ? AdjustmentLevel.ManualAdjustment : AdjustmentLevel.NoAdjustment;
                }
                else
                {
                    accountInstrument.MarginModeAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
                    accountInstrument.IsolatedMarginLeverageAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
                }
                accountInstrument.CrossMarginLeverageAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
            }

            return accountInstrument;
        }

        /// <summary>
        /// Brings an existing instrument in line with the current account flags, using the same
        /// rules as `SetupDefaultAccountInstrumentsValues`. It returns true if any field changed.
        /// Each field is written only when it differs, so an instrument that already matches
        /// returns false and is not marked changed.
        /// </summary>
        protected internal override Task<bool> PerformAdditionalChangesToAccountInstrument(AccountInstrument ai)
        {
            var hasChanges = false;

            // The portfolio branch also forces Cross margin mode and returns immediately, so the
            // unified and classic checks below never apply to derivatives in this mode.
            if (_accountConfig.IsPortfolioMarginMode)
            {
                if (ai.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesLinear || ai.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesInverse)
                {
                    if (ai.PositionMode != PositionMode.OneWay)
                    {
                        ai.PositionMode = PositionMode.OneWay;
                        hasChanges = true;
                    }
                    if (ai.CanAdjustHedgeMode)
                    {
                        ai.CanAdjustHedgeMode = false;
                        hasChanges = true;
                    }
                    if (ai.CrossMarginLeverage != null)
                    {
                        ai.CrossMarginLeverage = null;
                        hasChanges = true;
                    }
                    if (ai.IsolatedMarginLeverage != null)
                    {
                        ai.IsolatedMarginLeverage = null;
                        hasChanges = true;
                    }
                    if (ai.CrossMarginLeverageAdjustmentLevel != AdjustmentLevel.NoAdjustment)
                    {
                        ai.CrossMarginLeverageAdjustmentLevel = AdjustmentLevel.NoAdjustment;
                        hasChanges = true;
                    }
                    if (ai.IsolatedMarginLeverageAdjustmentLevel != AdjustmentLevel.NoAdjustment)
                    {
                        ai.IsolatedMarginLeverageAdjustmentLevel = AdjustmentLevel.NoAdjustment;
                        hasChanges = true;
                    }
                    if (ai.MarginMode != MarginMode.Cross)
                    {
                        ai.MarginMode = MarginMode.Cross;
                        hasChanges = true;
                    }

                    return Task.FromResult(hasChanges);
                }
            }

            // Inverse and linear get the same adjustment levels as the defaults. If the account
            // flags changed since creation, for example a classic account upgraded to a unified
            // account type, these levels are corrected.
            if (ai.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesInverse)
            {
                var canAdjustHedgeMode = !_accountConfig.IsUnifiedAccount2;
                var marginModeAdjustmentLevel = _accountConfig.IsUnifiedAccount2 ? AdjustmentLevel.NoAdjustment : AdjustmentLevel.ManualAdjustment;
                if (ai.CanAdjustHedgeMode != canAdjustHedgeMode)
                {
                    ai.CanAdjustHedgeMode = canAdjustHedgeMode;
                    hasChanges = true;
                }
                if (ai.MarginModeAdjustmentLevel != marginModeAdjustmentLevel)
                {
                    ai.MarginModeAdjustmentLevel = marginModeAdjustmentLevel;
                    hasChanges = true;
                }
                if (ai.CrossMarginLeverageAdjustmentLevel != AdjustmentLevel.ManualAdjustment)
                {
                    ai.CrossMarginLeverageAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
                    hasChanges = true;
                }
                if (ai.IsolatedMarginLeverageAdjustmentLevel != AdjustmentLevel.ManualAdjustment)
                {
                    ai.IsolatedMarginLeverageAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
                    hasChanges = true;
                }
            }
            else if (ai.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesLinear)
            {
                if (!ai.CanAdjustHedgeMode)
                {
                    ai.CanAdjustHedgeMode = true;
                    hasChanges = true;
                }
                var marginModeAdjustmentLevel = _accountConfig.IsUnifiedAccount1 || _accountConfig.IsUnifiedAccount2 ? AdjustmentLevel.NoAdjustment : AdjustmentLevel.ManualAdjustment;
                var isolatedMarginLeverageAdjustmentLevel = _accountConfig.IsUnifiedAccount1 || _accountConfig.IsUnifiedAccount2 ? (_accountConfig.IsIsolatedMarginMode ? AdjustmentLevel.ManualAdjustment : AdjustmentLevel.NoAdjustment) : AdjustmentLevel.ManualAdjustment;
                if (ai.MarginModeAdjustmentLevel != marginModeAdjustmentLevel)
                {
                    ai.MarginModeAdjustmentLevel = marginModeAdjustmentLevel;
                    hasChanges = true;
                }
                if (ai.CrossMarginLeverageAdjustmentLevel != AdjustmentLevel.ManualAdjustment)
                {
                    ai.CrossMarginLeverageAdjustmentLevel = AdjustmentLevel.ManualAdjustment;
                    hasChanges = true;
                }
                if (ai.IsolatedMarginLeverageAdjustmentLevel != isolatedMarginLeverageAdjustmentLevel)
                {
                    ai.IsolatedMarginLeverageAdjustmentLevel = isolatedMarginLeverageAdjustmentLevel;
                    hasChanges = true;
                }
            }

            // For linear instruments on a unified account this sets the same isolated-leverage
            // level that was already computed in the linear branch above.
            if (_accountConfig.IsUnifiedAccount1 || _accountConfig.IsUnifiedAccount2)
            {
                if (ai.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesLinear)
                {
                    var isolatedMarginLeverageAdjustmentLevel = _accountConfig.IsIsolatedMarginMode ? AdjustmentLevel.ManualAdjustment : AdjustmentLevel.NoAdjustment;
                    if (ai.IsolatedMarginLeverageAdjustmentLevel != isolatedMarginLeverageAdjustmentLevel)
                    {
                        ai.IsolatedMarginLeverageAdjustmentLevel = isolatedMarginLeverageAdjustmentLevel;
                        hasChanges = true;
                    }
                }
            }

            // Non-classic accounts have one account-wide margin mode, which is copied onto each
            // derivative. For example, if the account switched to isolated mode, a linear
            // instrument still on Cross is set to Isolated and true is returned. Classic accounts
            // keep whatever margin mode the instrument already has.
            if (!_accountConfig.IsClassicAccount)
            {
                if (ai.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesLinear || ai.ExchangeInstrumentKind == ExchangeInstrumentKind.CryptoDerivativesInverse)
                {
                    var marginModeToUse = _accountConfig.IsIsolatedMarginMode ? MarginMode.Isolated : MarginMode.Cross;
                    if (ai.MarginMode != marginModeToUse)
                    {
                        ai.MarginMode = marginModeToUse;
                        hasChanges = true;
                    }
                }
            }

            return Task.FromResult(hasChanges);
        }

        /// <summary>
        /// Refreshes only this instrument's symbol, not its whole category.
        /// </summary>
        protected internal override Task UpdateHedgeModeMarginAndLeverageForAccountInstrument(ISWInstrument accountInstrument)
            => RefreshPositionSymbolInfo(accountInstrument, categoryWide: false);

        /// <summary>
        /// Reloads Bybit's position-symbol-info for the instrument's category and reflects the result
        /// onto the account instruments. Errors are logged only.
        /// </summary>
        /// <param name="accountInstrument">Instrument whose category and symbol are refreshed.</param>
        /// <param name="categoryWide">True to query the whole category; false to query only the given symbol.</param>
        private async Task RefreshPositionSymbolInfo(ISWInstrument accountInstrument, bool categoryWide)
        {
            try
            {
                string category;
                // Spot has no position-symbol info and returns silently. Kinds other than spot,
                // linear and inverse log a warning once and return.
                switch (accountInstrument.ExchangeInstrumentKind)
                {
                    case ExchangeInstrumentKind.CryptoDerivativesInverse:
                        category = "inverse";
                        break;
                    case ExchangeInstrumentKind.CryptoSpot:
                        return;
                    case ExchangeInstrumentKind.CryptoDerivativesLinear:
                        category = "linear";
                        break;
                    default:
                        await Logger.LogWarningMessageOnce($"Encountered unexpected exchange instrument kind in BybitSWExchange {accountInstrument.ExchangeInstrumentKind}. Unable to update hedge mode.");
                        return;
                }

                // Checked after the kind mapping, so in portfolio margin mode an unexpected kind
                // still produces its warning.
                if (_accountConfig.IsPortfolioMarginMode)
                    return;

                var symbol = categoryWide ? null : accountInstrument.SymbolExchange;
                var items = await _bybitPrivateExchange.GetPositionSymbolInfo(category, symbol);
                await ApplyPositionSymbolInfo(category, items);
                // Raised after every single refresh, not batched with other refreshes.
                InvokeAccountInstrumentsUpdatedAndCleanDirtyPOCOs();
            }
            catch (Exception e)
            {
                try { await Logger.Error(e, nameof(RefreshPositionSymbolInfo)); } catch (Exception) { }
            }
        }

        #endregion Account Info

        #region Subscriptions

        /// <summary>
        /// The base subscription is always registered without a snapshot, whatever the caller asks
        /// for. The snapshot is loaded here instead, at most once across all subscribers.
        /// </summary>
        public override async Task SubscribeToBalanceDeltas(SWSubscribeType subscribeType, Func<SWBalanceNotification, Task> callBack, bool includeSnapshot = false)
        {
            await base.SubscribeToBalanceDeltas(subscribeType, callBack, false);

            try
            {
                await _balancesSubscriptionSemaphore.WaitAsync();

                // The semaphore makes concurrent first subscribers wait, so only one of them loads
                // the snapshot. The flag is set only after loading succeeds, so after a failure
                // the next subscriber tries again.
                if (!_swExchangeInfo.BalancesLoaded)
                {
                    await SubscribeToAllBalancesForInitialization(SWSubscribeType.SnapshotAndDeltas);
                    _swExchangeInfo.BalancesLoaded = true;
                    await NotifySWExchangeInfoChanged();
                }
            }
            finally
            {
                _balancesSubscriptionSemaphore.Release();
            }
        }

        /// <summary>
        /// The four wallet snapshots and the live subscription run concurrently, so live updates
        /// may arrive while the snapshots are still being applied. Any failure is raised in
        /// aggregate to the caller.
        /// </summary>
        private async Task SubscribeToAllBalancesForInitialization(SWSubscribeType subscribeType)
        {
            List<Task> tasks = [];

            if (subscribeType == SWSubscribeType.SnapshotAndDeltas)
            {
                tasks.Add(GetSpotWalletBalancesAndUpdate());
                tasks.Add(GetFundingWalletBalancesAndUpdate());
                tasks.Add(GetUnifiedWalletBalancesAndUpdate());
                tasks.Add(GetContractWalletBalancesAndUpdate());
            }

            tasks.Add(_bybitPrivateExchange.SubscribeToBalances(subscribeType, OnBalances));
            await Task.WhenAll(tasks).WithAggregatedExceptions();
        }

        /// <summary>
        /// Same load-once pattern as balances, using its own semaphore and `PositionsLoaded` flag.
        /// </summary>
        public override async Task SubscribeToPositionsDeltas(SWSubscribeType subscribeType, Func<SWPositionNotification, Task> callBack, bool includeSnapshot = false)
        {
            await base.SubscribeToPositionsDeltas(subscribeType, callBack, false);

            try
            {
                await _positionsSubscriptionSemaphore.WaitAsync();

                if (!_swExchangeInfo.PositionsLoaded)
                {
                    await SubscribeToAllPositionsForInitialization(SWSubscribeType.SnapshotAndDeltas);
                    _swExchangeInfo.PositionsLoaded = true;
                    await NotifySWExchangeInfoChanged();
                }
            }
            finally
            {
                _positionsSubscriptionSemaphore.Release();
            }
        }

        /// <summary>
        /// Unlike balances and orders, the position snapshot is fully awaited before the live
        /// subscription starts. After the snapshot, the recon timer is set to run after 1 second.
        /// </summary>
        private async Task SubscribeToAllPositionsForInitialization(SWSubscribeType subscribeType)
        {
            if (subscribeType == SWSubscribeType.SnapshotAndDeltas)
            {
                await Logger.Info("Loading the initial Bybit position snapshot. The account will only be considered loaded once all position data has been processed.");
                await Task.WhenAll(GetLinearDerivativePositionsAndUpdate(), GetInverseDerivativePositionsAndUpdate()).WithAggregatedExceptions();
                _bpoReconTimer?.Change(1000, Timeout.Infinite);
            }

            await _bybitPrivateExchange.SubscribeToPositions(subscribeType, OnPositions);
        }

        /// <summary>
        /// Same load-once pattern, using the orders semaphore and the `OrdersLoaded` flag.
        /// </summary>
        public override async Task SubscribeToOrderDeltas(SWSubscribeType subscribeType, Func<SWOrderNotification, Task> callBack, bool includeSnapshot = false)
        {
            await base.SubscribeToOrderDeltas(subscribeType, callBack, false);

            try
            {
                await _ordersSubscriptionSemaphore.WaitAsync();

                if (!_swExchangeInfo.OrdersLoaded)
                {
                    await SubscribeToAllOrdersForInitialization(SWSubscribeType.SnapshotAndDeltas);
                    _swExchangeInfo.OrdersLoaded = true;
                    await NotifySWExchangeInfoChanged();
                }
            }
            finally
            {
                _ordersSubscriptionSemaphore.Release();
            }
        }

        /// <summary>
        /// The spot, linear and inverse order snapshots run concurrently with the live order
        /// subscription.
        /// </summary>
        private async Task SubscribeToAllOrdersForInitialization(SWSubscribeType subscribeType)
        {
            List<Task> tasks = [];

            if (subscribeType == SWSubscribeType.SnapshotAndDeltas)
            {
                tasks.Add(GetSpotOrdersAndUpdate());
                tasks.Add(GetLinearOrdersAndUpdate());
                tasks.Add(GetInverseOrdersAndUpdate());
            }

            tasks.Add(_bybitPrivateExchange.SubscribeToOrders(subscribeType, OnOrders));
            await Task.WhenAll(tasks).WithAggregatedExceptions();
        }

        /// <summary>
        /// Fills get no separate snapshot call; the execution subscription itself is requested as
        /// `SnapshotAndDeltas`.
        /// </summary>
        public override async Task SubscribeToFillDeltas(SWSubscribeType subscribeType, Func<SWFillNotification, Task> callBack, bool includeSnapshot = false)
        {
            await base.SubscribeToFillDeltas(subscribeType, callBack, false);

            try
            {
                await _fillSubscriptionSemaphore.WaitAsync();

                if (!_swExchangeInfo.FillsLoaded)
                {
                    await _bybitPrivateExchange.SubscribeToExecutions(SWSubscribeType.SnapshotAndDeltas, OnExecutions);
                    _swExchangeInfo.FillsLoaded = true;
                    await NotifySWExchangeInfoChanged();
                }
            }
            finally
            {
                _fillSubscriptionSemaphore.Release();
            }
        }

        /// <summary>
        /// Wallet updates are routed by account type, compared case-insensitively. Contract wallets
        /// use the instrument kind that the account config chooses. A null or unknown account type
        /// falls to `default`, so it is reported once and skipped.
        /// </summary>
        private async Task OnBalances(List<Bybit_WalletBalance> walletBalances)
        {
            foreach (var walletBalance in walletBalances)
            {
                switch (walletBalance.AccountType?.ToLower())
                {
                    case "unified":
                        await UpdateBalances(ExchangeInstrumentKind.CryptoDerivativesUnified, walletBalance);
                        break;

                    case "contract":
                        await UpdateBalances(_accountConfig.ContractWalletKind, walletBalance);
                        break;

                    case "spot":
                        await UpdateBalances(ExchangeInstrumentKind.CryptoSpot, walletBalance);
                        break;

                    default:
                        await Logger.LogWarningMessageOnce($"Unhandled AccountType: {walletBalance.AccountType} inside BybitSWExchange when parsing balances. Please log a feature request.");
                        break;
                }
            }
        }

        /// <summary>
        /// Positions are split by category, compared case-insensitively, and any other category is
        /// dropped. Linear positions are handled before inverse ones, and each update runs only
        /// when that category has entries.
        /// </summary>
        private async Task OnPositions(List<Bybit_Position> positions)
        {
            var linearPositions = positions.Where(p => p.Category.ToLower() == "linear").ToList();
            if (linearPositions.Any())
                await UpdateLinearPositions(linearPositions);

            var inversePositions = positions.Where(p => p.Category.ToLower() == "inverse").ToList();
            if (inversePositions.Any())
                await UpdateInversePositions(inversePositions);
        }

        #endregion Subscriptions
    }
}

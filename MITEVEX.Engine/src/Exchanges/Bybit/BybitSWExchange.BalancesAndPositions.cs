/*
 * Polls Bybit REST endpoints for spot, unified, contract and funding wallet balances and for
 * linear and inverse derivative positions, and merges the results into the shared _balances and
 * _positions dictionaries. Each Get...AndUpdate method first checks an _accountConfig flag, then
 * fetches data and writes it into the entries, either directly or through an Update... helper. An
 * ExchangeException whose code is in AuthenticationErrors is logged once as a warning; most of
 * these handlers also clear a permission flag so later polls return early, and any other exchange
 * error is rethrown. The updaters get or create entries, skip those whose stored update time is
 * newer, and reconcile absent entries only when the whole batch was applied. After a pass they
 * notify listeners, and most also enqueue an empty item on _bufferMarginAdjustments.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using MarginLeverageAdjustmentLevel = MITEVEX.Models.EngineModels.AdjustmentLevel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Transactions;
using static MITEVEX.Core.Utilities.Extensions;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public partial class BybitSWExchange : SWExchangeBase
    {
        /// <summary>
        /// Spot balances are polled only for classic accounts that still hold spot permission. A
        /// matching authentication error clears HasSpotTradingPermissions, so every later call
        /// returns at the guard without a request.
        /// </summary>
        protected async Task GetSpotWalletBalancesAndUpdate()
        {
            #region Request Balances
            try
            {
                if (!_accountConfig.IsClassicAccount || !_accountConfig.HasSpotTradingPermissions)
                    return;

                // The balances go to UpdateBalances with enforceRecon true, so spot coins missing
                // from this response can be removed, provided every coin in it was fresh.
                var walletBalance = await _bybitPrivateExchange.GetWalletBalance("SPOT");

                await UpdateBalances(ExchangeInstrumentKind.Spot, walletBalance, true);
            }
            catch (ExchangeException ee)
            {
                //NOTE : BybitSWExchange supports User API Keys  And Master API keys, each are structured differently wrt auth capability
                //Master Api Key would have full auth permissions on spot account and on contract account
                //User API CAN have permissions for either spot account or contract account 

                var authentication_error = _accountConfig.AuthenticationErrors.Contains(ee.ExchangeError.ExchangeErrorCode);
                // Only error codes listed in AuthenticationErrors are absorbed here. Any other
                // ExchangeException leaves through the bare throw with its original stack.
                switch (authentication_error)
                {
                    case true:
                        await Logger.LogWarningMessageOnce($"The API key you used to connect to { PrivateExchange.ExchangeName} is not permissioned for Spot trading. Account balances will not be visible. {GetMessageToAppendToAuthenticationFailure()}");
                        // Once this flag is cleared, spot balances are no longer requested by this
                        // method.
                        _accountConfig.HasSpotTradingPermissions = false;
                        break;
                    case false:
                        throw;
                }
            }
            #endregion Request Balances
        }
        /// <summary>
        /// Unified balances apply only to non-classic accounts. The wallet is fetched first, then a
        /// separate withdrawable-amount request runs per funded coin before the merged result
        /// reaches UpdateBalances. The authentication branch here clears no flag, so the request is
        /// repeated on each call.
        /// </summary>
        protected async Task GetUnifiedWalletBalancesAndUpdate()
        {
            #region Request Balances
            try
            {
                if (_accountConfig.IsClassicAccount)
                    return;

                var balances = await _bybitPrivateExchange.GetWalletBalance("UNIFIED");

                // Only coins whose WalletBalance is above zero get a withdrawable lookup; a null
                // WalletBalance compares false and is skipped. The HashSet drops duplicate coin
                // names after uppercasing.
                var coins = balances.Coins.Where(c => c.WalletBalance > 0).Select(b => b.Coin.ToUpper()).ToHashSet();
                var tasks = new Dictionary<string, Task<Bybit_Unified_AvailableToWithdraw>>();
                foreach (var coin in coins)
                {
                    // Each request starts as soon as it is added and is not awaited in the loop.
                    // The 50 ms pause spaces out the starts, so ten coins take about 500 ms before
                    // the wait below begins.
                    tasks.Add(coin, _bybitPrivateExchange.GetUnifiedAvailableToWithdraw(coin));
                    await Task.Delay(50);  //this could be a surface trigger for over throttling since this function will be called in succession
                }

                try
                {
                    // Failures are caught so that one failed coin does not abandon the whole
                    // unified update; the status of each task is inspected afterwards.
                    await Task.WhenAll(tasks.Values).WithAggregatedExceptions();
                }
                catch (Exception)
                {
                    // Each coin's task status is checked below.
                }

                foreach (var coinBalance in balances.Coins)
                {
                    // Coins without a task, such as those with a zero balance, keep whatever
                    // AvailableToWithdraw the wallet response carried.
                    if (tasks.TryGetValue(coinBalance.Coin, out var task))
                    {
                        // A faulted or cancelled task, a null result, or a null
                        // AvailableWithdrawal leaves the coin's value untouched. Reading Result is
                        // safe here only because IsCompletedSuccessfully was checked first.
                        if (task.IsCompletedSuccessfully && task.Result != null)
                        {
                            if (task.Result.AvailableWithdrawal.HasValue)
                            {
                                coinBalance.AvailableToWithdraw = task.Result.AvailableWithdrawal;
                            }
                        }
                    }
                }

                // The Unified kind makes UpdateBalances also maintain the account-level USD entry.
                await UpdateBalances(ExchangeInstrumentKind.Unified, balances, true);
            }
            catch (ExchangeException ee)
            {
                var authentication_error = _accountConfig.AuthenticationErrors.Contains(ee.ExchangeError.ExchangeErrorCode);
                switch (authentication_error)
                {
                    case true:
                        // No permission flag is cleared, unlike the spot and contract handlers;
                        // the warning helper is the once-only variant.
                        await Logger.LogWarningMessageOnce($"The API key you used to connect to { PrivateExchange.ExchangeName} is not permissioned to view Unified trading balances. {GetMessageToAppendToAuthenticationFailure()}");
                        break;
                    case false:
                        throw;
                }
            }
            #endregion Request Balances
        }
        /// <summary>
        /// The contract wallet is skipped without contract order permission or when
        /// IsUnifiedAccount2 is set. Balance keys use _accountConfig.ContractWalletKind rather than
        /// a fixed kind.
        /// </summary>
        protected async Task GetContractWalletBalancesAndUpdate()
        {
            #region Request Balances
            try
            {
                if (!_accountConfig.HasContractOrderPermissions || _accountConfig.IsUnifiedAccount2)
                    return;

                var balances = await _bybitPrivateExchange.GetWalletBalance("CONTRACT");

                await UpdateBalances(_accountConfig.ContractWalletKind, balances, true);
            }
            catch (ExchangeException ee)
            {
                //NOTE : BybitSWExchange supports User API Keys  And Master API keys, each are structured differently wrt auth capability
                //Master Api Key would have full auth permissions on spot account and on contract account
                //User API CAN have permissions for either spot account or contract account 

                var authentication_error = _accountConfig.AuthenticationErrors.Contains(ee.ExchangeError.ExchangeErrorCode);
                switch (authentication_error)
                {
                    case true:
                        await Logger.LogWarningMessageOnce($"The API key you used to connect to { PrivateExchange.ExchangeName} is not permissioned for viewing the Contract wallet kind. Account balances will not be visible. {GetMessageToAppendToAuthenticationFailure()}");
                        // Clearing HasContractOrderPermissions stops this method from requesting
                        // contract balances again.
                        _accountConfig.HasContractOrderPermissions = false;
                        break;
                    case false:
                        throw;
                }
            }
            #endregion Request Balances
        }
        /// <summary>
        /// Shared by the spot, unified and contract pollers. Each coin's entry is found or created
        /// under the key built from kind and coin, skipped when stale, and otherwise overwritten.
        /// Any stale entry turns enforceRecon off, because reconciling a partly applied snapshot
        /// could remove balances that newer data still supports.
        /// </summary>
        private async Task UpdateBalances(ExchangeInstrumentKind exchangeInstrumentKind, Bybit_WalletBalance walletBalance, bool enforceRecon = false)
        {
            // This set lists the coins that reconciliation keeps. It includes coins whose entries
            // are skipped as stale, so those are never removed.
            var coinsFromRest = walletBalance.Coins.Select(b => b.Coin).ToHashSet();

            if (exchangeInstrumentKind == ExchangeInstrumentKind.Unified)
            {
                // USD is added to the kept set so reconciliation does not remove the account-level
                // USD entry, which does not appear among the returned coins.
                coinsFromRest.Add("USD");  //Present the USD quote for the whole account
                var usd_key = GetBalanceKey(exchangeInstrumentKind, "USD");
                // A new entry gets its key, base currency, display currency and instrument kind
                // before it is added, so listeners never see it half set up.
                if (!_balances.TryGetValue(usd_key, out var usd_balance_nb))
                {
                    usd_balance_nb = GetNewSWBalance(usd_key);
                    SetBaseCurrencyOnSWBalance(usd_balance_nb, "USD");
                    await SetSWBalanceDisplayBaseCurrency(usd_balance_nb);
                    usd_balance_nb.ExchangeInstrumentKind = exchangeInstrumentKind;
                    _balances.TryAdd(usd_key, usd_balance_nb);
                }
                // A stale USD snapshot only turns reconciliation off; the per-coin loop below
                // still runs.
                if (!await ShouldUpdateSWBalanceBasedOnSWUpdateTime(walletBalance.RestRequestTimeUTC, usd_balance_nb))
                {
                    enforceRecon = false;
                }
                else
                {
                    usd_balance_nb.Tag = walletBalance;
                    // The USD entry carries only the account-wide available balance; a null
                    // TotalAvailableBalance becomes 0.
                    usd_balance_nb.BaseCurrency_Available = walletBalance.TotalAvailableBalance.GetValueOrDefault();
                }
            }
            foreach (var coinBalance in walletBalance.Coins)
            {
                var balance_key = GetBalanceKey(exchangeInstrumentKind, coinBalance.Coin);

                if (!_balances.TryGetValue(balance_key, out var balance_nb))
                {
                    balance_nb = GetNewSWBalance(balance_key);
                    SetBaseCurrencyOnSWBalance(balance_nb, coinBalance.Coin);
                    await SetSWBalanceDisplayBaseCurrency(balance_nb);
                    balance_nb.ExchangeInstrumentKind = exchangeInstrumentKind;
                    _balances.TryAdd(balance_key, balance_nb);
                }
                // Every coin is checked against the single RestRequestTimeUTC of the whole
                // response.
                if (!await ShouldUpdateSWBalanceBasedOnSWUpdateTime(walletBalance.RestRequestTimeUTC, balance_nb))
                {
                    enforceRecon = false;
                    continue;
                }
                balance_nb.Tag = coinBalance;
                balance_nb.BaseCurrency_WalletBalance = coinBalance.WalletBalance.GetValueOrDefault();
                balance_nb.BaseCurrency_UPnl = coinBalance.UnrealisedPnl.GetValueOrDefault();
                balance_nb.BaseCurrency_RPnl = coinBalance.CumRealisedPnl.GetValueOrDefault();
                // NAV is the wallet balance plus unrealised PnL, with nulls read as 0. For
                // example, a wallet of 1000 with UPnl of -50 gives a NAV of 950.
                balance_nb.BaseCurrency_NAV = balance_nb.BaseCurrency_WalletBalance + balance_nb.BaseCurrency_UPnl;
                balance_nb.BaseCurrency_InitialMargin = coinBalance.TotalPositionIM.GetValueOrDefault();
                // The VariationMargin field is filled from the coin's TotalPositionMM value.
                balance_nb.BaseCurrency_VariationMargin = coinBalance.TotalPositionMM.GetValueOrDefault();
                // For spot, the available amount equals the wallet balance. Other kinds take
                // AvailableToWithdraw only when it is present; otherwise the previous available
                // figure stays.
                if (exchangeInstrumentKind == ExchangeInstrumentKind.Spot)
                {
                    balance_nb.BaseCurrency_Available = balance_nb.BaseCurrency_WalletBalance;
                }
                else if (coinBalance.AvailableToWithdraw != null)
                {
                    balance_nb.BaseCurrency_Available = coinBalance.AvailableToWithdraw.Value;
                }
            }

            // Reconciliation runs only if the caller asked for it and no balance entry was skipped
            // as stale.
            if (enforceRecon)
            {
                await ReconcileBalancesAndRemoveIfNecessary(coinsFromRest, exchangeInstrumentKind);
            }

            await NotifyBalancesChanged();
            // An empty item is enqueued after every update, even one that changed nothing.
            await _bufferMarginAdjustments.Enqueue(EmptyBufferType.Empty);
        }
        /// <summary>
        /// Funding balances are polled only while internal transfers are authorised. A null
        /// response returns early, before any listener is notified.
        /// </summary>
        protected async Task GetFundingWalletBalancesAndUpdate()
        {
            #region Request Balances
            try
            {
                if (!_accountConfig.IsAuthorisedForInternalTransfers)
                    return;

                var balances = await _bybitPrivateExchange.GetFundingBalances();

                if (balances == null)
                    return;

                // Reconciliation is on by default and is turned off if any coin is out of order.
                bool enforceRecon = true;
                var exchangeInstrumentKind = ExchangeInstrumentKind.Funding;
                foreach (var coinBalance in balances)
                {
                    var marginKey = GetBalanceKey(exchangeInstrumentKind, coinBalance.Coin);

                    if (!_balances.TryGetValue(marginKey, out var balance_nb))
                    {
                        balance_nb = GetNewSWBalance(marginKey);
                        SetBaseCurrencyOnSWBalance(balance_nb, coinBalance.Coin);
                        await SetSWBalanceDisplayBaseCurrency(balance_nb);
                        balance_nb.ExchangeInstrumentKind = exchangeInstrumentKind;
                        _balances.TryAdd(marginKey, balance_nb);
                    }
                    // Each funding coin carries its own RestRequestTimeUTC, so freshness is judged
                    // per coin rather than per response.
                    if (!await ShouldUpdateSWBalanceBasedOnSWUpdateTime(coinBalance.RestRequestTimeUTC, balance_nb))
                    {
                        //not updated, because we are out of order
                        enforceRecon = false;
                        continue;
                    }
                    //update the message and tag it so that old messages dont clobber present messages
                    balance_nb.Tag = coinBalance;
                    // A null WalletBalance or TransferBalance leaves the previous value in place
                    // rather than zeroing it.
                    if (coinBalance.WalletBalance != null)
                    {
                        balance_nb.BaseCurrency_WalletBalance = coinBalance.WalletBalance.Value;
                    }
                    if (coinBalance.TransferBalance != null)
                    {
                        balance_nb.BaseCurrency_Available = coinBalance.TransferBalance.Value;
                    }
                    // Funding balances have no PnL, so NAV equals the wallet balance.
                    balance_nb.BaseCurrency_NAV = balance_nb.BaseCurrency_WalletBalance; //Set no matter what
                }



                if (enforceRecon)
                {
                    // The kept set comes from the response's coins, including any that were
                    // skipped as stale.
                    await ReconcileBalancesAndRemoveIfNecessary(balances.Select(b => b.Coin).ToHashSet(), exchangeInstrumentKind);
                }
                // Unlike UpdateBalances, this path does not enqueue onto _bufferMarginAdjustments.
                await NotifyBalancesChanged();
            }
            catch (ExchangeException ee)
            {
                //NOTE : BybitSWExchange supports User API Keys  And Master API keys, each are structured differently wrt auth capability
                //Master Api Key would have full auth permissions on spot account and on contract account
                //User API CAN have permissions for either spot account or contract account 

                var authentication_error = _accountConfig.AuthenticationErrors.Contains(ee.ExchangeError.ExchangeErrorCode);
                switch (authentication_error)
                {
                    case true:
                        await Logger.LogWarningMessageOnce($"The API key you used to connect to { PrivateExchange.ExchangeName} is not permissioned for Inverse Derivative trading. Account balances will not be visible. {GetMessageToAppendToAuthenticationFailure()}");
                        // Clearing IsAuthorisedForInternalTransfers stops this method from polling
                        // funding balances on later calls.
                        _accountConfig.IsAuthorisedForInternalTransfers = false;
                        break;
                    case false:
                        throw;
                }
            }

            #endregion Request Balances
        }
        /// <summary>
        /// Linear positions are fetched through GetLinearPrivateDataBySettlementCurrency, which
        /// receives the per-settle-coin position call as a delegate. A matching authentication
        /// error clears HasContractPositionPermissions, and that flag also gates the inverse
        /// position poll.
        /// </summary>
        private async Task GetLinearDerivativePositionsAndUpdate()
        {
            #region Request Positions With RestClient
            try
            {
                if (!_accountConfig.HasContractPositionPermissions)
                    return;

                var result = await GetLinearPrivateDataBySettlementCurrency<Bybit_Position>(_bybitPrivateExchange.GetLinearPositionInfoBySettleCoin);

                await UpdateLinearPositions(result, true);
            }
            catch (ExchangeException ee)
            {
                var authentication_error = _accountConfig.AuthenticationErrors.Contains(ee.ExchangeError.ExchangeErrorCode);
                switch (authentication_error)
                {
                    case true:
                        await Logger.LogWarningMessageOnce($"The API key you used to connect to { PrivateExchange.ExchangeName} is not permissioned to view Derivative Positions. {GetMessageToAppendToAuthenticationFailure()}");
                        _accountConfig.HasContractPositionPermissions = false;
                        break;
                    case false:
                        throw;
                }
            }
            #endregion  Request Positions With RestClient
        }
        /// <summary>
        /// Applies a linear position snapshot to _positions. Entries are found or created by
        /// instrument, side and margin mode, skipped when stale, and refilled from the response.
        /// Open keys are collected so reconciliation can zero positions that have disappeared. A
        /// disposed exchange info returns before anything is touched.
        /// </summary>
        private async Task UpdateLinearPositions(List<Bybit_Position> positions, bool enforceRecon = false)
        {
            if (_swExchangeInfo.IsDisposed)
                return;

            var accountInstrumentsChanged = false;

            var positionKeysInMessage = new HashSet<string>();
            foreach (var bp in positions)
            {
                // The side is derived from PositionIndex, so one-way and hedge entries for the
                // same symbol can map to different sides.
                var positionSide = GetPositionSide(bp.PositionIndex);
                // Every position in this list is looked up as a WalletContractUSDT instrument.
                var eik = ExchangeInstrumentKind.WalletContractUSDT;
                var usEx = new UniqueExchangeSymbol(bp.Symbol, eik);
                // An unknown symbol is logged once and skipped. Because its key never enters
                // positionKeysInMessage, reconciliation may zero an existing entry for it.
                if (!GetAccountInstrumentFromUniqueExchangeSymbolInternal(usEx, out var account_instrument))
                {
                    await Logger.LogWarningMessageOnce($"Unable to look up AccountInstrument from symbolExchange { usEx.SymbolExchange} for exchangeInstrumentKind { eik} on { Key.ExchangeName}. This position will not be shown.", bp);
                    continue;
                }


                // Classic accounts read the mode from each position, where TradeMode 0 means Cross
                // and anything else Isolated. Other accounts ignore TradeMode and use the
                // account-wide IsIsolatedMarginMode flag.
                var marginMode = _accountConfig.IsClassicAccount ? (bp.TradeMode == 0 ? MarginMode.Cross : MarginMode.Isolated) : (_accountConfig.IsIsolatedMarginMode ? MarginMode.Isolated : MarginMode.Cross);
                // Margin mode is part of the key, so the same symbol and side in Cross and in
                // Isolated are tracked as separate positions.
                var positionKey = GetPositionKey(account_instrument, positionSide, marginMode);

                if (!_positions.TryGetValue(positionKey, out var position_nb))
                {
                    position_nb = SetupSWPositionStaticInformation(positionKey, account_instrument);
                    position_nb.Id = positionKey;
                    position_nb.QuantityExchangeUnit = account_instrument.GetDefaultQuantityCurrency();
                    position_nb.ExchangeInstrumentKind = eik;
                    _positions.TryAdd(positionKey, position_nb);
                }
                // A stale update skips the position and turns reconciliation off for the whole
                // batch.
                if (!await ShouldUpdateSWPositionBasedOnExchangeUpdateTime(bp.UpdatedTime, position_nb))
                {
                    enforceRecon = false;
                    continue;
                }

                position_nb.Tag = bp;
                var oldPositionQuantityExchange = position_nb.QuantityExchange;
                if (bp.Size != null)
                {
                    // The quantity is signed by side, compared case-insensitively: a size of 2
                    // with side "Sell" becomes -2, and any other side stays positive. A null Size
                    // keeps the previous quantity.
                    position_nb.QuantityExchange = bp.Side?.ToLower() == "sell" ? decimal.MinusOne * bp.Size.Value : bp.Size.Value;
                }

                //To provide Side agnostic position  SWTradeMetadatum to determine lotsize
                if (oldPositionQuantityExchange == decimal.Zero && position_nb.QuantityExchange != decimal.Zero)
                {
                    // Subscriptions are reference counted. A reference is added when the quantity
                    // moves from zero to non-zero and released on the reverse move, so each open
                    // position holds one reference per feed.
                    await Bob.SubscribeToSWTradeMetadata(SWSubscribeType.AddRef, position_nb.SymbolSW, OnSWTradeMetadata, 0);
                    await Bob.SubscribeToSWPrices(SWSubscribeType.AddRef, position_nb.SymbolSW, OnSWPrice, 0);
                }
                else if (oldPositionQuantityExchange != decimal.Zero && position_nb.QuantityExchange == decimal.Zero)
                {
                    await Bob.SubscribeToSWTradeMetadata(SWSubscribeType.RemoveRef, position_nb.SymbolSW, OnSWTradeMetadata, 0);
                    await Bob.SubscribeToSWPrices(SWSubscribeType.RemoveRef, position_nb.SymbolSW, OnSWPrice, 0);
                }

                // For linear contracts the quantity is in base currency, and the quote amount is
                // quantity times entry price. For example, -2 at 30000 gives -60000, and the quote
                // exposure is its negation, 60000.
                position_nb.EntryQuantityBaseCurrency = position_nb.QuantityExchange;
                if (bp.AvgPrice != null)
                    position_nb.EntryPriceQuoteCurrency = bp.AvgPrice.Value;
                // EntryPrice overrides AvgPrice when both are present.
                if (bp.EntryPrice != null)
                    position_nb.EntryPriceQuoteCurrency = bp.EntryPrice.Value;

                // With a zero entry price the quote quantity is not recomputed and keeps its
                // previous value.
                if (position_nb.EntryPriceQuoteCurrency != decimal.Zero)
                    position_nb.EntryQuantityQuoteCurrency = position_nb.QuantityExchange * position_nb.EntryPriceQuoteCurrency;

                position_nb.ExposureQuoteCurrency = decimal.MinusOne * position_nb.EntryQuantityQuoteCurrency;
                position_nb.ExposureBaseCurrency = position_nb.EntryQuantityBaseCurrency;

                position_nb.PositionSide = positionSide;
                position_nb.Leverage = bp.Leverage;
                position_nb.MarginMode = marginMode;
                // Linear positions pass the instrument's QuoteCurrency, whereas the inverse path
                // passes BaseCurrency. The results are OR-ed so that a single change triggers the
                // update event after the loop.
                accountInstrumentsChanged |= UpdateAccountInstrumentFromPosition(account_instrument, bp, positionSide, marginMode, position_nb.QuoteCurrency);
                if (position_nb.MarginMode == MarginMode.Cross)
                {
                    // Leverage is editable only when the instrument allows any adjustment level
                    // for the position's margin mode.
                    position_nb.CanEditLeverage = account_instrument.CrossMarginLeverageAdjustmentLevel != MarginLeverageAdjustmentLevel.None;
                }
                else if (position_nb.MarginMode == MarginMode.Isolated)
                {
                    position_nb.CanEditLeverage = account_instrument.IsolatedMarginLeverageAdjustmentLevel != MarginLeverageAdjustmentLevel.None;
                }

                if (bp.MarkPrice != null)
                    position_nb.MarkPriceQuoteCurrency = bp.MarkPrice;
                if (bp.LiqPrice != null)
                    position_nb.LiquidationPriceQuoteCurrency = bp.LiqPrice;
                position_nb.UnrealisedPnLSettlementCurrency = bp.UnrealisedPnl ?? decimal.Zero;
                position_nb.RealisedPnLSettlementCurrency = bp.CumRealisedPnl ?? decimal.Zero;
                position_nb.TotalPnLSettlementCurrency = position_nb.UnrealisedPnLSettlementCurrency + position_nb.RealisedPnLSettlementCurrency;
                position_nb.MarginInitialSettlementCurrency = bp.PositionIM;
                position_nb.MarginMaintenanceSettlementCurrency = bp.PositionMM;
                // Isolated positions report PositionBalance as total margin, while Cross positions
                // reuse initial margin.
                if (position_nb.MarginMode == MarginMode.Isolated)
                    position_nb.MarginTotalSettlementCurrency = bp.PositionBalance;
                else
                    position_nb.MarginTotalSettlementCurrency = bp.PositionIM;

                // Only non-zero positions count as present. A zero-size entry in the response is
                // therefore left for reconciliation to zero and unsubscribe.
                if (position_nb.QuantityExchange != decimal.Zero)
                {
                    positionKeysInMessage.Add(positionKey);
                }
            }

            if (enforceRecon)
            {
                // The subscription callbacks are passed so that reconciliation can handle
                // positions it sets to zero.
                await ReconcilePositionsAndSetToZeroIfNecessary(positionKeysInMessage, ExchangeInstrumentKind.WalletContractUSDT, OnSWPrice, OnSWTradeMetadata);
            }

            await NotifyPositionsChanged();
            // Account-instrument listeners are notified only when at least one instrument actually
            // changed.
            if (accountInstrumentsChanged) InvokeAccountInstrumentsUpdatedAndCleanDirtyPOCOs();
            await _bufferMarginAdjustments.Enqueue(EmptyBufferType.Empty);
        }
        /// <summary>
        /// Inverse positions come from a single call with no settle-coin split. As with linear
        /// positions, an authentication failure clears HasContractPositionPermissions.
        /// </summary>
        private async Task GetInverseDerivativePositionsAndUpdate()
        {
            #region Request Positions With RestClient
            try
            {
                if (!_accountConfig.HasContractPositionPermissions)
                    return;

                var positions = await _bybitPrivateExchange.GetCurrentInversePositions();

                await UpdateInversePositions(positions, true);
            }
            catch (ExchangeException ee)
            {
                var authentication_error = _accountConfig.AuthenticationErrors.Contains(ee.ExchangeError.ExchangeErrorCode);
                switch (authentication_error)
                {
                    case true:
                        await Logger.LogWarningMessageOnce($"The API key you used to connect to { PrivateExchange.ExchangeName} is not permissioned to view Inverse Derivative Positions. {GetMessageToAppendToAuthenticationFailure()}");
                        _accountConfig.HasContractPositionPermissions = false;
                        break;
                    case false:
                        throw;
                }
            }
            #endregion  Request Positions With RestClient
        }
        /// <summary>
        /// Mirrors the linear updater for WalletContractCOINS instruments. The differences are
        /// inverse quantity math, margin mode always taken from TradeMode, inactive positions
        /// skipped, and total margin always taken from PositionBalance.
        /// </summary>
        private async Task UpdateInversePositions(List<Bybit_Position> positions, bool enforceRecon = false)
        {
            if (_swExchangeInfo.IsDisposed)
                return;

            var accountInstrumentsChanged = false;

            var positionKeysInMessage = new HashSet<string>();
            foreach (var bp in positions)
            {
                // Inactive positions are skipped before lookup, so reconciliation can zero any
                // entry they previously held.
                if (bp.PositionStatus?.ToLower() == "inactive")
                    continue;

                var positionSide = GetPositionSide(bp.PositionIndex);
                var eik = ExchangeInstrumentKind.WalletContractCOINS;
                var us = new UniqueExchangeSymbol(bp.Symbol, eik);
                if (!GetAccountInstrumentFromUniqueExchangeSymbolInternal(us, out var account_instrument))
                {
                    await Logger.LogWarningMessageOnce($"Unable to look up AccountInstrument from symbolExchange { us.SymbolExchange} for exchangeInstrumentKind { eik} on { Key.ExchangeName}. This position will not be shown.", bp);
                    continue;
                }

                // The margin mode comes from TradeMode for every account type, with 0 meaning
                // Cross.
                var marginMode = (bp.TradeMode == 0 ? MarginMode.Cross : MarginMode.Isolated);
                var positionKey = GetPositionKey(account_instrument, positionSide, marginMode);
                if (!_positions.TryGetValue(positionKey, out var position_nb))
                {
                    position_nb = SetupSWPositionStaticInformation(positionKey, account_instrument);
                    position_nb.Id = positionKey;
                    // PositionSide is set only when the entry is created; later updates never
                    // change it on this path.
                    position_nb.PositionSide = positionSide;
                    position_nb.QuantityExchangeUnit = account_instrument.GetDefaultQuantityCurrency();
                    position_nb.ExchangeInstrumentKind = eik;
                    _positions.TryAdd(positionKey, position_nb);
                }
                if (!await ShouldUpdateSWPositionBasedOnExchangeUpdateTime(bp.UpdatedTime, position_nb))
                {
                    enforceRecon = false;
                    continue;
                }

                position_nb.Tag = bp;
                var oldPositionQuantityExchange = position_nb.QuantityExchange;
                if (bp.Size != null)
                {
                    // The same signing rule as the linear path applies: a "sell" side negates the
                    // size.
                    position_nb.QuantityExchange = bp.Side?.ToLower() == "sell" ? decimal.MinusOne * bp.Size.Value : bp.Size.Value;
                }

                //To provide Side agnostic position  SWTradeMetadatum to determine lotsize
                if (oldPositionQuantityExchange == decimal.Zero && position_nb.QuantityExchange != decimal.Zero)
                {
                    await Bob.SubscribeToSWTradeMetadata(SWSubscribeType.AddRef, position_nb.SymbolSW, OnSWTradeMetadata, 0);
                    await Bob.SubscribeToSWPrices(SWSubscribeType.AddRef, position_nb.SymbolSW, OnSWPrice, 0);
                }
                else if (oldPositionQuantityExchange != decimal.Zero && position_nb.QuantityExchange == decimal.Zero)
                {
                    await Bob.SubscribeToSWTradeMetadata(SWSubscribeType.RemoveRef, position_nb.SymbolSW, OnSWTradeMetadata, 0);
                    await Bob.SubscribeToSWPrices(SWSubscribeType.RemoveRef, position_nb.SymbolSW, OnSWPrice, 0);
                }

                // For inverse contracts the quantity is in quote currency, and the base amount is
                // quote divided by entry price. For example, 100 at 25000 gives 0.004.
                position_nb.EntryQuantityQuoteCurrency = position_nb.QuantityExchange;
                if (bp.AvgPrice != null)
                    position_nb.EntryPriceQuoteCurrency = bp.AvgPrice.Value;
                if (bp.EntryPrice != null)
                    position_nb.EntryPriceQuoteCurrency = bp.EntryPrice.Value;

                // A zero entry price skips the division, which also avoids a
                // DivideByZeroException.
                if (position_nb.EntryPriceQuoteCurrency != decimal.Zero)
                    position_nb.EntryQuantityBaseCurrency = position_nb.EntryQuantityQuoteCurrency / position_nb.EntryPriceQuoteCurrency;

                position_nb.ExposureQuoteCurrency = decimal.MinusOne * position_nb.EntryQuantityQuoteCurrency;
                position_nb.ExposureBaseCurrency = position_nb.EntryQuantityBaseCurrency;

                position_nb.MarginMode = marginMode;
                position_nb.Leverage = bp.Leverage;

                // BaseCurrency is passed here because inverse contracts settle in the base coin.
                accountInstrumentsChanged |= UpdateAccountInstrumentFromPosition(account_instrument, bp, positionSide, marginMode, position_nb.BaseCurrency);
                if (position_nb.MarginMode == MarginMode.Cross)
                {
                    position_nb.CanEditLeverage = account_instrument.CrossMarginLeverageAdjustmentLevel != MarginLeverageAdjustmentLevel.None;
                }
                else if (position_nb.MarginMode == MarginMode.Isolated)
                {
                    position_nb.CanEditLeverage = account_instrument.IsolatedMarginLeverageAdjustmentLevel != MarginLeverageAdjustmentLevel.None;
                }

                if (bp.MarkPrice != null)
                    position_nb.MarkPriceQuoteCurrency = bp.MarkPrice.Value;
                if (bp.LiqPrice != null)
                    position_nb.LiquidationPriceQuoteCurrency = bp.LiqPrice;
                position_nb.UnrealisedPnLSettlementCurrency = bp.UnrealisedPnl ?? decimal.Zero;
                position_nb.RealisedPnLSettlementCurrency = bp.CumRealisedPnl ?? decimal.Zero;
                position_nb.TotalPnLSettlementCurrency = position_nb.UnrealisedPnLSettlementCurrency + position_nb.RealisedPnLSettlementCurrency;
                position_nb.MarginInitialSettlementCurrency = bp.PositionIM;
                position_nb.MarginMaintenanceSettlementCurrency = bp.PositionMM;
                // Total margin is PositionBalance regardless of margin mode.
                position_nb.MarginTotalSettlementCurrency = bp.PositionBalance;
                if (position_nb.QuantityExchange != decimal.Zero)
                {
                    positionKeysInMessage.Add(positionKey);
                }
            }

            if (enforceRecon)
            {
                // Only WalletContractCOINS positions are reconciled here, so linear positions are
                // unaffected.
                await ReconcilePositionsAndSetToZeroIfNecessary(positionKeysInMessage, ExchangeInstrumentKind.WalletContractCOINS, OnSWPrice, OnSWTradeMetadata);
            }
            await NotifyPositionsChanged();
            if (accountInstrumentsChanged)
                InvokeAccountInstrumentsUpdatedAndCleanDirtyPOCOs();
            await _bufferMarginAdjustments.Enqueue(EmptyBufferType.Empty);
        }
    }
}

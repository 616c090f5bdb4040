/*
 * Keeps cached balances, positions and orders from going backwards in time, works out how much a
 * user can trade on one instrument, pushes balance and position snapshots on timers, and formats
 * transfer results for the client. Incoming updates pass through the ShouldUpdate methods, which
 * compare a timestamp with the object's LastUpdateTimeUTC and advance it when the update is
 * accepted. GetAvailableBalanceForTrading looks up the account instrument and picks the spot,
 * derivative or option path by its exchange instrument kind. That path fills one
 * AvailableBalanceDTO from the cached balances and, for net-mode derivatives, from the cached
 * position. The two timers are one-shot and rearm themselves in finally, so each tick starts only
 * after the previous one has finished.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges
{
    public abstract partial class SWExchangeBase : ISWExchange
    {
        /// <summary>
        /// Accepts an update unless its exchange time is strictly older than the balance's
        /// LastUpdateTimeUTC, and writes an accepted time back to the balance. Callers should
        /// therefore call this once per update and apply the update only when it returns true.
        /// Example: with LastUpdateTimeUTC at T, an update stamped T minus 2 s returns false and
        /// leaves the balance alone. One stamped T or later returns true and moves
        /// LastUpdateTimeUTC to it.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWBalanceBasedOnExchangeUpdateTime(DateTime? exchangeUpdateTime, SWBalance balance, bool logWarning = false)
        {
            // Null and DateTime.MinValue both count as no timestamp; they skip the check and leave
            // LastUpdateTimeUTC unchanged.
            if (exchangeUpdateTime != null && exchangeUpdateTime != DateTime.MinValue)
            {
                // The comparison is strictly less-than, so an update with a timestamp equal to the
                // stored one is still accepted.
                if (exchangeUpdateTime < balance.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received a balance update out of sync on exchange {balance.ExchangeName} for symbol {balance.BaseCurrency}. ExchangeUpdateTime: {exchangeUpdateTime.Value.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {balance.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    // Advancing the stored time here is what makes later updates with older
                    // timestamps fail the check above.
                    balance.LastUpdateTimeUTC = exchangeUpdateTime.Value;
                    return true;
                }
            }
            else
            {
                // Exchange hasn't given us an update time, so don't bother testing. Leave it up to MITEVEX's discrepancy-detection systems.
                return true;
            }
        }

        /// <summary>
        /// Same gate as the exchange-time version, but keyed on the local time the REST request was
        /// made. A missing request time is treated as a websocket update and always accepted.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWBalanceBasedOnSWUpdateTime(DateTime? restRequestTimeUTC, SWBalance balance, bool logWarning = false)
        {
            if (restRequestTimeUTC != null && restRequestTimeUTC != DateTime.MinValue)
            {
                if (restRequestTimeUTC < balance.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received a balance update out of sync on exchange {balance.ExchangeName} for symbol {balance.BaseCurrency}. RestRequestTimeUTC: {restRequestTimeUTC.Value.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {balance.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    balance.LastUpdateTimeUTC = restRequestTimeUTC.Value;
                    return true;
                }
            }
            else
            {
                // Assume this is being reported by a websocket, so use the current time. Won't return false because the local time is always the time after an exchange time.
                balance.LastUpdateTimeUTC = SWDateTime.UTCNow;
                // Because the stored time becomes the current local time, any later update stamped
                // before this moment will be rejected by these checks.
                return true;
            }
        }

        /// <summary>
        /// Overload for exchanges that send millisecond timestamps. Null or 0 means no timestamp;
        /// otherwise the value is converted with TimeUtils.DateTimeFromMilliseconds before the same
        /// strictly-older comparison against the position's LastUpdateTimeUTC.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWPositionBasedOnExchangeUpdateTime(long? exchangeUpdateTimestamp, SWPosition position, bool logWarning = false)
        {
            if (exchangeUpdateTimestamp != null && exchangeUpdateTimestamp != 0)
            {
                var exchangeUpdateTime = TimeUtils.DateTimeFromMilliseconds(exchangeUpdateTimestamp.Value);
                if (exchangeUpdateTime < position.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received a position update out of sync on exchange {position.ExchangeName} for symbol {position.SymbolExchange}. ExchangeUpdateTime: {exchangeUpdateTime.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {position.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    position.LastUpdateTimeUTC = exchangeUpdateTime;
                    return true;
                }
            }
            else
            {
                // Exchange hasn't given us an update time, so don't bother testing. Leave it up to MITEVEX's discrepancy-detection systems.
                return true;
            }
        }

        /// <summary>
        /// DateTime overload for positions, with the same rules as the balance version; the warning
        /// names SymbolExchange instead of the currency.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWPositionBasedOnExchangeUpdateTime(DateTime? exchangeUpdateTime, SWPosition position, bool logWarning = false)
        {
            if (exchangeUpdateTime != null && exchangeUpdateTime != DateTime.MinValue)
            {
                if (exchangeUpdateTime < position.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received a position update out of sync on exchange {position.ExchangeName} for symbol {position.SymbolExchange}. ExchangeUpdateTime: {exchangeUpdateTime.Value.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {position.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    position.LastUpdateTimeUTC = exchangeUpdateTime.Value;
                    return true;
                }
            }
            else
            {
                // Exchange hasn't given us an update time, so don't bother testing. Leave it up to MITEVEX's discrepancy-detection systems.
                return true;
            }
        }

        /// <summary>
        /// REST-request-time gate for positions. A request time older than LastUpdateTimeUTC is
        /// rejected, while a missing one stamps the position with the current local time and is
        /// accepted.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWPositionBasedOnSWUpdateTime(DateTime? restRequestTimeUTC, SWPosition position, bool logWarning = false)
        {
            if (restRequestTimeUTC != null && restRequestTimeUTC != DateTime.MinValue)
            {
                if (restRequestTimeUTC < position.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received a position update out of sync on exchange {position.ExchangeName} for symbol {position.SymbolExchange}. RestRequestTimeUTC: {restRequestTimeUTC.Value.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {position.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    position.LastUpdateTimeUTC = restRequestTimeUTC.Value;
                    return true;
                }
            }
            else
            {
                // Assume this is being reported by a websocket, so use the current time. Won't return false because the local time is always the time after an exchange time.
                position.LastUpdateTimeUTC = SWDateTime.UTCNow;
                // After this stamp, a later REST update whose request time predates now will
                // return false.
                return true;
            }
        }

        /// <summary>
        /// Order counterpart of the millisecond overload: 0 or null skips the check, an update
        /// older than the order's LastUpdateTimeUTC returns false, and an accepted one advances
        /// that time.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWOrderBasedOnExchangeUpdateTime(long? exchangeUpdateTimestamp, SWOrder order, bool logWarning = false)
        {
            if (exchangeUpdateTimestamp != null && exchangeUpdateTimestamp != 0)
            {
                var exchangeUpdateTime = TimeUtils.DateTimeFromMilliseconds(exchangeUpdateTimestamp.Value);
                if (exchangeUpdateTime < order.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received an order update out of sync on exchange {order.ExchangeName} for symbol {order.SymbolExchange}. ExchangeUpdateTime: {exchangeUpdateTime.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {order.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    order.LastUpdateTimeUTC = exchangeUpdateTime;
                    return true;
                }
            }
            else
            {
                // Exchange hasn't given us an update time, so don't bother testing. Leave it up to MITEVEX's discrepancy-detection systems.
                return true;
            }
        }

        /// <summary>
        /// DateTime overload for orders; null or DateTime.MinValue skips the check, and equal
        /// timestamps are accepted.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWOrderBasedOnExchangeUpdateTime(DateTime? exchangeUpdateTime, SWOrder order, bool logWarning = false)
        {
            if (exchangeUpdateTime != null && exchangeUpdateTime != DateTime.MinValue)
            {
                if (exchangeUpdateTime < order.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received an order update out of sync on exchange {order.ExchangeName} for symbol {order.SymbolExchange}. ExchangeUpdateTime: {exchangeUpdateTime.Value.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {order.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    order.LastUpdateTimeUTC = exchangeUpdateTime.Value;
                    return true;
                }
            }
            else
            {
                // Exchange hasn't given us an update time, so don't bother testing. Leave it up to MITEVEX's discrepancy-detection systems.
                return true;
            }
        }

        /// <summary>
        /// REST-request-time gate for orders, following the same rules as the balance and position
        /// versions, including stamping the current time when no request time is given.
        /// </summary>
        protected async Task<bool> ShouldUpdateSWOrderBasedOnSWUpdateTime(DateTime? restRequestTimeUTC, SWOrder order, bool logWarning = false)
        {
            if (restRequestTimeUTC != null && restRequestTimeUTC != DateTime.MinValue)
            {
                if (restRequestTimeUTC < order.LastUpdateTimeUTC)
                {
                    if (logWarning)
                        await Logger.Warn($"Received an order update out of sync on exchange {order.ExchangeName} for symbol {order.SymbolExchange}. RestRequestTimeUTC: {restRequestTimeUTC.Value.ToString(TimeUtils.DateFormatUTC)}. LastUpdateTimeUTC: {order.LastUpdateTimeUTC.ToString(TimeUtils.DateFormatUTC)}.");
                    return false;
                }
                else
                {
                    order.LastUpdateTimeUTC = restRequestTimeUTC.Value;
                    return true;
                }
            }
            else
            {
                // Assume this is being reported by a websocket, so use the current time. Won't return false because the local time is always the time after an exchange time.
                order.LastUpdateTimeUTC = SWDateTime.UTCNow;
                return true;
            }
        }

        #region Balance

        /// <summary>
        /// Builds the tradeable-balance view for one instrument by SW symbol. If the instrument is
        /// not found, an error is logged and the DTO comes back with only SymbolSW set. If its
        /// exchange instrument kind falls in none of the three groups below, the DTO also carries
        /// SymbolExchange but no balances. Spot kinds, and Spot instruments on derivative or
        /// unified exchanges, use both currencies of the pair; other derivatives and options use
        /// only the settlement currency.
        /// </summary>
        public virtual async Task<AvailableBalanceDTO> GetAvailableBalanceForTrading(string symbolSW)
        {
            var ab = new AvailableBalanceDTO { SymbolSW = symbolSW };

            if (!TryGetAccountInstrumentInternal(symbolSW, out var instrument))
            {
                await Logger.Error($"Could not look up AccountInstrument {symbolSW} on Exchange {Key.ExchangeName} to calculate available balance.", "GetAvailableBalanceForTrading");
                return ab;
            }

            // Set before the kind dispatch, so every found instrument reports its exchange symbol
            // even when no balance path applies.
            ab.SymbolExchange = instrument.SymbolExchange;

            if (IsSpotOrMarginExchangeInstrumentKind(instrument.ExchangeInstrumentKind))
            {
                // The spot path works on the DTO form of the instrument, while the derivative and
                // option paths take the AccountInstrument itself.
                return CalculateSpotAvailableBalances(ab, instrument.GetDTO());
            }
            else if (IsDerivativeOrUnifiedExchangeInstrumentKind(instrument.ExchangeInstrumentKind))
            {
                // Even on derivative exchanges, some instrument kinds indicate spot trading within a derivative exchange.
                // Send these instruments to spot balance calculations.
                if (instrument.InstrumentKind == InstrumentKind.Spot)
                {
                    return CalculateSpotAvailableBalances(ab, instrument.GetDTO());
                }
                else
                {
                    return await CalculateDerivativeAvailableBalances(ab, instrument);
                }
            }
            else if (instrument.ExchangeInstrumentKind == ExchangeInstrumentKind.Option)
            {
                return CalculateOptionAvailableBalances(ab, instrument);
            }

            return ab;
        }
        /// <summary>
        /// Groups the exchange kinds whose balances are read per currency pair; the four listed
        /// kinds return true and any other value returns false.
        /// </summary>
        protected bool IsSpotOrMarginExchangeInstrumentKind(ExchangeInstrumentKind kind)
        {
            return kind switch
            {
                ExchangeInstrumentKind.Spot => true,
                ExchangeInstrumentKind.Margin => true,
                ExchangeInstrumentKind.SpotMarginFunding => true,
                ExchangeInstrumentKind.SpotMarginLegacy => true,
                _ => false
            };
        }

        /// <summary>
        /// Kinds routed to the settlement-currency path. Unified is included, so unified
        /// instruments follow the derivative calculation unless the instrument's own InstrumentKind
        /// is Spot.
        /// </summary>
        protected bool IsDerivativeOrUnifiedExchangeInstrumentKind(ExchangeInstrumentKind kind)
        {
            return kind switch
            {
                ExchangeInstrumentKind.Future => true,
                ExchangeInstrumentKind.Perpetual => true,
                ExchangeInstrumentKind.CFD => true,
                ExchangeInstrumentKind.FuturesCFD => true,
                ExchangeInstrumentKind.PerpetualCFD => true,
                ExchangeInstrumentKind.PerpetualCFDCrypto => true,
                ExchangeInstrumentKind.PerpetualCFDTradFi => true,
                ExchangeInstrumentKind.FuturesDiscrete => true,
                ExchangeInstrumentKind.FuturesContinuous => true,
                ExchangeInstrumentKind.Unified => true,
                _ => false
            };
        }

        /// <summary>
        /// Fills slot 1 from the base-currency balance and slot 2 from the quote-currency balance,
        /// each filtered to the instrument's exchange instrument kind. Selling power is the base
        /// balance's user-currency value, and buying power is the quote balance's. A missing
        /// balance leaves its amounts and power at their defaults, but the currency name is still
        /// set.
        /// </summary>
        protected virtual AvailableBalanceDTO CalculateSpotAvailableBalances(AvailableBalanceDTO ab, AccountInstrumentDTO instrument)
        {
            // First currency.
            ab.AvailableBalance1Currency = instrument.BaseCurrency;
            var firstBalance = GetBalanceForCurrency(instrument.BaseCurrency, instrument.ExchangeInstrumentKind);
            if (firstBalance != null)
            {
                UpdateBalanceInfo(ab, firstBalance, false);

                ab.SpotAndNetModeSellingPowerInUserCurrency = ab.AvailableBalance1InUserCurrency;
            }

            // Second currency.
            ab.AvailableBalance2Currency = instrument.QuoteCurrency;
            var secondBalance = GetBalanceForCurrency(instrument.QuoteCurrency, instrument.ExchangeInstrumentKind);
            if (secondBalance != null)
            {
                // UserCurrency is written by each UpdateBalanceInfo call, so when both balances
                // exist, the quote balance's value is the one left on the DTO.
                UpdateBalanceInfo(ab, secondBalance, true);

                ab.SpotAndNetModeBuyingPowerInUserCurrency = ab.AvailableBalance2InUserCurrency;
            }

            return ab;
        }
        /// <summary>
        /// Options read only the settlement-currency balance into slot 1 and set no buying or
        /// selling power.
        /// </summary>
        protected virtual AvailableBalanceDTO CalculateOptionAvailableBalances(AvailableBalanceDTO ab, AccountInstrument instrument)
        {
            ab.AvailableBalance1Currency = instrument.SettlementCurrency;
            var firstBalance = GetBalanceForCurrency(instrument.SettlementCurrency, instrument.ExchangeInstrumentKind);
            if (firstBalance != null)
            {
                UpdateBalanceInfo(ab, firstBalance, false);
            }

            return ab;
        }

        /// <summary>
        /// Derivatives read the settlement-currency balance of the matching exchange kind into slot
        /// 1. Buying and selling power are then derived only for net-mode instruments. Hedge-mode
        /// instruments log a one-time debug message and keep both powers at their defaults.
        /// </summary>
        protected virtual async Task<AvailableBalanceDTO> CalculateDerivativeAvailableBalances(AvailableBalanceDTO ab, AccountInstrument instrument)
        {
            ab.AvailableBalance1Currency = instrument.SettlementCurrency;
            var balance = GetBalanceForCurrency(instrument.SettlementCurrency, instrument.ExchangeInstrumentKind);
            if (balance != null)
            {
                UpdateBalanceInfo(ab, balance, false);

                if (!instrument.HedgeMode)
                {
                    CalculateNetModeBalances(ab, instrument, balance);
                }
                else
                {
                    await Logger.LogDebugMessageOnce("TODO: HedgeModeBuyingPowerInUserCurrency for Hedge mode instruments. Remember to do this for all SWExchanges.", null);
                }
            }

            return ab;
        }

        /// <summary>
        /// Filters the cached balances by exact currency match and, when a kind is given, by
        /// exchange instrument kind. It returns the first match in GetBalancesInternal order, or
        /// null when none matches. With a null kind, the result depends on that order whenever the
        /// currency has balances under several kinds.
        /// </summary>
        protected virtual SWBalance GetBalanceForCurrency(string currency, ExchangeInstrumentKind? instrumentKind)
        {
            var swBalances = GetBalancesInternal().Where(b => b.BaseCurrency == currency);
            if (instrumentKind != null)
                swBalances = swBalances.Where(b => b.ExchangeInstrumentKind == instrumentKind.Value);

            // Some exchanges have multiple balances of the same currency yet differing InstrumentKind.
            // For instance, Zoomex has a spot balance for Tether, a Perpetual balance for Tether, and a Future Balance for Tether.
            return swBalances.FirstOrDefault();
        }

        /// <summary>
        /// Copies the base-currency and user-currency available amounts into slot 1 or slot 2. A
        /// null amount becomes 0, so a DTO value of 0 can mean either no funds or no reported
        /// figure.
        /// </summary>
        protected virtual void UpdateBalanceInfo(AvailableBalanceDTO ab, SWBalance balance, bool isSecondBalance)
        {
            if (isSecondBalance)
            {
                ab.AvailableBalance2 = balance.BaseCurrency_Available.GetValueOrDefault();
                ab.AvailableBalance2InUserCurrency = balance.UserCurrency_Available.GetValueOrDefault();
            }
            else
            {
                ab.AvailableBalance1 = balance.BaseCurrency_Available.GetValueOrDefault();
                ab.AvailableBalance1InUserCurrency = balance.UserCurrency_Available.GetValueOrDefault();
            }
            ab.UserCurrency = balance.UserCurrency;
        }


        /// <summary>
        /// Multiplies slot 1's user-currency balance by the leverage for the instrument's margin
        /// mode; a null leverage becomes 0, which makes both powers 0. Without a Net position,
        /// buying and selling power are equal. With one, the side that trades against the position
        /// gets twice the position's user-currency margin added before leverage. Example: balance
        /// 1000, leverage 10 and margin 200 give 10000 and (1000 + 400) × 10 = 14000.
        /// </summary>
        protected virtual void CalculateNetModeBalances(AvailableBalanceDTO ab, AccountInstrument instrument, SWBalance balance)
        {
            // Net mode means that exchange positions are single dimentional & opposing orders will reduce the position rather than open a new opposite position.
            var leverage = instrument.MarginMode == MarginMode.Isolated ? instrument.IsolatedMarginLeverage.GetValueOrDefault() : instrument.CrossMarginLeverage.GetValueOrDefault();

            var buyingPower = (ab.AvailableBalance1InUserCurrency) * leverage;
            ab.SpotAndNetModeBuyingPowerInUserCurrency = buyingPower;
            ab.SpotAndNetModeSellingPowerInUserCurrency = buyingPower;

            // Looks up only the Net-side position under the instrument's own margin mode;
            // positions stored under another side or margin mode are not considered here.
            var positionKey = GetPositionKey(instrument.SymbolSW, instrument.ExchangeInstrumentKind, PositionSide.Net, instrument.MarginMode);

            // Check if we have a position for this symbol.
            if (_positions.TryGetValue(positionKey, out var position))
            {
                // Available balances in the context of a position exclude the cost of closing an existing position.
                var sellingPower = (ab.AvailableBalance1InUserCurrency + position.MarginTotalUserCurrency.GetValueOrDefault() * 2) * leverage;

                // If exchange quantity is positive, then we have long position. More buying power, less selling power.
                if (position.QuantityExchange > 0)
                {
                    // Long position: with the example figures, buying power stays 10000 and
                    // selling power becomes 14000.
                    ab.SpotAndNetModeBuyingPowerInUserCurrency = buyingPower;
                    ab.SpotAndNetModeSellingPowerInUserCurrency = sellingPower;
                }
                // If exchange quantity is negative, then we have short position. More selling power, less buying power.
                else if (position.QuantityExchange < 0)
                {
                    // Short position: the figures swap, giving buying power 14000 and selling
                    // power 10000. A quantity of exactly 0 matches neither branch and leaves both
                    // at the unadjusted value.
                    ab.SpotAndNetModeBuyingPowerInUserCurrency = sellingPower;
                    ab.SpotAndNetModeSellingPowerInUserCurrency = buyingPower;
                }
            }
        }

        /// <summary>
        /// Creates the timer with no period and a due time of 0, so the first push happens at once
        /// and each later push is scheduled by the tick itself.
        /// </summary>
        protected void SetupSlowChangingTimer()
        {
            // Only send balance and position information every 10 seconds. No sense sending massive payloads every 5ms.
            _slowChangingDataPushingTimer = new System.Threading.Timer(SlowChangingDataPushingTimer_Tick);
            _slowChangingDataPushingTimer.Change(0, Timeout.Infinite);
        }
        /// <summary>
        /// Returns early if the exchange info has been disposed, and skips the push while the
        /// online monitor last reported the exchange offline. Otherwise balances and positions are
        /// sent concurrently through Task.WhenAll. The early return still runs the finally block,
        /// so the timer is rearmed unless the field has been set to null.
        /// </summary>
        protected virtual async void SlowChangingDataPushingTimer_Tick(object state)
        {
            try
            {
                if (_swExchangeInfo.IsDisposed)
                    return;

                if (_exchangeServicePackage.OnlineMonitor.OnlineAtLastCheck)
                {
                    await Task.WhenAll(NotifyBalancesChanged(), NotifyPositionsChanged()).WithAggregatedExceptions();
                }
            }
            catch (Exception ex)
            {
                // Logging has its own try because this method is async void: an exception leaving
                // it cannot be awaited by the timer and would be raised on the thread pool.
                try
                {
                    await Logger.Error(ex, nameof(SlowChangingDataPushingTimer_Tick));
                }
                catch (Exception) { }
            }
            finally
            {
                // Rearming one shot at a time, 10 s after the previous tick finished, keeps ticks
                // from overlapping even when a push takes longer than the interval. The
                // null-conditional lets a cleared field end the cycle.
                _slowChangingDataPushingTimer?.Change(10000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// The first balance refresh runs 5 s after setup; each later one is rearmed by the tick.
        /// </summary>
        protected void SetupBalancesTimer()
        {
            _balancesTimer = new System.Threading.Timer(BalancesTimer_Tick);
            _balancesTimer.Change(5000, Timeout.Infinite);
        }

        /// <summary>
        /// Does work only while there is at least one balance-delta subscriber. It refreshes the
        /// custom-currency values on every cached balance and then pushes the balances. Failures
        /// are logged and swallowed, following the same async void pattern as the slow-changing
        /// tick.
        /// </summary>
        private async void BalancesTimer_Tick(object state)
        {
            try
            {
                // Is the Balance()'s Delta subscription in use?
                if (_balanceDeltaSubscribers.Count > 0)
                {
                    // Runs before the notify, so the pushed balances carry the refreshed values.
                    await UpdateCustomCurrencyValuesOnBalances(GetBalancesInternal());
                    await NotifyBalancesChanged();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(BalancesTimer_Tick));
                }
                catch (Exception) { }
            }
            finally
            {
                // Rearmed even when there are no subscribers, so the subscriber check repeats
                // every 5 s.
                _balancesTimer?.Change(5000, Timeout.Infinite);
            }
        }

        #endregion

        #region Sub Accounts

        /// <summary>
        /// Returns a new list built by calling GetDTO on each stored entry's value.
        /// </summary>
        public List<SWSubAccountDTO> GetSubAccounts()
        {
            return _subAccounts.Select(s => s.Value.GetDTO()).ToList();
        }
        /// <summary>
        /// Engine-side variant that returns the stored sub-account objects rather than DTOs.
        /// </summary>
        internal List<SWSubAccount> GetSubAccountsInternal()
        {
            return _subAccounts.ValuesList;
        }
        #endregion
        #region Transfers

        /// <summary>
        /// Callers can check this false default before calling InternalTransfer, which throws
        /// NotImplementedException in the base.
        /// </summary>
        public virtual bool SupportsInternalTransfers()
        {
            return false;
        }
        public virtual Task<MITEVEX.Models.EngineModels.GeneralFeedback.SWTransferFeedback> InternalTransfer(SWInternalTransfer transfer)
        {
            throw new NotImplementedException("Internal transfer not implemented for this exchange. Please log a feature request.");
        }

        /// <summary>
        /// Unlike the internal-transfer check, this one returns a Task, so an override can await
        /// the exchange; the base returns an already-completed false.
        /// </summary>
        public virtual Task<bool> SupportsAccountTransfers()
        {
            return Task.FromResult(false);
        }
        public virtual Task<MITEVEX.Models.EngineModels.GeneralFeedback.SWTransferFeedback> AccountTransfer(SWAccountTransfer transfer)
        {
            throw new NotImplementedException("Inter-account transfers not implemented for this exchange. Please log a feature request.");
        }

        /// <summary>
        /// Builds the user-facing message and forwards the feedback through _sWFunnel. Success text
        /// takes the amount and wallet kinds from the request, and the currency and exchange name
        /// from the feedback. A failure with a null or empty ErrorMessage gets a generic hint about
        /// the transferable amount; otherwise the exchange's message is quoted.
        /// </summary>
        protected async Task ProvideInternalTransferFeedback(MITEVEX.Models.EngineModels.GeneralFeedback.SWTransferFeedback transferFeedback, SWInternalTransfer swTransfer)
        {
            transferFeedback.DisplayString = "";
            if (transferFeedback.Success)
            {
                transferFeedback.DisplayString = $"Successfully transferred {swTransfer.Amount} {transferFeedback.CurrencySW} from {swTransfer.FromExchangeInstrumentKind} to {swTransfer.ToExchangeInstrumentKind} wallet on {transferFeedback.ExchangeName}.";
            }
            else
            {
                if (string.IsNullOrEmpty(transferFeedback.ErrorMessage))
                    transferFeedback.DisplayString = $"Transfer unsuccessful. Please ensure that the amount you are trying to transfer does not exceed your transferable amount.";
                else
                    transferFeedback.DisplayString = $"Transfer unsuccessful. Exchange error: {transferFeedback.ErrorMessage}.";
            }

            await _sWFunnel.TransferFeedback(transferFeedback);
        }

        /// <summary>
        /// Same formatting and forwarding as the internal-transfer version, naming the source and
        /// target accounts instead of wallet kinds.
        /// </summary>
        protected async Task ProvideAccountTransferFeedback(MITEVEX.Models.EngineModels.GeneralFeedback.SWTransferFeedback transferFeedback, SWAccountTransfer swTransfer)
        {
            transferFeedback.DisplayString = "";
            if (transferFeedback.Success)
            {
                transferFeedback.DisplayString = $"Successfully transferred {swTransfer.Amount} {transferFeedback.CurrencySW} from {swTransfer.FromAccountName} to {swTransfer.ToAccountName} on {transferFeedback.ExchangeName}.";
            }
            else
            {
                if (string.IsNullOrEmpty(transferFeedback.ErrorMessage))
                    transferFeedback.DisplayString = $"Transfer unsuccessful. Please ensure that the amount you are trying to transfer does not exceed your transferable amount.";
                else
                    transferFeedback.DisplayString = $"Transfer unsuccessful. Exchange error: {transferFeedback.ErrorMessage}.";
            }

            await _sWFunnel.TransferFeedback(transferFeedback);
        }
        #endregion
        #region Retrieving Supported Transfers

        /// <summary>
        /// The base throws NotImplementedException instead of returning an empty set, so callers
        /// must handle the exception for exchanges without an override.
        /// </summary>
        public virtual Task<ConcurrentHashSet<SupportedInternalTransfer>> GetSupportedInternalTransfers()
        {
            throw new NotImplementedException("Loading internal transfers not implemented for this exchange. Please log a feature request.");
        }

        /// <summary>
        /// Account-transfer counterpart, with the same throwing default in the base.
        /// </summary>
        public virtual Task<ConcurrentHashSet<SupportedAccountTransfer>> GetSupportedAccountTransfers()
        {
            throw new NotImplementedException("Loading account transfers not implemented for this exchange. Please log a feature request.");
        }
        #endregion
    }
}

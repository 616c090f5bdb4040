/*
 * Simulates a futures exchange for backtests and fills orders at their given price, adjusted by
 * brokerage and slippage. Instruments must first be registered with SetupAccountInstruments and
 * balances loaded with AddOrUpdateBalance. PlaceOrder_Internal then either opens a new net
 * position, reserving margin from the settlement-currency balance, or fully closes the existing
 * one, returning the margin, booking PnL and recording the trade's R multiple. GetDailyRMultiples
 * folds those trade results into one value per calendar day, which is the list
 * BacktestFeedback.SetDailyRMultiples takes. Every balance or position change is followed by the
 * matching Notify call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    public class BacktestingSWExchange : SWExchangeBase
    {
        /// <summary>
        /// These are fractions of price, not percentages. Each fill is priced at Price × (1 ±
        /// BrokerageRate ± Slippage), which works against the trader on both buys and sells.
        /// </summary>
        public decimal BrokerageRate { get; private set; }
        public decimal Slippage { get; private set; }
        /// <summary>
        /// Keyed by SymbolSW. TryAdd keeps the first instrument registered for a symbol and ignores
        /// later duplicates.
        /// </summary>
        private SWConcDictionary<string, AccountInstrument> _registeredAccountInstruments { get; set; } = new SWConcDictionary<string, AccountInstrument>();
        /// <summary>
        /// Counter for position ids. Each newly opened position takes the next value, so ids run
        /// "1", "2" and so on.
        /// </summary>
        private long _positionId = 0;
        /// <summary>
        /// One entry is appended for each fully closed position, dated by the closing order.
        /// </summary>
        public List<TradeRMultipleReturn> TradeRMultiples { get; set; } = new List<TradeRMultipleReturn>();

        public BacktestingSWExchange(PrivateExchangeBase privateExchangeBase, decimal brokerageRate, decimal slippage, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel) : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
            BrokerageRate = brokerageRate;
            Slippage = slippage;
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds()
        {
            return new List<ExchangeInstrumentKind>()
            {
                ExchangeInstrumentKind.Futures,
            };
        }

        public void SetupAccountInstruments(List<AccountInstrument> accountInstruments)
        {
            foreach (var accountInstrument in accountInstruments)
            {
                _registeredAccountInstruments.TryAdd(accountInstrument.SymbolSW, accountInstrument);
            }
        }

        /// <summary>
        /// No instrument is built here. Any symbol not registered beforehand throws, so
        /// SetupAccountInstruments must run before orders are placed.
        /// </summary>
        protected internal override AccountInstrument SetupDefaultAccountInstrumentsValues(ISWInstrument swi)
        {
            AccountInstrument accountInstrument;
            if (_registeredAccountInstruments.TryGetValue(swi.SymbolSW, out accountInstrument) == false)
            {
                throw new Exception($"BacktestingSWExchange could not find _registeredAccountInstrument with symbol {swi.SymbolSW}. Please remember to run SetupAccountInstruments(...) for this exchange.");
            }
            return accountInstrument;
        }

        public async Task AddOrUpdateBalance(SWBalance balance)
        {
            // Replaces any existing balance with the same base currency.
            this._balances[balance.BaseCurrency] = balance;
            await NotifyBalancesChanged();
        }

        /// <summary>
        /// The backtest does no currency conversion, so balances and positions keep their own
        /// currencies.
        /// </summary>
        internal override Task UpdateCustomCurrencyValuesOnBalances(List<SWBalance> balances)
        {
            return Task.CompletedTask;
        }

        protected override Task UpdateCustomCurrencyValuesOnPositions(List<SWPosition> positions)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The id is stored together with the order's creation source and source guid, using
        /// Guid.Empty when there is none. If no id is produced, a warning is logged once and the
        /// order goes ahead without that entry.
        /// </summary>
        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = await GetBaseClientOrderId(true, 32, false, order.OrderCreationSource);
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            if (!order.ClientOrderId.IsNullOrEmpty())
            {
                _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
            }
            else
            {
                await Logger.LogWarningMessageOnce($"Failed to create client order ID for a {exchangeInstrumentKind} order on exchange {PrivateExchange.ExchangeName}.");
            }
        }

        public List<DailyRMultipleReturn> GetDailyRMultiples(DateTime startDate, DateTime endDate)
        {
            List<DailyRMultipleReturn> dailyRMultiples = new List<DailyRMultipleReturn>();
            // Walks each calendar day from startDate's date up to endDate inclusive and sums the R
            // multiples of trades dated that day. Days without trades get 0, so the series has no
            // gaps. For example, trades of 1.5 and -1 on the first day and none on the second give
            // 0.5 and 0.
            for (var dt = startDate.Date; dt <= endDate; dt = dt.AddDays(1))
            {
                var trs = TradeRMultiples.Where(x => x.DateTime.Date == dt).ToList();
                if (trs.Count > 0)
                {
                    dailyRMultiples.Add(new DailyRMultipleReturn(dt, trs.Sum(x => x.RMultiple)));
                }
                else
                {
                    dailyRMultiples.Add(new DailyRMultipleReturn(dt, 0));
                }
            }
            dailyRMultiples = dailyRMultiples.OrderBy(x => x.DateTime).ToList();
            return dailyRMultiples;
        }

        internal override async Task<SWPlaceOrderFeedback> PlaceOrder_Internal(SWPlaceOrder order, AccountInstrument accountInstrument)
        {
            // The feedback starts as Confirmed and becomes Accepted only at the very end. The
            // rejections below return it still Confirmed, with ErrorMessage set.
            SWPlaceOrderFeedback tf = BuildSWPlaceOrderFeedback(order);
            tf.TradeState = TradeState.Confirmed;

            // Only net-mode perpetuals are simulated, and only those quantified in base currency
            // and settled in their quote currency. Anything else is rejected here.
            if (accountInstrument.HedgeMode)
            {
                tf.ErrorMessage = "Catering only for net mode - can expand later";
                return tf;
            }
            if (accountInstrument.DefaultQuantityCurrencyType != CurrencyType.BaseCurrency)
            {
                tf.ErrorMessage = "Catering only for instruments where QtyExchange in basecurrency - can expand and use other currencies later";
                return tf;
            }
            if (accountInstrument.InstrumentKind != InstrumentKind.Perpetual)
            {
                tf.ErrorMessage = "Catering only for perps - can expand later";
                return tf;
            }
            if (accountInstrument.SettlementCurrency != accountInstrument.QuoteCurrency)
            {
                tf.ErrorMessage = "Catering only for instruments where settlement currency is the same as quote currency";
                return tf;
            }

            // brokerageSlippage is the fill-price multiplier, and rMultiple holds the stop-price
            // multiplier relative to entry. Take BrokerageRate 0.0005 and Slippage 0.001: a buy
            // (positive quantity) gives 1.0015, and a StopLossPercentage of 0.02 gives 0.98. A
            // sell gives 0.9985 and 1.02. Orders that are neither backtesting limit nor
            // backtesting market orders keep 1 for both and the default date.
            decimal brokerageSlippage = 1;
            decimal priceChange = 0;
            decimal rMultiple = 1;
            DateTime date = default;
            if (order.Quantity > 0)
            {
                brokerageSlippage = brokerageSlippage + BrokerageRate + Slippage;
                if (order is SWPlaceBacktestingLimitOrder bktl)
                {
                    priceChange = bktl.StopLossPercentage;
                    rMultiple = rMultiple - bktl.StopLossPercentage;
                    date = bktl.DateTime;
                }
                else if (order is SWPlaceBacktestingMarketOrder bktm)
                {
                    priceChange = bktm.StopLossPercentage;
                    rMultiple = rMultiple - bktm.StopLossPercentage;
                    date = bktm.DateTime;
                }
            }
            else
            {
                // A zero quantity also lands in this branch and is rejected just below.
                brokerageSlippage = brokerageSlippage - BrokerageRate - Slippage;
                if (order is SWPlaceBacktestingLimitOrder bktl)
                {
                    priceChange = bktl.StopLossPercentage;
                    rMultiple = rMultiple + bktl.StopLossPercentage;
                    date = bktl.DateTime;
                }
                else if (order is SWPlaceBacktestingMarketOrder bktm)
                {
                    priceChange = bktm.StopLossPercentage;
                    rMultiple = rMultiple + bktm.StopLossPercentage;
                    date = bktm.DateTime;
                }
            }

            // There is one net key per instrument and margin mode, so at most one position per
            // instrument and margin mode is tracked.
            string positionKey = GetPositionKey(accountInstrument, PositionSide.Net, accountInstrument.MarginMode);

            if (order.Quantity == 0)
            {
                tf.ErrorMessage = "Cannot execute order with quantity 0.";
                return tf;
            }

            // With no open position, this order opens one. Otherwise it has to close the existing
            // position exactly.
            if (_positions.TryGetValue(positionKey, out var position) == false)
            {
                SWBacktestingPosition swPosition = new SWBacktestingPosition();
                swPosition.ExchangeName = Key.ExchangeName;
                swPosition.ExchangeSite = Key.Site;
                swPosition.AccountName = Key.AccountName;
                swPosition.ApiKeyUniqueId = Key.UniqueId;
                _positionId++;
                swPosition.Id = _positionId.ToString();
                swPosition.ExchangeInstrumentKind = accountInstrument.ExchangeInstrumentKind;
                swPosition.SymbolSW = order.SymbolSW;
                swPosition.QuantityExchangeUnit = accountInstrument.GetDefaultQuantityCurrency();
                swPosition.ExposureCurrency = accountInstrument.GetExposureCurrency();
                swPosition.MarginMode = accountInstrument.MarginMode;
                // Quantities are signed: a short opens with a negative QuantityExchange, which
                // makes its entry notional negative too. The margin below is flipped to positive.
                swPosition.QuantityExchange = order.Quantity;
                swPosition.EntryQuantityBaseCurrency = swPosition.QuantityExchange;
                // Opening needs a price, so only limit orders are filled here. Market orders and
                // other order types are rejected before any state changes.
                if (order is SWPlaceBacktestingLimitOrder sWPlaceBacktestingLimitOrder)
                {
                    swPosition.EntryPriceQuoteCurrency = sWPlaceBacktestingLimitOrder.Price * brokerageSlippage;
                }
                else if (order is SWPlaceBacktestingMarketOrder sWPlaceBacktestingMarketORder)
                {
                    tf.ErrorMessage = $"SWExchange could not determine market price. Need to update candle retrieval or last price retrieval.";
                    return tf;
                }
                else
                {
                    tf.ErrorMessage = $"OrderType not supported in backtest.";
                    return tf;
                }
                swPosition.EntryQuantityQuoteCurrency = swPosition.EntryQuantityBaseCurrency * swPosition.EntryPriceQuoteCurrency;
                swPosition.StopLossPercentage = priceChange;
                // Example: a buy of 2 at limit 100 with the multipliers above enters at 100.15,
                // with notional 200.3 and the stop at 98.147.
                swPosition.StopLossPrice = swPosition.EntryPriceQuoteCurrency * rMultiple;

                // Null or zero leverage throws instead of returning an ErrorMessage, so the caller
                // receives an exception.
                if (accountInstrument.IsolatedMarginLeverage == null)
                {
                    throw new NotImplementedException($"Unable to calculate margin when leverage is set to null. Order not placed.");
                }

                if (accountInstrument.IsolatedMarginLeverage != null && accountInstrument.IsolatedMarginLeverage == 0)
                {
                    throw new NotImplementedException($"Unable to calculate margin when leverage is set to 0. Order not placed.");
                }

                // With leverage 10, the 200.3 notional reserves 20.03 of margin.
                swPosition.MarginInitialSettlementCurrency = swPosition.EntryQuantityQuoteCurrency / accountInstrument.IsolatedMarginLeverage;
                if (swPosition.MarginInitialSettlementCurrency != null && swPosition.MarginInitialSettlementCurrency < 0)
                {
                    swPosition.MarginInitialSettlementCurrency = -1 * swPosition.MarginInitialSettlementCurrency;
                }

                // The order is rejected when no settlement-currency balance exists or when
                // available funds do not exceed the margin. Funds exactly equal to the margin are
                // not enough.
                if (_balances.TryGetValue(accountInstrument.SettlementCurrency, out var balance) == false || balance.BaseCurrency_Available <= swPosition.MarginInitialSettlementCurrency)
                {
                    tf.ErrorMessage = "Insufficient available margin";
                    return tf;
                }
                // The margin is deducted, and balance listeners are notified, before the position
                // is stored and position listeners are notified.
                balance.BaseCurrency_Available = balance.BaseCurrency_Available - swPosition.MarginInitialSettlementCurrency;

                await NotifyBalancesChanged();

                _positions.TryAdd(positionKey, swPosition);
                await NotifyPositionsChanged();
            }
            else
            {
                // Only an order that brings the quantity exactly to zero is handled. Partial
                // closes, increases and reversals are rejected.
                if (position.QuantityExchange + order.Quantity == 0)
                {
                    if (position is SWBacktestingPosition swPosition)
                    {
                        decimal newClosePriceQuoteCurrency;
                        if (order is SWPlaceBacktestingLimitOrder sWPlaceBacktestingLimitOrder)
                        {
                            newClosePriceQuoteCurrency = sWPlaceBacktestingLimitOrder.Price * brokerageSlippage;
                        }
                        else if (order is SWPlaceBacktestingMarketOrder sWPlaceBacktestingMarketORder)
                        {
                            // A closing market order is filled at its own StopLossPrice; without
                            // one it cannot be priced.
                            if (sWPlaceBacktestingMarketORder.StopLossPrice != null)
                            {
                                newClosePriceQuoteCurrency = (decimal)sWPlaceBacktestingMarketORder.StopLossPrice * brokerageSlippage;
                            }
                            else
                            {
                                tf.ErrorMessage = $"SWExchange could not determine market price. Need to update mechanism to retrieve last price. Either candles of LastTrade.";
                                return tf;
                            }                            
                        }
                        else
                        {
                            tf.ErrorMessage = $"OrderType not supported in backtest.";
                            return tf;
                        }
                        // pl is the per-unit price move, and profit comes out negative both for a
                        // long closed by a sell and for a short closed by a buy. The R formula and
                        // the settlement PnL flip it back. Example: closing the long 2 (entry
                        // 100.15, stop 98.147) with a sell limit at 110 fills at 109.835. That
                        // gives pl = -9.685, R = -9.685 / -2.003 ≈ 4.835 and settlement PnL = -2 ×
                        // -9.685 = 19.37. A fill at the stop gives R = -1 for both longs and
                        // shorts.
                        decimal pl = (newClosePriceQuoteCurrency - swPosition.EntryPriceQuoteCurrency) * (order.BuySell == BuySell.Buy ? 1 : -1);
                        decimal rMultipleTrade = pl / ((swPosition.EntryPriceQuoteCurrency - swPosition.StopLossPrice) * (order.BuySell == BuySell.Buy ? 1 : -1));
                        decimal pLSettlementCurrency = order.Quantity * pl * (order.BuySell == BuySell.Buy ? -1 : 1);
                        // The trade is dated by the closing order's DateTime, which
                        // GetDailyRMultiples uses to pick its day.
                        TradeRMultiples.Add(new TradeRMultipleReturn(date, swPosition.SymbolSW, rMultipleTrade));

                        if (_balances.TryGetValue(accountInstrument.SettlementCurrency, out var balance) == false)
                        {
                            tf.ErrorMessage = "SWExchange could not find balance to add PnL and margin to. This is a serious problem - internal state compromised.";
                            return tf;
                        }

                        // The reserved margin returns to available funds, and PnL is added to both
                        // the wallet and available. NAV is set equal to the wallet, and
                        // UserCurrency_NAV is filled only for a USDT balance.
                        balance.BaseCurrency_Available = balance.BaseCurrency_Available + swPosition.MarginInitialSettlementCurrency;
                        balance.BaseCurrency_WalletBalance += pLSettlementCurrency;
                        balance.BaseCurrency_NAV = balance.BaseCurrency_WalletBalance;
                        balance.BaseCurrency_Available += pLSettlementCurrency;
                        balance.UserCurrency_NAV = balance.BaseCurrency == "USDT" ? balance.BaseCurrency_NAV : null;
                        await NotifyBalancesChanged();

                        // Zeroing and removing the position frees its key, so the next order for
                        // the instrument opens a fresh position with a new id.
                        swPosition.QuantityExchange = 0;
                        swPosition.MarginInitialSettlementCurrency = 0;
                        _positions.TryRemove(positionKey, out _);
                        await NotifyPositionsChanged();
                    }
                    else
                    {
                        tf.ErrorMessage = "The code path to amend orders has not been developed yet - please log a feature request.";
                        return tf;
                    }
                }
                else
                {
                    tf.ErrorMessage = "The code path to amend orders has not been developed yet - please log a feature request.";
                    return tf;
                }

            }
            // Reached only after a successful open or a full close.
            tf.TradeState = TradeState.Accepted;
            return tf;
        }
    }
}

/*
 * Validates candle series, maps between buy/sell directions and position-aware order sides, and
 * splits orders that exceed an instrument's size limits. GetCorrectlySizedOrders works out a
 * maximum quantity from an instrument's value or quantity caps, using limit prices, callback
 * prices or an orderbook fill estimate, and hands it to the splitter. It also lists subscription
 * delegates as SWSubscription records and computes a CRC32 checksum over the top of an orderbook.
 * It holds a static table of per-exchange credential labels and flags. Every method is static, and
 * the only state they share is the per-thread CRC32 hasher and the two static collections.
 */
using Force.Crc32;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Utilities;
using ConcurrentCollections;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MITEVEX.Utilities
{
    public static class ExchangeUtils
    {
        /// <summary>
        /// Each thread gets its own Crc32Algorithm, because one hash algorithm instance cannot be
        /// used by parallel ComputeHash calls; GetSWChecksum reads it through Value.
        /// </summary>
        private static readonly ThreadLocal<Crc32Algorithm> Crc32 = new(() => new Crc32Algorithm());

        /// <summary>
        /// Public, mutable static set, so any caller can change what later lookups see; it starts
        /// with seven exchange names.
        /// </summary>
        public static HashSet<ExchangeName> ExchangesWithTestNets = 
        [
            ExchangeName.XTGlobal, ExchangeName.Bitget, ExchangeName.BitFinex, ExchangeName.Binance,
            ExchangeName.Coinbase, ExchangeName.Interactive_Brokers, ExchangeName.HyperLiquid
        ];

        /// <summary>
        /// Returns true only when every candle has the same SymbolSW and Interval, the interval is
        /// 1 or 10 minutes, and sorted start times step by exactly one interval. Each break in that
        /// spacing is added to gaps and appended to message as one line.
        /// </summary>
        public static bool CheckIntegrity(List<MarketCandleDTO> candles, out string message, out List<DateTimeGap> gaps)
        {
            message = "";
            gaps = new List<DateTimeGap>();

            // An empty list counts as intact, with an empty message and no gaps; a null list
            // throws at the Count access.
            if (candles.Count == 0)
            {
                return true;
            }

            // The null-forgiving operator rests on the Count check above; the first candle's
            // symbol becomes the reference, and its interval is used the same way below.
            var symbol = candles.FirstOrDefault()!.SymbolSW;

            if (candles.Any(x => x.SymbolSW != symbol))
            {
                message = $"{symbol}: Not same symbol";
                return false;
            }

            var interval = candles.FirstOrDefault()!.Interval;
            if (candles.Any(x => x.Interval != interval))
            {
                message = $"{symbol}: Not same interval";
                return false;
            }

            // Sorting a copy finds gaps whatever the input order is, and leaves the caller's list
            // untouched.
            var orderedCandles = candles.OrderBy(x => x.StartDateTimeUTC).ToList();

            switch (interval)
            {
                case Interval.minute:
                    {
                        var expectedTick = 1;
                        // Seeding the previous start one tick before the first candle makes the
                        // first comparison match, so a series is never reported as having a gap at
                        // its start.
                        var prevCandleStartDateTime = orderedCandles[0].StartDateTimeUTC.AddMinutes(-expectedTick);
                        for (var i = 0; i < orderedCandles.Count; i++)
                        {
                            // Example: starts 10:00, 10:01, 10:03 give one gap, from 10:01 to
                            // 10:03. A duplicate start also counts as a gap, because 10:01 plus
                            // one minute is not 10:01.
                            if (prevCandleStartDateTime.AddMinutes(expectedTick)
                                != orderedCandles[i].StartDateTimeUTC)
                            {
                                message +=
                                    $"{symbol}: Gap in time between {prevCandleStartDateTime.ToString()} and {orderedCandles[i].StartDateTimeUTC.ToString()}{Environment.NewLine}";
                                gaps.Add(new DateTimeGap()
                                {
                                    Start = prevCandleStartDateTime, End = orderedCandles[i].StartDateTimeUTC
                                });
                            }

                            // The previous start always moves to the current candle, even after a
                            // gap, so each gap is measured from the last candle that was seen.
                            prevCandleStartDateTime = orderedCandles[i].StartDateTimeUTC;
                        }
                    }
                    break;
                case Interval.minute_10:
                    {
                        var expectedTick = 10;
                        // Same walk as the one-minute case, with a 10-minute step: starts 09:00,
                        // 09:10, 09:30 report one gap, from 09:10 to 09:30.
                        var prevCandleStartDateTime = orderedCandles[0].StartDateTimeUTC.AddMinutes(-expectedTick);
                        for (var i = 0; i < orderedCandles.Count; i++)
                        {
                            if (prevCandleStartDateTime.AddMinutes(expectedTick)
                                != orderedCandles[i].StartDateTimeUTC)
                            {
                                message +=
                                    $"{symbol}: Gap in time between {prevCandleStartDateTime.ToString()} and {orderedCandles[i].StartDateTimeUTC.ToString()}{Environment.NewLine}";
                                gaps.Add(new DateTimeGap()
                                {
                                    Start = prevCandleStartDateTime, End = orderedCandles[i].StartDateTimeUTC
                                });
                            }

                            prevCandleStartDateTime = orderedCandles[i].StartDateTimeUTC;
                        }
                    }
                    break;
                // Any other interval fails at once, and the message is replaced rather than
                // appended to.
                default:
                    message = $"{symbol}: Come write code for interval {interval.ToString()}";
                    return false;

            }

            // The result depends only on whether any gap text was written, so a non-empty gaps
            // list and a false return always occur together.
            return string.IsNullOrEmpty(message);
        }

        /// <summary>
        /// Builds the side for a new entry. Without hedge mode it yields BUY_BOTH or SELL_BOTH.
        /// With hedge mode, BUY goes to LONG and then BUY_TO_OPEN_LONG, and SELL goes to SHORT and
        /// then SELL_TO_OPEN_SHORT, so this overload never gives a closing side.
        /// </summary>
        public static OrderSide GetOrderSide(BuySell orderBuySell, bool hedgeMode)
        {
            return GetOrderSide(orderBuySell, GetPositionSideForNewEntry(orderBuySell, hedgeMode));
        }

        /// <summary>
        /// Without hedge mode the result is BOTH even when orderBuySell is unknown; the direction
        /// only matters when hedging.
        /// </summary>
        public static PositionSide GetPositionSideForNewEntry(BuySell orderBuySell, bool hedgeMode)
        {
            if (hedgeMode == false)
            {
                return PositionSide.BOTH;
            }

            else if (orderBuySell == BuySell.BUY)
            {
                return PositionSide.LONG;
            }

            else if (orderBuySell == BuySell.SELL)
            {
                return PositionSide.SHORT;
            }

            // Reached only in hedge mode, when orderBuySell is neither BUY nor SELL.
            return PositionSide.unknown;
        }

        /// <summary>
        /// Combines direction with position side. Under LONG a buy opens and a sell closes; under
        /// SHORT a buy closes and a sell opens. An unknown direction or position side gives
        /// OrderSide.unknown.
        /// </summary>
        public static OrderSide GetOrderSide(BuySell orderBuySell, PositionSide positionSide)
        {
            switch (positionSide)
            {
                //normal non-LONG or SHORT... like ftx
                case PositionSide.BOTH:
                    {
                        if (orderBuySell == BuySell.BUY)
                        {
                            return OrderSide.BUY_BOTH;
                        }
                        else if (orderBuySell == BuySell.SELL)
                        {
                            return OrderSide.SELL_BOTH;
                        }

                        else
                        {
                            return OrderSide.unknown;
                        }
                    }
                 
                //LONG or SHORT... like Binance futures
                case PositionSide.LONG:
                    {
                        if (orderBuySell == BuySell.BUY)
                        {
                            return OrderSide.BUY_TO_OPEN_LONG;
                        }
                        else if (orderBuySell == BuySell.SELL)
                        {
                            return OrderSide.SELL_TO_CLOSE_LONG;
                        }

                        else
                        {
                            return OrderSide.unknown;
                        }
                    }
                case PositionSide.SHORT:
                    {
                        if (orderBuySell == BuySell.BUY)
                        {
                            return OrderSide.BUY_TO_CLOSE_SHORT;
                        }
                        else if (orderBuySell == BuySell.SELL)
                        {
                            return OrderSide.SELL_TO_OPEN_SHORT;
                        }

                        else
                        {
                            return OrderSide.unknown;
                        }
                    }

                // An unknown position side falls through to the default, so every side not listed,
                // including unknown, maps to OrderSide.unknown.
                case PositionSide.unknown:

                default:
                    return OrderSide.unknown;
            }
            
        }

        /// <summary>
        /// The reverse of GetOrderSide: it drops the open/close and position detail and keeps only
        /// the direction. For example, SELL_TO_CLOSE_LONG and SELL_BOTH both give SELL.
        /// </summary>
        public static BuySell GetBuySellFromOrderSide(this OrderSide orderSide)
        {
            switch (orderSide)
            {
                case OrderSide.BUY_TO_OPEN_LONG:
                case OrderSide.BUY_TO_CLOSE_SHORT:
                case OrderSide.BUY_BOTH:
                    return BuySell.BUY;
                case OrderSide.SELL_TO_OPEN_SHORT:
                case OrderSide.SELL_TO_CLOSE_LONG:
                case OrderSide.SELL_BOTH:
                    return BuySell.SELL;
                case OrderSide.unknown:
                default:
                    return BuySell.unknown;
            }
        }

        /// <summary>
        /// Returns the original order itself, not a copy, when no split is needed. Otherwise it
        /// returns fresh copies whose quantities share the original's sign and add up to it.
        /// </summary>
        public static List<SWPlaceOrder> SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(SWPlaceOrder swPlaceOrder, decimal? maxQuantity)
        {
            // The test is strictly greater than, so a quantity exactly equal to maxQuantity still
            // goes through the loop and comes back as one copied order.
            if (maxQuantity == null  || maxQuantity.Value > Math.Abs(swPlaceOrder.Quantity))
            {
                return new List<SWPlaceOrder>() { swPlaceOrder};
            }

            var swPlaceOrders = new List<SWPlaceOrder>();

            // The sign is set aside so the chunking below works on positive amounts; it is put
            // back on each part after sizing.
            var isNegative = swPlaceOrder.Quantity < 0.0m;
            var absQuantity = Math.Abs(swPlaceOrder.Quantity);
            do
            {
                SWPlaceOrder order;
                // Each part is a deep copy made by a serialize/deserialize round trip. The first
                // matching type check decides which concrete type the copy is deserialized as, so
                // the order of these branches sets the type of every part, and any other type
                // throws.
                if(swPlaceOrder is SWPlaceBacktestingLimitOrder)
                {
                    order = SWSerializer.Deserialize<SWPlaceBacktestingLimitOrder>(SWSerializer.Serialize(swPlaceOrder));
                }
                else if(swPlaceOrder is SWPlaceBacktestingMarketOrder)
                {
                    order = SWSerializer.Deserialize<SWPlaceBacktestingMarketOrder>(SWSerializer.Serialize(swPlaceOrder));
                }
                else if (swPlaceOrder is SWPlaceLimitOrder)
                {
                    order = SWSerializer.Deserialize<SWPlaceLimitOrder>(SWSerializer.Serialize(swPlaceOrder));
                }
                else if (swPlaceOrder is SWPlaceMarketOrder)
                {
                    order = SWSerializer.Deserialize<SWPlaceMarketOrder>(SWSerializer.Serialize(swPlaceOrder));
                }
                else if (swPlaceOrder is SWPlaceMaxPercentSlippageIOCLimitOrder)
                {
                    order = SWSerializer.Deserialize<SWPlaceMaxPercentSlippageIOCLimitOrder>(SWSerializer.Serialize(swPlaceOrder));
                }
                else
                {
                    throw new Exception("Unknown order type! Please send logs and ask a developer to fix this!");
                }

                // Example: quantity -25 with max 10 gives parts of 10, 10 and 5, made negative as
                // -10, -10 and -5; the do/while makes at least one part.
                order.Quantity = Math.Min(absQuantity, maxQuantity.Value);
                absQuantity -= order.Quantity;
                if (isNegative)
                {
                    order.Quantity = -1.0m * order.Quantity;
                }
                // SourceGuid is set from the original on every part, whatever the round trip kept,
                // so all parts point back to the same source.
                order.SourceGuid = swPlaceOrder.SourceGuid;

                swPlaceOrders.Add(order);
            } while (absQuantity > 0.0m);

            // A last check that the signed part quantities add up to the original quantity; any
            // difference throws instead of returning a wrong split.
            if(swPlaceOrders.Sum(o => o.Quantity) != swPlaceOrder.Quantity)
            {
                throw new Exception($"Error splitting order into multiple orders for symbol {swPlaceOrder.SymbolSW}");
            }
            return swPlaceOrders;
        }

        /// <summary>
        /// Maps the concrete order type to an OrderType for the instrument limit lookups in
        /// GetCorrectlySizedOrders. The checks run market, then limit, then slippage IOC limit, so
        /// the first match wins.
        /// </summary>
        public static OrderType GetOrderTypeFromPlaceOrder(this SWPlaceOrder placeOrder)
        {
            if(placeOrder is SWPlaceMarketOrder)
            {
                return OrderType.MARKET;
            }
            if (placeOrder is SWPlaceLimitOrder)
            {
                return OrderType.LIMIT;
            }
            // A slippage-capped IOC order is sized as a LIMIT order here;
            // GetTimeInForceFromPlaceOrder pairs it with IOC.
            if (placeOrder is SWPlaceMaxPercentSlippageIOCLimitOrder)
            {
                return OrderType.LIMIT;
            }
            return OrderType.unknown;
        }

        /// <summary>
        /// Only limit orders carry their own time-in-force; market orders and unrecognized types
        /// give unknown.
        /// </summary>
        public static TimeInForce GetTimeInForceFromPlaceOrder(this SWPlaceOrder placeOrder)
        {
            if (placeOrder is SWPlaceMarketOrder)
            {
                return TimeInForce.unknown;
            }
            // The pattern match exposes the limit order's own TimeInForce value.
            if ( placeOrder is SWPlaceLimitOrder limitOrder)
            {
                return limitOrder.TimeInForce;
            }
            if (placeOrder is SWPlaceMaxPercentSlippageIOCLimitOrder)
            {
                return TimeInForce.IOC;
            }
            return TimeInForce.unknown;
        }

        /// <summary>
        /// Picks a maximum quantity in the default quantity currency and passes it to the splitter.
        /// Where possible it sizes against a value cap, using the limit price, the callback price,
        /// an orderbook fill estimate or a raised price. Each callback runs only when its branch is
        /// reached, so the orderbook is fetched only for large buy orders that are not limit
        /// orders.
        /// </summary>
        public static async Task<List<SWPlaceOrder>> GetCorrectlySizedOrders(ITheCurrencyConverter currencyConverter, 
            SWInstrumentDTO swInstrument, SWPlaceOrder originalOrder, Func<Task<decimal?>> getPrice,
            Func<Task<decimal?>> getOrderQuantityInQuoteForProxyCheck, Func<Task<OrderBookSnapshot?>> getOrderbookSnapshot)
        {
            var orderType = GetOrderTypeFromPlaceOrder(originalOrder);
            var timeInForce = GetTimeInForceFromPlaceOrder(originalOrder);
            // A null here means the instrument has no value cap for this order type and
            // time-in-force, which sends every case to the plain quantity cap.
            var maxValueInMaxValueCurrency = InstrumentHelper.GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(swInstrument, orderType, timeInForce);

            // No max value in max value currency --> simply use max quantity to make decision for splitting order
            if (maxValueInMaxValueCurrency == null)
            {
                return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(originalOrder, InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(swInstrument, orderType, timeInForce));
            }

            // A limit order already has the price it will trade at, so that price turns the value
            // cap into a quantity without calling any of the callbacks.
            if (originalOrder is SWPlaceLimitOrder order)
            {
                decimal? maxQuantity = await InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(currencyConverter,
                            swInstrument, orderType, timeInForce, order.Price);

                return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(order, maxQuantity);
            }

            // getPrice runs once; its result is used by the sell branch and by the last buy
            // fallback.
            var price = await getPrice();

            // Sell order --> no need to convert value and just use max quantity limitation
            if (originalOrder.BuySell == BuySell.SELL)
            {
                if (price == null)
                {
                    return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(originalOrder, InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(swInstrument, orderType, timeInForce));
                }
                decimal? maxQuantity = await InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(currencyConverter,
                            swInstrument, orderType, timeInForce, price.Value);

                return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(originalOrder, maxQuantity);
            }

            // The value cap is converted into the quote currency so it can be compared with the
            // proxy quantity; a failed conversion leaves null and skips the shortcut below.
            var maxValueInQuoteCurrency = (await currencyConverter.ConvertCurrency(swInstrument.MaxValueCurrency,
                        swInstrument.QuoteCurrency, maxValueInMaxValueCurrency, swInstrument.ExchangeName, swInstrument.ExchangeSite)).ReturnedValue;

            // Get this before calling more difficult stuff in case it's super low value --> no need to do more complicated stuff
            var quantity = await getOrderQuantityInQuoteForProxyCheck();

            // If order quantity is clearly below the max value (less than 8/10 of it), then don't bother doing complicated stuff
            if (maxValueInQuoteCurrency != null && quantity != null && quantity.Value < 0.8m * maxValueInQuoteCurrency.Value)
            {
                // Example: a cap worth 1000 in quote currency and a proxy order value of 700 pass,
                // because 700 < 800, and the plain quantity cap is used. A proxy value of 900 goes
                // on to the orderbook estimate.
                return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(originalOrder, InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(swInstrument, orderType, timeInForce));
            }

            // The fill is estimated for the full signed order quantity against the current book; a
            // null snapshot leaves estimatedFill null.
            var orderbook = await getOrderbookSnapshot();
            var estimatedFill = orderbook?.EstimateMarketFill(originalOrder.Quantity);

            // The estimated average price is used only when the book could fill the whole
            // quantity; a partial fill drops to the price fallback.
            if (estimatedFill != null && estimatedFill.AveragePrice != null && estimatedFill.FilledSize == originalOrder.Quantity)
            {
                decimal? maxQuantity = await InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(currencyConverter,
                            swInstrument, orderType, timeInForce, estimatedFill.AveragePrice.Value);
                return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(originalOrder, maxQuantity);
            }

            if (price != null)
            {
                // With no full-fill estimate, the callback price is raised by 10% before sizing,
                // so for example 200 becomes 220.
                price = price * 1.1m;
                decimal? maxQuantity = await InstrumentHelper.GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(currencyConverter,
                            swInstrument, orderType, timeInForce, price.Value);
                return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(originalOrder, maxQuantity);
            }
            // Reached only when no price was available at all, leaving the plain quantity cap as
            // the only limit.
            return SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(originalOrder, InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(swInstrument, orderType, timeInForce));
        }

        /// <summary>
        /// One record per delegate in the set, with an empty SymbolSW. The class name comes from
        /// the delegate's target object, or "null" for a static method, and the method name from
        /// its MethodInfo.
        /// </summary>
        public static List<SWSubscription> GetBasicSWSubscriptions<T>(string channelName, ConcurrentHashSet<Func<T, Task>> funcSet)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var func in funcSet)
            {
                var sub = new SWSubscription()
                {
                    Channel = channelName,
                    SymbolSW = "",
                    InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                    InvocationTargetMethodName = func.Method.Name
                };
                swSubscriptions.Add(sub);
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Same as the set overload, for a delegate array such as an invocation list.
        /// </summary>
        public static List<SWSubscription> GetBasicSWSubscriptions(string channelName, Delegate[] delegates)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var func in delegates)
            {
                var sub = new SWSubscription
                {
                    Channel = channelName,
                    SymbolSW = "",
                    InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                    InvocationTargetMethodName = func.Method.Name
                };
                swSubscriptions.Add(sub);
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Flattens a symbol-keyed map of per-subscriber buffers. Each symbol key becomes SymbolSW,
        /// and each callback key of the inner map becomes one record; the buffers are not read.
        /// </summary>
        public static List<SWSubscription> GetSimpleSWSubscriptions<T>(string channelName, SWConcDictionary<string, SWConcDictionary<Func<T, Task>, SWBuffer<T>>> subscriberDictionary)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var kvp in subscriberDictionary)
            {
                foreach (var func in kvp.Value.Keys)
                {
                    var sub = new SWSubscription
                    {
                        Channel = channelName,
                        SymbolSW = kvp.Key,
                        InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                        InvocationTargetMethodName = func.Method.Name
                    };
                    swSubscriptions.Add(sub);
                }
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Same flattening as GetSimpleSWSubscriptions, where each symbol maps straight to a set of
        /// callbacks.
        /// </summary>
        public static List<SWSubscription> GetSimpleSWSubscriptionsWithoutBuffers<T>(string channelName, SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>> subscriberDictionary)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var kvp in subscriberDictionary)
            {
                foreach (var func in kvp.Value)
                {
                    var sub = new SWSubscription
                    {
                        Channel = channelName,
                        SymbolSW = kvp.Key,
                        InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                        InvocationTargetMethodName = func.Method.Name
                    };
                    swSubscriptions.Add(sub);
                }
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Filtered form of the set overload: it keeps only delegates whose target is the given
        /// object.
        /// </summary>
        public static List<SWSubscription> GetBasicSWSubscriptions<T>(string channelName, ConcurrentHashSet<Func<T, Task>> funcSet, object invocationTargetClass)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var func in funcSet)
            {
                // Here == compares object references, so only delegates bound to that exact
                // instance match. Passing null selects static delegates, which are then named
                // "null".
                if (func.Target == invocationTargetClass)
                {
                    var sub = new SWSubscription()
                    {
                        Channel = channelName,
                        SymbolSW = "",
                        InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                        InvocationTargetMethodName = func.Method.Name
                    };
                    swSubscriptions.Add(sub);
                }
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Delegate-array form of the filtered listing, matched the same way by reference.
        /// </summary>
        public static List<SWSubscription> GetBasicSWSubscriptions(string channelName, Delegate[] delegates, object invocationTargetClass)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var func in delegates)
            {
                if (func.Target == invocationTargetClass)
                {
                    var sub = new SWSubscription
                    {
                        Channel = channelName,
                        SymbolSW = "",
                        InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                        InvocationTargetMethodName = func.Method.Name
                    };
                    swSubscriptions.Add(sub);
                }
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Filtered form of the buffered symbol listing: SymbolSW still comes from the outer key,
        /// and only callbacks bound to the given instance are kept.
        /// </summary>
        public static List<SWSubscription> GetSimpleSWSubscriptions<T>(string channelName, SWConcDictionary<string, SWConcDictionary<Func<T, Task>, SWBuffer<T>>> subscriberDictionary, object invocationTargetClass)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var kvp in subscriberDictionary)
            {
                foreach (var func in kvp.Value.Keys)
                {
                    if (func.Target == invocationTargetClass)
                    {
                        var sub = new SWSubscription
                        {
                            Channel = channelName,
                            SymbolSW = kvp.Key,
                            InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                            InvocationTargetMethodName = func.Method.Name
                        };
                        swSubscriptions.Add(sub);
                    }
                }
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Filtered form of the unbuffered symbol listing, matched by target reference the same
        /// way.
        /// </summary>
        public static List<SWSubscription> GetSimpleSWSubscriptionsWithoutBuffers<T>(string channelName, SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>> subscriberDictionary, object invocationTargetClass)
        {
            var swSubscriptions = new List<SWSubscription>();

            foreach (var kvp in subscriberDictionary)
            {
                foreach (var func in kvp.Value)
                {
                    if (func.Target == invocationTargetClass)
                    {
                        var sub = new SWSubscription
                        {
                            Channel = channelName,
                            SymbolSW = kvp.Key,
                            InvocationTargetClassName = func.Target?.GetType().Name ?? "null",
                            InvocationTargetMethodName = func.Method.Name
                        };
                        swSubscriptions.Add(sub);
                    }
                }
            }

            return swSubscriptions;
        }

        /// <summary>
        /// Builds a string from the first 25 levels of each side, with the bid before the ask at
        /// each level, and returns its CRC32 as an int. BitConverter reads the four hash bytes in
        /// the machine's byte order.
        /// </summary>
        public static int GetSWChecksum(OrderBookSnapshot obs)
        {
            if (obs is null) throw new ArgumentNullException(nameof(obs));

            // No bids and no asks at all --> checksum check is effectively turned off
            if(obs.Bids == null && obs.Offers == null)
            {
                // Both sides null return 0. If only one side is null, the checksum is built from
                // the other side alone.
                return 0;
            }

            // Entries are joined with no separator: bid 100.5 size 2 and ask 101 size 3 give
            // "100.5:2101:3".
            var sb = new StringBuilder();

            // take up to 25 levels, interleaved price:size from best asks/bids:
            for (int i = 0; i < 25; i++)
            {
                // Bids
                if (obs.Bids is not null && i < obs.Bids.Count)
                {
                    // Levels beyond a side's Count are skipped, so a side with fewer than 25
                    // levels adds only what it has.
                    var bid = obs.Bids[i];
                    if (bid.Price is not null)
                    {
                        // A bid with a null price is left out completely, and the index still
                        // moves on, so later levels keep their positions.
                        sb.Append(bid.Price.Value).Append(':').Append(bid.Size);
                    }
                }
                // Asks
                if (obs.Offers is not null && i < obs.Offers.Count)
                {
                    var ask = obs.Offers[i];
                    if (ask.Price is not null)
                    {
                        // An ask with a null price is skipped the same way as a bid.
                        sb.Append(ask.Price.Value).Append(':').Append(ask.Size);
                    }
                }
            }

            // turn that ASCII string into bytes
            byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());

            // compute CRC32 (ISO-3309) and return the low 32 bits
            return BitConverter.ToInt32(Crc32.Value.ComputeHash(bytes), 0);
        }

        /// <summary>
        /// Recomputes the checksum of the snapshot and compares it with the given one; it throws on
        /// a null snapshot.
        /// </summary>
        public static bool CheckSWOrderBookStateValid(OrderBookSnapshot obs, int checksum)
        {
            var checksumCalculated = GetSWChecksum(obs);
            if (checksumCalculated != checksum)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the same list instance on every call, so any change a caller makes is seen by
        /// all later callers.
        /// </summary>
        public static List<ExchangeDetail> AllExchangesDetails
        {
            get
            {
                return _allExchangesDetails;
            }
        }

        /// <summary>
        /// One entry for each of 24 exchanges, with credential field labels and flags. Where the
        /// sixth argument is true, the seventh is a non-empty label; where it is false, the seventh
        /// is "".
        /// </summary>
        private static List<ExchangeDetail> _allExchangesDetails =
            new List<ExchangeDetail>()
            {
                new(ExchangeName.CoinbaseAdvanced, "Password", "UserName", "Name", true, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.Binance, "Secret Key", "API Key", "Label", true, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.BitFlyer, "API Key Secret", "API Key", "Label", true, false, "", false, true, false, false, false),
                new ExchangeDetail(ExchangeName.BitFinex, "Secret", "ID", "Name", true, false, "", false, true, true, true, false),
                new ExchangeDetail(ExchangeName.Interactive_Brokers, "Private Key", "API Key", "Name", true, false, "", false, true, true, true, true),
                new ExchangeDetail(ExchangeName.CoinlistIo, "Private Key", "API Key", "Name", true, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.PoloniexCustodied, "", "Auto generated ID", "Label", false, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.Coinbase, "Client Secret", "Client ID", "Name", true, false, "", true, true, true, true, true),
                new ExchangeDetail(ExchangeName.DYdX, "Signature for 'dYdX Stark Key'", "Signature for 'dYdX Onboarding'", "Name", true, false, "", true, false, false, false, false),
                new ExchangeDetail(ExchangeName.ZenithSavings, "", "Address", "Label", false, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.Kraken, "API Secret", "API Key", "Name", true, false, "", true, false, false, false, false),
                new ExchangeDetail(ExchangeName.KrakenStaking, "API Secret", "API Key", "Name", true, false, "", true, false, false, false, false),
                new ExchangeDetail(ExchangeName.XTGlobal, "API Secret", "API Key", "Name", true, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.Bybit, "Secret Key", "Access Key", "Notes", true, false, "", false, true, true, true, true),
                new ExchangeDetail(ExchangeName.ZameenBahrein, "Private Key", "Public Key", "Name", true, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.CoinbasePro, "Secret", "Key ID", "Name", true, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.Bitget, "Secret Key", "API Key", "Label", true, true, "Passphrase", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.BTSE, "", "xPub, yPub, zPub", "Label", false, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.BybitSpot, "Secret", "API Key", "Name", true, false, "", false, true, true, true, false),
                new ExchangeDetail(ExchangeName.Bitfront, "Secret", "API Key", "Name", true, true, "Passphrase", false, true, true, true, false),
                new ExchangeDetail(ExchangeName.WooX, "Secret Key", "Access Key", "Label", true, false, "", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.HyperLiquid, "API Wallet Private Key", "Main Wallet Address (this is not the API wallet address)", "Name", true, true, "Vault or Sub-Account Address (optional)", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.WhiteBit, "Private Key", "Public Key", "Name", true, true, "Account Index", false, false, false, false, false),
                new ExchangeDetail(ExchangeName.ZonDax, "Secret Key", "public key", "Name", false, false, "", false, false, false, false, false),
            };
    }
}

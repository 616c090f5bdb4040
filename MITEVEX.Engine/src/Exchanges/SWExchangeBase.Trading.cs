/*
 * Implements the trading part of the shared exchange base. It places batches of orders
 * concurrently and turns a max-slippage IOC order into a limit order, priced from a live or
 * REST-refreshed best bid/offer or, failing that, the last price. It emulates an amend as a cancel
 * followed by a fresh limit order, and it reports outcomes through _sWFunnel. Each
 * ProvideTradingFeedback overload forwards only when the originating request asked for feedback,
 * so AmendOrder can run its inner cancel and place silently and report once. Margin, leverage and
 * position-mode changes are virtual stubs that throw until an exchange overrides them. Client
 * order ids are generated under a semaphore and end in three characters that mark bot origin, algo
 * origin and an encoding version.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Bots;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System.Security.Cryptography;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Engine.Exchanges
{
    public abstract partial class SWExchangeBase : ISWExchange
    {
        /// <summary>
        /// Places every order in the batch concurrently and returns one feedback per order, in the
        /// same order as the input list.
        /// </summary>
        protected virtual async Task<List<SWPlaceOrderFeedback>> PlaceBatchOrder_Internal(List<(SWPlaceOrder order, AccountInstrument accountInstrument)> ordersWithAccountInstruments)
        {
            var tasks = new List<Task<SWPlaceOrderFeedback>>();

            //Getting early items in the queue
            ordersWithAccountInstruments.ForEach((orderWithAccountInstrument) =>
            {
                // Each PlaceOrder_Internal call is started here, before anything is awaited, so
                // all requests are in flight together rather than one after another.
                tasks.Add(PlaceOrder_Internal(orderWithAccountInstrument.Item1, orderWithAccountInstrument.Item2));
            });

            // Waits for every placement to finish before any result is read, so the Result
            // accesses below do not block.
            await Task.WhenAll(tasks).WithAggregatedExceptions();

            // The tasks list was filled in input order, so feedback index i belongs to input order
            // i.
            return tasks.Select(x => x.Result).ToList();
        }

        /// <summary>
        /// Converts a max-slippage IOC order into an ordinary limit order. It copies the order
        /// fields across and sets the price to the slippage-bounded price worked out from the
        /// current market.
        /// </summary>
        private async Task<SWPlaceLimitOrder> CreateSWPlaceLimitOrderFrom(SWPlaceMaxPercentSlippageIOCLimitOrder maxBpsSlippageOrder, AccountInstrument accountInstrument)
        {
            // Awaits the market lookup, which can take several seconds when no BBO is cached, and
            // throws when neither a BBO nor a last price arrives.
            var maxSlippagePx = await GetMaxSlippagePrice(maxBpsSlippageOrder.SymbolSW, maxBpsSlippageOrder.OrderSide, maxBpsSlippageOrder.MaxSlippageInPercent, accountInstrument);
            var limitOrder = new SWPlaceLimitOrder()
            {
                MarginMode = maxBpsSlippageOrder.MarginMode,
                OrderSide = maxBpsSlippageOrder.OrderSide,
                Quantity = maxBpsSlippageOrder.Quantity,
                ReduceOnly = maxBpsSlippageOrder.ReduceOnly,
                SymbolSW = maxBpsSlippageOrder.SymbolSW,
                ClientOrderId = maxBpsSlippageOrder.ClientOrderId,
                TimeInForce = maxBpsSlippageOrder.TimeInForce,
                Price = maxSlippagePx
            };

            // Carries the creation source across so bot/algo attribution, and any client order id
            // built from it, stays the same as on the original order.
            limitOrder.AddOrderCreationSource(maxBpsSlippageOrder.OrderCreationSource);

            return limitOrder;
        }


        /// <summary>
        /// Returns the worst acceptable price for a trade. It first tries a streamed BBO; if that
        /// is missing or older than 10 seconds, it forces a REST refresh; if there is still no BBO,
        /// it falls back to the last traded price. Every subscription made here is undone before
        /// returning.
        /// </summary>
        protected async Task<decimal> GetMaxSlippagePrice(string symbolSW, OrderSide orderSide, decimal slippagePercentage, SWInstrument swInstrument)
        {
            // Declare BBO. Since we are not Looking for the Top (only a max slippage price based on current external best bid/ask), the BBO can be a few second(s) old.
            // A higher value for SWDateTime.UTCNow - bbo.DateTimeUTC represents a more "stale" BBO value.
            BBODTO? best = null;

            // Counts BBO callbacks so the REST refresh below can tell whether a new BBO arrived
            // after it was requested.
            var bboCount = 0;
            // Runs on each BBO update. It keeps only the newest value in the captured local best,
            // which the polling loops below read.
            Func<BBODTO, Task> bboCallback = (bbo) =>
            {
                best = bbo;
                _ = (bboCount++);
                // Wraps the counter back to zero shortly before int.MaxValue so the increment can
                // never overflow.
                if (int.MaxValue - bboCount < 100)
                {
                    bboCount = 0;
                }
                return Task.CompletedTask;
            };

            decimal? lastPrice = null;
            try
            {
                // Subscribing passes bboCallback, and the same delegate instance is passed to the
                // unsubscribe in the finally block.
                await Bob.SubscribeToSWBBO(SWSubscribeType.Subscribe, symbolSW, bboCallback);

                // Polls up to 250 times at 20 ms, which allows about 5 seconds for a first BBO.
                for (var i = 0; i < 250; i++)
                {
                    if (best != null)
                    {
                        break;
                    }

                    await Task.Delay(20);
                }

                // A BBO is treated as stale when it is more than 10 seconds older than
                // SWDateTime.UTCNow.
                if (best == null || SWDateTime.UTCNow - best.DateTimeUTC > new TimeSpan(0, 0, 10))
                {
                    // Records the callback count before the REST request; any count above this
                    // value means the callback ran after the refresh was asked for.
                    var startingBBOCount = bboCount;
                    await Bob.ForceBBOUpdateViaRest(swInstrument);

                    // Waits up to 100 × 20 ms, about 2 seconds, for that new callback. If none
                    // comes, the stale BBO, if any, is still used below.
                    for (var i = 0; i < 100; i++)
                    {
                        if (bboCount > startingBBOCount)
                        {
                            break;
                        }

                        await Task.Delay(20);
                    }
                }

                // The last-price path runs only when no BBO arrived at all. A stale BBO is still
                // preferred over a last price.
                if (best == null)
                {
                    Func<SWPriceDTO, Task> priceCallBack = (price) =>
                    {
                        lastPrice = price.LastPrice;
                        return Task.CompletedTask;
                    };

                    try
                    {
                        // Subscribes to prices the same way, with up to a further 5 seconds of
                        // polling for a last price.
                        await Bob.SubscribeToSWPrices(SWSubscribeType.Subscribe, symbolSW, priceCallBack);

                        for (var i = 0; i < 250; i++)
                        {
                            if (lastPrice != null)
                            {
                                break;
                            }
                            await Task.Delay(20);
                        }
                    }
                    finally
                    {
                        // Unsubscribes with the same delegate even when waiting throws, so no
                        // price subscription is left behind.
                        await Bob.SubscribeToSWPrices(SWSubscribeType.Unsubscribe, symbolSW, priceCallBack);

                    }
                }
            }
            finally
            {
                // Runs on every path, including exceptions, so the BBO subscription opened above
                // is always released.
                await Bob.SubscribeToSWBBO(SWSubscribeType.Unsubscribe, symbolSW, bboCallback);
            }

            decimal maxSlippagePx;
            // Prefers the bid/offer. The last price is used only when no BBO arrived; with
            // neither, the method throws and the caller gets no order.
            if (best != null)
            {
                maxSlippagePx = GetMaxSlippagePriceFromRecentPrice(swInstrument, orderSide, best, slippagePercentage);
            }
            else if(lastPrice != null)
            {
                maxSlippagePx = GetMaxSlippagePriceFromRecentPrice(swInstrument, orderSide, lastPrice.Value, slippagePercentage);
            }
            else
            {
                throw new Exception($"Could not get BBO or last price for {symbolSW}");
            }

            return maxSlippagePx;
        }

        /// <summary>
        /// Prices from the opposite side of the book. Buys are bounded above the offer and sells
        /// below the bid. The slippage value is used as a fraction: 0.01 means 1%.
        /// </summary>
        private decimal GetMaxSlippagePriceFromRecentPrice(SWInstrument instrument, OrderSide side, BBODTO best, decimal maxSlippage)
        {
            switch (side)
            {
                case OrderSide.Long:
                case OrderSide.Buy:
                case OrderSide.ReduceShort:
                    {
                        // Example: offer 100, slippage 0.01 gives 101, then rounded down to the
                        // instrument's price step. Rounding down keeps the limit from going above
                        // the allowed slippage.
                        return InstrumentHelper.RoundPriceStepSizeDown(instrument, best.Offer!.Value * (1 + maxSlippage));
                    }
                case OrderSide.Short:
                case OrderSide.Sell:
                case OrderSide.ReduceLong:
                    {
                        // Example: bid 100, slippage 0.01 gives 99, then rounded up to the price
                        // step so the limit is never below the allowed slippage.
                        return InstrumentHelper.RoundPriceStepSizeUp(instrument, best.Bid!.Value * (1 - maxSlippage));
                    }
                default:
                    {
                        // Any side not listed above gets a price of 0.
                        return 0;
                    }
            }
        }

        /// <summary>
        /// Same bounds as the BBO overload, but both buys and sells start from the one last traded
        /// price.
        /// </summary>
        private decimal GetMaxSlippagePriceFromRecentPrice(SWInstrument instrument, OrderSide side, decimal lastPrice, decimal maxSlippage)
        {
            switch (side)
            {
                case OrderSide.Long:
                case OrderSide.Buy:
                case OrderSide.ReduceShort:
                    {
                        return InstrumentHelper.RoundPriceStepSizeDown(instrument, lastPrice * (1 + maxSlippage));
                    }
                case OrderSide.Short:
                case OrderSide.Sell:
                case OrderSide.ReduceLong:
                    {
                        return InstrumentHelper.RoundPriceStepSizeUp(instrument, lastPrice * (1 - maxSlippage));
                    }
                default:
                    {
                        return 0;
                    }
            }
        }

        /// <summary>
        /// Emulates an amend by cancelling the existing order and placing a new limit order with
        /// the amended price and quantity. Each failure path marks the feedback as Error, reports
        /// it and returns. Only a successful cancel followed by a successful place reaches
        /// Completed.
        /// </summary>
        public virtual async Task<SWTradeFeedback> AmendOrder(SWAmendOrder amendOrder)
        {
            // This single feedback object collects the cancel and place results and is the only
            // feedback reported for the whole amend.
            var amendOrderFeedback = BuildAmendOrderCancelReplaceFeedback(amendOrder);

            try
            {
                // The order must be known in _orders, because its creation source and current
                // state are taken from there.
                if (!_orders.TryGetValue(amendOrder.OrderId, out var order))
                {
                    amendOrderFeedback.TradeState = TradeState.Error;
                    amendOrderFeedback.ErrorMessage = $"Order not available in Ixnoren on Exchange {Key.ExchangeName}.";
                    await ProvideTradingFeedback(amendOrderFeedback);
                    return amendOrderFeedback;
                }

                // Marks the amend as Sent once the order is known; it stays that way until an
                // outcome is set below.
                amendOrderFeedback.TradeState = TradeState.Sent;

                // ProvideTradingFeedback is false so the inner cancel does not report on its own;
                // its result is attached to the amend feedback instead.
                var cancelOrder = new SWCancelOrder()
                {
                    ApiKeyUniqueId = Key.UniqueId,
                    OrderId = amendOrder.OrderId,
                    ProvideTradingFeedback = false
                };

                cancelOrder.AddOrderCreationSource(order.OrderCreationSource);

                // The replacement is placed only after the cancel has finished, so the old and new
                // orders are never both live.
                var cancelOrderFinalTradeFeedback = await CancelOrder(cancelOrder);
                if (cancelOrderFinalTradeFeedback is SWCancelOrderFeedback cancelOrderFeedback)
                {
                    amendOrderFeedback.SetCancelOrderFeedback(cancelOrderFeedback);

                    // A cancel that did not reach Completed stops the amend, so no replacement is
                    // placed for an order that may still be working.
                    if (cancelOrderFinalTradeFeedback.TradeState != TradeState.Completed)
                    {
                        amendOrderFeedback.TradeState = TradeState.Error;
                        await ProvideTradingFeedback(amendOrderFeedback);
                        return amendOrderFeedback;
                    }
                }
                else
                {
                    amendOrderFeedback.TradeState = TradeState.Error;
                    amendOrderFeedback.ErrorMessage = $"Order (Amend->Cancel) not of the correct SWType on Exchange {Key.ExchangeName}.";
                    await ProvideTradingFeedback(amendOrderFeedback);
                    return amendOrderFeedback;
                }

                //Cancel finished. Now the Replacement:

                if (!_orders.TryGetValue(amendOrder.OrderId, out order))
                {
                    amendOrderFeedback.TradeState = TradeState.Error;
                    amendOrderFeedback.ErrorMessage = $"Order not available in Ixnoren on Exchange {Key.ExchangeName}.";
                    await ProvideTradingFeedback(amendOrderFeedback);
                    return amendOrderFeedback;
                }

                // The order is looked up again after the cancel so the snapshot reflects its state
                // at that point, including any quantity filled before the cancel.
                amendOrderFeedback.SetOriginalOrder(order.GetDTO());

                // The replacement starts as a copy of the original's quantity, symbol, time in
                // force, side and flags. Its own feedback is suppressed, as with the cancel.
                var newPlaceOrder = new SWPlaceLimitOrder()
                {
                    Quantity = amendOrderFeedback.OriginalOrder.QuantityExchange,
                    SymbolSW = amendOrderFeedback.OriginalOrder.SymbolSW,
                    TimeInForce = amendOrderFeedback.OriginalOrder.TimeInForce,
                    OrderSide = amendOrderFeedback.OriginalOrder.OrderSide,
                    PostOnly = amendOrderFeedback.OriginalOrder.PostOnly,
                    ReduceOnly = amendOrderFeedback.OriginalOrder.ReduceOnly,
                    SourceGuid = amendOrder.SourceGuid,
                    ProvideTradingFeedback = false
                };

                newPlaceOrder.AddOrderCreationSource(order.OrderCreationSource);

                // Price order of precedence: the original price first, then the amend's price if
                // one was given.
                if (amendOrderFeedback.OriginalOrder.Price != null)
                {
                    newPlaceOrder.Price = amendOrderFeedback.OriginalOrder.Price!.Value;
                }

                // A null amend price keeps the original price.
                if (amendOrder.Price != null)
                {
                    newPlaceOrder.Price = amendOrder.Price!.Value;
                }

                // The amend quantity means total quantity, so the filled part is taken off below.
                // Example: amend quantity 8 with 3 already filled places 5.
                if (amendOrder.Quantity != null)
                {
                    newPlaceOrder.Quantity = amendOrder.Quantity!.Value;
                }

                // The filled amount is subtracted even when no new quantity was given. Example:
                // original 10 with 3 filled re-places 7.
                if (amendOrderFeedback.OriginalOrder.FilledQuantity != null)
                {
                    newPlaceOrder.Quantity -= amendOrderFeedback.OriginalOrder.FilledQuantity!.Value;
                }

                //When reducing a long, the order side can not change to a short: and when reducing a short, the order side can not change to a buy
                //This check will make sure that ixnoren does not create a new position if that were to happen.
                if (order.BuySell != newPlaceOrder.BuySell)
                {
                    amendOrderFeedback.TradeState = TradeState.Error;
                    amendOrderFeedback.ErrorMessage = $"Order (Amend->Place) will not be placed. New quantity is less than filled quantity on Exchange {Key.ExchangeName}.";
                    await ProvideTradingFeedback(amendOrderFeedback);
                    return amendOrderFeedback;

                }

                // Placement errors are not thrown here; they come back in the feedback and are
                // checked below.
                var newPlaceOrderFinalTradeFeedback = await PlaceOrder(newPlaceOrder);

                // The ids of the new order are copied onto the amend feedback so the caller can
                // track the replacement.
                amendOrderFeedback.ClientOrderId = newPlaceOrderFinalTradeFeedback.ClientOrderId;
                amendOrderFeedback.ExchangeOrderId = newPlaceOrderFinalTradeFeedback.ExchangeOrderId;

                if (newPlaceOrderFinalTradeFeedback is SWPlaceOrderFeedback newPlaceOrderFeedback)
                {
                    amendOrderFeedback.SetPlaceOrderFeedback(newPlaceOrderFeedback);

                    if (newPlaceOrderFinalTradeFeedback.TradeState != TradeState.Completed)
                    {
                        amendOrderFeedback.TradeState = TradeState.Error;
                        await ProvideTradingFeedback(amendOrderFeedback);
                        return amendOrderFeedback;
                    }
                }
                else
                {
                    amendOrderFeedback.TradeState = TradeState.Error;
                    amendOrderFeedback.ErrorMessage = $"Order (Amend->Place) not of the correct SWType on Exchange {Key.ExchangeName}.";
                    await ProvideTradingFeedback(amendOrderFeedback);
                    return amendOrderFeedback;
                }
            }
            catch (Exception ex)
            {
                // Any exception during cancel or place, such as a failed lookup, is reported as an
                // Error carrying its message instead of being rethrown.
                amendOrderFeedback.TradeState = TradeState.Error;
                amendOrderFeedback.ErrorMessage = $"Ex.Message: {ex.Message}";
                await ProvideTradingFeedback(amendOrderFeedback);
                return amendOrderFeedback;   
            }

            // Reached only when both the cancel and the place completed.
            amendOrderFeedback.TradeState = TradeState.Completed;
            await ProvideTradingFeedback(amendOrderFeedback);
            return amendOrderFeedback;
        }

        /// <summary>
        /// The Build helpers wrap a request in a feedback object stamped with this exchange's name
        /// and site.
        /// </summary>
        protected SWCancelOrderFeedback BuildSWCancelOrderFeedback(SWCancelOrder cancelOrder)
        {
            return new SWCancelOrderFeedback(cancelOrder, PrivateExchange.ExchangeName, PrivateExchange.ExchangeSite);
        }

        protected SWPlaceOrderFeedback BuildSWPlaceOrderFeedback(SWPlaceOrder placeOrder)
        {
            return new SWPlaceOrderFeedback(placeOrder, PrivateExchange.ExchangeName, PrivateExchange.ExchangeSite);
        }

        protected SWNativeAmendOrderFeedback BuildSWNativeAmendOrderFeedback(SWAmendOrder amendOrder)
        {
            return new SWNativeAmendOrderFeedback(amendOrder, PrivateExchange.ExchangeName, PrivateExchange.ExchangeSite);
        }

        protected SWAmendOrderCancelReplaceFeedback BuildAmendOrderCancelReplaceFeedback(SWAmendOrder amendOrder)
        {
            return new SWAmendOrderCancelReplaceFeedback(amendOrder, PrivateExchange.ExchangeName, PrivateExchange.ExchangeSite);
        }

        /// <summary>
        /// Each ProvideTradingFeedback overload forwards to _sWFunnel only when the request is
        /// present and its ProvideTradingFeedback flag is set. This is how AmendOrder keeps its
        /// inner cancel and place from being reported separately.
        /// </summary>
        protected async Task ProvideTradingFeedback(SWCancelOrderFeedback tradeFeedback)
        {
            if (tradeFeedback.CancelOrder != null && tradeFeedback.CancelOrder.ProvideTradingFeedback)
            {
                await _sWFunnel.TradeFeedback(tradeFeedback);
            }
        }

        protected async Task ProvideTradingFeedback(SWPlaceOrderFeedback tradeFeedback)
        {
            if (tradeFeedback.PlaceOrder != null && tradeFeedback.PlaceOrder.ProvideTradingFeedback)
            {
                await _sWFunnel.TradeFeedback(tradeFeedback);
            }
        }

        protected async Task ProvideTradingFeedback(SWNativeAmendOrderFeedback tradeFeedback)
        {
            if (tradeFeedback.AmendOrder != null && tradeFeedback.AmendOrder.ProvideTradingFeedback)
            {
                await _sWFunnel.TradeFeedback(tradeFeedback);
            }
        }

        protected async Task ProvideTradingFeedback(SWAmendOrderCancelReplaceFeedback tradeFeedback)
        {
            if (tradeFeedback.AmendOrder != null && tradeFeedback.AmendOrder.ProvideTradingFeedback)
            {
                await _sWFunnel.TradeFeedback(tradeFeedback);
            }
        }


        /// <summary>
        /// Returns false only for a post-only order whose time in force is FOK or IOC; every other
        /// combination is valid.
        /// </summary>
        protected bool TimeInForceAndPostOnlyValid(SWPlaceLimitOrder swLimitOrder)
        {
            // Can't place a post only order with IOC or FOK time In Force
            if (!swLimitOrder.PostOnly)
            {
                return true;
            }
            else
            {
                // Orders that are not post-only returned true above, so this check applies only to
                // post-only orders.
                if (swLimitOrder.TimeInForce != MITEVEX.Models.EngineModels.TimeInForce.FOK && swLimitOrder.TimeInForce != MITEVEX.Models.EngineModels.TimeInForce.IOC)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// These virtual operations throw until a derived exchange overrides them with a real
        /// implementation.
        /// </summary>
        public virtual Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentMarginMode(string symbolSW, MarginMode newMarginMode)
        {
            throw new NotImplementedException("Adjust margin mode not implemented for this exchange. Please log a feature request.");
        }

        public virtual Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentLeverage(string symbolSW, decimal leverage)
        {
            throw new NotImplementedException("Adjust leverage not implemented for this exchange. Please log a feature request.");
        }

        public virtual Task<SWMarginAndLeverageFeedback> AdjustPositionMarginMode(string positionId, MarginMode newMarginMode)
        {
            throw new NotImplementedException("Adjust isolated margin not implemented for this exchange. Please log a feature request.");
        }

        public virtual Task<SWMarginAndLeverageFeedback> AdjustPositionLeverage(string positionId, decimal leverage)
        {
            throw new NotImplementedException("Adjust leverage not implemented for this exchange. Please log a feature request.");
        }

        public virtual Task<SWMarginAndLeverageFeedback> TransferPositionMargin(string positionId, decimal amount)
        {
            throw new NotImplementedException("Margin transfer not implemented for this exchange. Please log a feature request.");
        }

        /// <summary>
        /// Fills DisplayString from the first matching case and always forwards the feedback, even
        /// when the string stays empty.
        /// </summary>
        protected async Task ProvideMarginAndLeverageFeedback(SWMarginAndLeverageFeedback marginAndLeverageFeedback)
        {
            // Cleared first so any string set earlier on the object is not forwarded when no case
            // matches.
            marginAndLeverageFeedback.DisplayString = "";
            // On success the checks run in this order: margin mode, leverage, new isolated margin,
            // margin added (positive) and margin reduced (negative). A zero amount with nothing
            // else set leaves the string empty.
            if (marginAndLeverageFeedback.Success)
            {
                if (marginAndLeverageFeedback.MarginMode != MarginMode.Unknown)
                {
                    marginAndLeverageFeedback.DisplayString = $"Successfully changed margin mode to {marginAndLeverageFeedback.MarginMode} margin on {marginAndLeverageFeedback.ExchangeName}.";
                }
                else if (marginAndLeverageFeedback.Leverage != null)
                {
                    marginAndLeverageFeedback.DisplayString = $"Successfully changed leverage to {marginAndLeverageFeedback.Leverage}x on {marginAndLeverageFeedback.ExchangeName}.";
                }
                else if (marginAndLeverageFeedback.NewIsolatedMarginAmount is not null)
                {
                    marginAndLeverageFeedback.DisplayString = $"Successfully changed isolated margin to {marginAndLeverageFeedback.NewIsolatedMarginAmount} {marginAndLeverageFeedback.Position!.SettlementCurrency} on {marginAndLeverageFeedback.ExchangeName} {marginAndLeverageFeedback.Position.SymbolExchange} position.";
                }
                else if (marginAndLeverageFeedback.IsolatedMarginToAddOrReduce > 0)
                {
                    marginAndLeverageFeedback.DisplayString = $"Successfully added {marginAndLeverageFeedback.IsolatedMarginToAddOrReduce} {marginAndLeverageFeedback.Position!.SettlementCurrency} to {marginAndLeverageFeedback.Position.SymbolExchange} position margin on {marginAndLeverageFeedback.ExchangeName}.";
                }
                else if (marginAndLeverageFeedback.IsolatedMarginToAddOrReduce < 0)
                {
                    marginAndLeverageFeedback.DisplayString = $"Successfully reduced {marginAndLeverageFeedback.Position!.SymbolExchange} position margin by {marginAndLeverageFeedback.IsolatedMarginToAddOrReduce} {marginAndLeverageFeedback.Position.SettlementCurrency} on {marginAndLeverageFeedback.ExchangeName}.";
                }
            }
            else
            {
                // A failure with no error message leaves DisplayString empty.
                if (!string.IsNullOrEmpty(marginAndLeverageFeedback.ErrorMessage))
                {
                    marginAndLeverageFeedback.DisplayString = "Change unsuccessful. Error message: " + marginAndLeverageFeedback.ErrorMessage;
                }
            }

            // Forwarded whether or not the change succeeded.
            await _sWFunnel.MarginAndLeverageFeedback(marginAndLeverageFeedback);
        }

        public virtual Task<SWPositionModeFeedback> ChangePositionMode(string symbolSW, PositionMode newPositionnMode, bool exchangeInstrumentKindWide = true)
        {
            throw new NotImplementedException("Change position mode not implemented for this exchange. Please log a feature request.");
        }

        /// <summary>
        /// Follows the same pattern as the margin feedback: clear the string, set it from the
        /// success or error case, then always forward.
        /// </summary>
        protected async Task ProvidePositionModeFeedback(SWPositionModeFeedback positionModeFeedback)
        {
            positionModeFeedback.DisplayString = "";
            if (positionModeFeedback.Success)
            {
                if (positionModeFeedback.PositionMode != PositionMode.Unknown)
                {
                    positionModeFeedback.DisplayString = $"Successfully changed margin mode to {positionModeFeedback.PositionMode} margin on {positionModeFeedback.ExchangeName}.";
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(positionModeFeedback.ErrorMessage))
                {
                    positionModeFeedback.DisplayString = "Change unsuccessful. Error message: " + positionModeFeedback.ErrorMessage;
                }
            }

            await _sWFunnel.PositionModeFeedback(positionModeFeedback);
        }

        /// <summary>
        /// Builds a random client order id whose last three characters are the bot flag, the algo
        /// flag and the encoding version. The hex, numeric and alphanumeric modes are checked in
        /// that order.
        /// </summary>
        protected virtual async Task<string> GetBaseClientOrderId(bool isNumeric, int maxCharacters = 32, bool is128BitHexString = false, OrderCreationSource orderCreationSource = OrderCreationSource.Unknown)
        {
            // The final character of every id; it identifies the layout used for the trailing
            // flags.
            string encodingVersion = "0";

            bool botOrder = BotHelper.OrderCreationSourceWasAnyOfTheBotsInternal(orderCreationSource);
            bool algoOrder = _exchangeServicePackage.ExecutionAlgoManager.ExecutionAlgoHelper.OrderCreationSourceWasAnyOfTheAlgos(orderCreationSource);

            // The last three characters of the random part are given over to the two source flags
            // and the version.
            int charactersNeededForEncoding = 3;

            try
            {
                // Serializes use of the shared random generator across concurrent callers; it is
                // released in the finally block.
                await _clientOrderIdSemaphore.WaitAsync();

                string baseClientOrderId;
                // Two characters: "1" or "0" for bot origin, then "1" or "0" for algo origin.
                string orderSourceString = (botOrder ? "1" : "0") + (algoOrder ? "1" : "0");
                // 16 random bytes become 32 lowercase hex characters. The last 3 are replaced by
                // the flags and version, and "0x" is added in front, giving 34 characters.
                // maxCharacters is not used in this mode.
                if (is128BitHexString)
                {
                    var bytes = new byte[16];
                    _clientOrderIdRand.NextBytes(bytes);
                    string hexString =  BitConverter.ToString(bytes).Replace("-", "").ToLower();
                    hexString = (hexString.Substring(0, hexString.Length - charactersNeededForEncoding) + orderSourceString + encodingVersion);
                    baseClientOrderId = "0x" + hexString;
                }
                else if (isNumeric)
                {
                    // The id is all digits. Example: 123456789 for a bot order that is not from an
                    // algo becomes "123456" + "10" + "0" = "123456100".
                    int numericClientOrderId = _clientOrderIdRand.Next(1, int.MaxValue);
                    string id = numericClientOrderId.ToString();

                    // Ids of three or more digits keep their length, because the last three digits
                    // are replaced.
                    if (id.Length >= charactersNeededForEncoding)
                    {
                        baseClientOrderId = id.Substring(0, id.Length - charactersNeededForEncoding) + orderSourceString + encodingVersion;	
                    }
                    else
                    {
                        // Shorter ids are extended instead. Example: "42" becomes "42" + "000" =
                        // "42000".
                        baseClientOrderId = id + orderSourceString + encodingVersion;
                    }
                }
                else
                {
                    const string chars = "AaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz0123456789";
                    // Produces maxCharacters − 3 random letters and digits, so with the suffix the
                    // id is exactly maxCharacters long (32 by default). A maxCharacters below 3
                    // gives a negative count, which makes Enumerable.Repeat throw.
                    var randomString = new string(Enumerable.Repeat(chars, maxCharacters - charactersNeededForEncoding)
                        .Select(s => s[_clientOrderIdRand.Next(s.Length)]).ToArray());

                    baseClientOrderId = randomString + orderSourceString + encodingVersion;
                }

                return baseClientOrderId;
            }
            finally
            {
                // Runs even when id generation throws, so the semaphore is always released for the
                // next caller.
                _clientOrderIdSemaphore?.Release();
            }
        }
    }
}

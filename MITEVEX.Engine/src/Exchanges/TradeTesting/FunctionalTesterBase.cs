using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.TradeTesting
{
    /// <summary>
    /// The dev tools' live checks of one account: public data on its instruments, position modes,
    /// and small real orders and positions. Each venue's tester names the symbols it trades; the
    /// steps here place the orders.
    /// </summary>
    public abstract class FunctionalTesterBase : IFunctionalTesterBase
    {
        protected readonly ILogger _logger;
        protected readonly ISWExchange _swExchange;
        protected readonly IExecutionAlgoHelper _executionAlgoHelper;
        protected readonly ITheCurrencyConverter _currencyConverter;

        /// <summary>
        /// How long each kind of public data may take to arrive.
        /// </summary>
        protected int _dataTimeoutMilliseconds = 2_000;

        protected FunctionalTesterBase(ILogger logger, ISWExchange swExchange, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
        {
            _logger = logger;
            _swExchange = swExchange;
            _executionAlgoHelper = executionAlgoHelper;
            _currencyConverter = currencyConverter;
        }

        public abstract Task TestPublicData();
        public abstract Task SwitchPositionModeToOneWay();
        public abstract Task SwitchPositionModeToHedgeMode();
        public abstract Task OpenOutTheMoneyOrders();

        /// <summary>
        /// Steps a venue's tester names no symbol for are not run there.
        /// </summary>
        public virtual Task OpenSmallPositionsUsingMarketOrders() => throw NotTestedHere();
        public virtual Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders() => throw NotTestedHere();
        public virtual Task TradeIntoSmallPositionUsingSmartTWAP() => throw NotTestedHere();

        private NotImplementedException NotTestedHere([System.Runtime.CompilerServices.CallerMemberName] string step = "")
            => new($"{step} is not tested on {_swExchange.IBob.ExchangeName}.");
        public abstract void Dispose();

        private List<SWInstrumentDTO> TradeableInstruments() => _swExchange.IBob.GetSWInstruments().Where(i => i.SWInstrumentTradeable).ToList();

        protected List<ExchangeInstrumentKind> GetTradeableExchangeInstrumentKindsFromSWInstruments()
            => TradeableInstruments().Select(i => i.ExchangeInstrumentKind).Distinct().ToList();

        public Task ListTradeableExchangeInstrumentKindsFromSWInstruments()
            => _logger.Info($"Tradeable instrument kinds on {_swExchange.IBob.ExchangeName}: {string.Join(", ", GetTradeableExchangeInstrumentKindsFromSWInstruments())}");

        /// <summary>
        /// The ten tradeable perpetuals whose minimum order value is smallest.
        /// </summary>
        public Task ListTradeablePerpsWithTheSmallestMinValue()
        {
            var perps = TradeableInstruments().Where(i => i.InstrumentKind == InstrumentKind.Perpetual && i.MinValue != null).OrderBy(i => i.MinValue).Take(10);
            return _logger.Info($"Tradeable perpetuals with the smallest minimum value on {_swExchange.IBob.ExchangeName}: {string.Join(", ", perps.Select(p => $"{p.SymbolSW} {p.MinValue} {p.MinValueCurrency}"))}");
        }

        /// <summary>
        /// Up to count tradeable instruments, picked at random.
        /// </summary>
        protected List<string> GetRandomInstruments(int count)
            => TradeableInstruments().OrderBy(_ => Random.Shared.Next()).Take(count).Select(i => i.SymbolSW).ToList();

        /// <summary>
        /// One random tradeable instrument of each kind.
        /// </summary>
        protected async Task TestPublicDataByExchangeInstrumentKind(List<ExchangeInstrumentKind> exchangeInstrumentKinds)
        {
            var symbols = exchangeInstrumentKinds
                .Select(kind => TradeableInstruments().Where(i => i.ExchangeInstrumentKind == kind).OrderBy(_ => Random.Shared.Next()).FirstOrDefault()?.SymbolSW)
                .OfType<string>().ToList();
            await TestPublicDataOnSymbols(symbols);
            await _logger.Info($"No exceptions encountered when retrieving public data on exchange {_swExchange.IBob.ExchangeName}.");
        }

        /// <summary>
        /// Each symbol's prices, best bid and offer, and book must arrive within the data timeout;
        /// the symbols are checked together and every failure is reported.
        /// </summary>
        protected Task TestPublicDataOnSymbols(List<string> symbolSWs)
            => Task.WhenAll(symbolSWs.Select(TestPublicDataOnSymbol)).WithAggregatedExceptions();

        private async Task TestPublicDataOnSymbol(string symbolSW)
        {
            var bob = _swExchange.IBob;
            var instrument = bob.GetSWInstruments().Single(i => i.SymbolSW == symbolSW);
            // The three feeds are checked one after another, so one symbol can take up to three
            // timeouts.
            await Expect<SWPriceDTO>(symbolSW, "prices", callBack => bob.SubscribeToSWPrices(SWSubscribeType.Subscribe, symbolSW, callBack), callBack => bob.SubscribeToSWPrices(SWSubscribeType.Unsubscribe, symbolSW, callBack));
            await Expect<BBODTO>(symbolSW, "best bid and offer", callBack => bob.SubscribeToSWBBO(SWSubscribeType.Subscribe, symbolSW, callBack), callBack => bob.SubscribeToSWBBO(SWSubscribeType.Unsubscribe, symbolSW, callBack));
            // The subscription is kept so the unsubscribe passes the very object created at
            // subscribe time. Subscribe always runs before unsubscribe, so it is set by then.
            SWOrderBookSubscription? subscription = null;
            await Expect<OrderBookSnapshot>(symbolSW, "order book",
                callBack => bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, symbolSW, subscription = new SWOrderBookSubscription(callBack, instrument, instrument.DefaultQuantityCurrencyType)),
                _ => bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, symbolSW, subscription!));
        }

        private async Task Expect<T>(string symbolSW, string what, Func<Func<T, Task>, Task> subscribe, Func<Func<T, Task>, Task> unsubscribe)
        {
            // Continuations run asynchronously so the waiting test does not resume inline on the
            // feed's callback.
            var received = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The feed may call back many times; only the first call counts.
            Func<T, Task> callBack = _ => { received.TrySetResult(); return Task.CompletedTask; };
            await subscribe(callBack);
            try
            {
                await received.Task.WaitAsync(TimeSpan.FromMilliseconds(_dataTimeoutMilliseconds));
            }
            catch (TimeoutException)
            {
                throw new TimeoutException($"No {what} arrived for {symbolSW} on {_swExchange.IBob.ExchangeName} within {_dataTimeoutMilliseconds} ms.");
            }
            finally
            {
                // The same delegate is passed back, and it is unsubscribed even when the data
                // timed out.
                await unsubscribe(callBack);
            }
        }

        protected static Task WithAggregatedExceptions(Task task) => task.WithAggregatedExceptions();

        protected AccountInstrumentDTO GetAccountInstrument(string symbolSW)
            => _swExchange.TryGetAccountInstrument(symbolSW, out var instrument) && instrument != null ? instrument
                : throw new Exception("Could not find AccountInstrument " + symbolSW + " on Exchange " + _swExchange.IBob.ExchangeName);

        /// <summary>
        /// The last price, else the mark price, of the symbol.
        /// </summary>
        protected async Task<decimal> GetLastPrice(string symbolSW)
        {
            // The cached price is used when it has a last or mark price; otherwise the feed is
            // waited on.
            if (!_swExchange.IBob.TryGetSWPrice(symbolSW, out var price) || (price.LastPrice ?? price.MarkPrice) == null)
            {
                var received = new TaskCompletionSource<SWPriceDTO>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Updates carrying neither price are ignored, so a timeout means no usable price
                // arrived.
                Func<SWPriceDTO, Task> callBack = p => { if ((p.LastPrice ?? p.MarkPrice) != null) received.TrySetResult(p); return Task.CompletedTask; };
                await _swExchange.IBob.SubscribeToSWPrices(SWSubscribeType.Subscribe, symbolSW, callBack);
                try
                {
                    price = await received.Task.WaitAsync(TimeSpan.FromMilliseconds(_dataTimeoutMilliseconds));
                }
                catch (TimeoutException)
                {
                    throw new TimeoutException($"No price arrived for {symbolSW} on {_swExchange.IBob.ExchangeName} within {_dataTimeoutMilliseconds} ms.");
                }
                finally
                {
                    await _swExchange.IBob.SubscribeToSWPrices(SWSubscribeType.Unsubscribe, symbolSW, callBack);
                }
            }
            // Both paths leave a last or mark price, so the value is present here.
            return (price.LastPrice ?? price.MarkPrice)!.Value;
        }

        /// <summary>
        /// The smallest quantity the exchange accepts at the price: its minimum quantity, or its
        /// minimum value as a quantity, whichever is larger.
        /// </summary>
        protected async Task<decimal> GetMinQuantity(AccountInstrumentDTO instrument, decimal price)
        {
            // For example, a minimum quantity of 0.001 and a minimum value of 5 at a price of
            // 20,000 give 0.00025 from value. The larger, 0.001, is then rounded up to the step.
            decimal fromValue = await _currencyConverter.GetMinimumValueInDefaultQuantityCurrency(instrument, price) ?? 0m;
            decimal minQuantity = Math.Max(instrument.MinQuantity ?? 0m, fromValue);
            // With neither minimum set, one quantity step is used; with no step either, the test
            // stops.
            return minQuantity > 0 ? instrument.RoundQuantityStepSizeUp(minQuantity) : instrument.QuantityStepSize ?? throw new Exception($"{instrument.SymbolSW} has no minimum quantity or step.");
        }

        /// <summary>
        /// In hedge mode a buy opens the long side and a sell the short side; in one-way mode both
        /// use the single Both position.
        /// </summary>
        private static OrderSide SideFor(AccountInstrumentDTO instrument, BuySell buySell)
            => instrument.HedgeMode == true ? ExchangeUtils.GetOrderSide(buySell, buySell == BuySell.Buy ? PositionSide.Long : PositionSide.Short) : ExchangeUtils.GetOrderSide(buySell, PositionSide.Both);

        private async Task Place(SWPlaceOrder order, AccountInstrumentDTO instrument)
        {
            order.AddOrderCreationSource(OrderCreationSource.LocalHost);
            // Symbol and side are always set here from the instrument, overriding anything the
            // caller put on the order.
            order.SymbolSW = instrument.SymbolSW;
            order.OrderSide = SideFor(instrument, order.BuySell);
            var feedback = await _swExchange.PlaceOrder(order);
            // Only a Failed state stops the test; any other state counts as placed.
            if (feedback.TradeState == TradeState.Failed)
            {
                throw new Exception($"{order.GetType().Name} on {instrument.SymbolSW} failed on {_swExchange.IBob.ExchangeName}: {feedback.ErrorMessage}");
            }
        }

        protected async Task OpenTwoOutTheMoneyOrders(string symbolSW)
        {
            await OpenOutTheMoneyLong(symbolSW);
            await OpenOutTheMoneyShort(symbolSW);
            await _logger.Info($"No exceptions when opening out of the money orders on {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
        }

        /// <summary>
        /// A post-only buy of the smallest size at the lowest price the exchange accepts (10% under
        /// the last price where it names no limit).
        /// </summary>
        public virtual async Task OpenOutTheMoneyLong(string symbolSW)
        {
            var instrument = GetAccountInstrument(symbolSW);
            decimal price = await GetLastPrice(symbolSW);
            var order = new SWPlaceLimitOrder
            {
                Price = instrument.RoundPriceStepSizeUp(price * (instrument.BidPriceLimitMultiplierDown ?? 0.9m)),
                Quantity = await GetMinQuantity(instrument, price),
                PostOnly = true,
                TimeInForce = TimeInForce.GoodTillCancel,
            };
            await Place(order, instrument);
        }

        /// <summary>
        /// A post-only sell of the smallest size at the highest price the exchange accepts (10%
        /// over the last price where it names no limit).
        /// </summary>
        protected virtual async Task OpenOutTheMoneyShort(string symbolSW)
        {
            var instrument = GetAccountInstrument(symbolSW);
            decimal price = await GetLastPrice(symbolSW);
            var order = new SWPlaceLimitOrder
            {
                Price = instrument.RoundPriceStepSizeDown(price * (instrument.AskPriceLimitMultiplierUp ?? 1.1m)),
                Quantity = -await GetMinQuantity(instrument, price),
                PostOnly = true,
                TimeInForce = TimeInForce.GoodTillCancel,
            };
            await Place(order, instrument);
        }

        /// <summary>
        /// A market buy of the smallest size.
        /// </summary>
        protected async Task OpenSmallPositionsUsingMarketOrders(string symbolSW)
        {
            var instrument = GetAccountInstrument(symbolSW);
            await Place(new SWPlaceMarketOrder { Quantity = await GetMinQuantity(instrument, await GetLastPrice(symbolSW)) }, instrument);
            await _logger.Info($"No exceptions when opening a small position with a market order on {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
        }

        /// <summary>
        /// An immediate-or-cancel buy of the smallest size at the highest price the exchange
        /// accepts (1% over the last price where it names no limit), so it fills against the book.
        /// </summary>
        protected async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders(string symbolSW)
        {
            var instrument = GetAccountInstrument(symbolSW);
            decimal price = await GetLastPrice(symbolSW);
            var order = new SWPlaceLimitOrder
            {
                Price = instrument.RoundPriceStepSizeDown(price * (instrument.BidPriceLimitMultiplierUp ?? 1.01m)),
                Quantity = await GetMinQuantity(instrument, price),
                TimeInForce = TimeInForce.ImmediateOrCancel,
            };
            await Place(order, instrument);
            await _logger.Info($"No exceptions when opening a small position with an into the money IOC order on {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
        }

        /// <summary>
        /// A Smart TWAP buying five times the smallest size over two minutes.
        /// </summary>
        protected async Task TradeIntoSmallPositionUsingSmartTWAP(string symbolSW)
        {
            var instrument = GetAccountInstrument(symbolSW);
            // For example, a minimum of 0.001 gives a Smart TWAP of 0.005.
            decimal quantity = 5 * await GetMinQuantity(instrument, await GetLastPrice(symbolSW));
            var (instantiated, algo, _) = await _executionAlgoHelper.InstantiateSessionAlgo(ExecutionAlgoName.SmartTWAP, _swExchange.SWExchangeInfo.KeyDTO.UniqueId);
            if (!instantiated || algo == null)
            {
                throw new Exception($"Could not instantiate a Smart TWAP on {_swExchange.IBob.ExchangeName}.");
            }
            var parameters = new SmartTWAPParams
            {
                ApiKeyDTO = _swExchange.SWExchangeInfo.KeyDTO,
                SymbolSW = symbolSW,
                TotalOrderQuantity = quantity,
                OrderSide = SideFor(instrument, BuySell.Buy),
                OverrideEndTimeWithDuration = true,
                DurationInMinutes = 2,
                TotalTimeSpanInSeconds = 120,
                DeviationPercent = 1m,
            };
            var created = await algo.Create(parameters, OrderCreationSource.LocalHost);
            if (!created.Success)
            {
                throw new Exception($"The Smart TWAP on {symbolSW} was not created: {created.ErrorMessage}");
            }
            await algo.Start();
            await _logger.Info($"No exceptions when starting a Smart TWAP into a small position on {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
        }
    }
}

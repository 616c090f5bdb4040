/*
 * Runs a simulated exchange in memory, one instance per site, shared through a static dictionary.
 * The constructor builds one market per configured instrument. Each market has an instrument
 * record, a matching engine and a simulation engine, and it gets seed quotes before its simulation
 * starts. Every public call and every simulation tick works under one semaphore. Calls that change
 * state collect their socket messages as closures in a list, and that list runs only after the
 * semaphore is released. An order passes validation, then a balance check, then matching, and then
 * Settle books each fill into both sides' wallets, positions and fill lists.
 */
using System.Collections.Concurrent;
using MITEVEX.Engine.Exchanges.SimExchange.Matching;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// The simulated exchange itself, one per site in the process, as a real exchange is one server
/// for all its clients. It lists the configured instruments, matches every account's orders in one
/// book per instrument together with the simulated market, keeps balances and positions, and
/// publishes books, trades, prices, candles and order updates on its socket. Calls that change
/// state are serialised; socket messages go out after the change is complete.
/// </summary>
public class SimExchangeServer : IDisposable
{
    /// <summary>
    /// Owner id of the market maker's quotes and of the simulated takers. Book skips fills for this
    /// id, AddOrderUpdate publishes nothing for it, and GetAccount refuses it, so no client can act
    /// as this account.
    /// </summary>
    public const string SimulationAccountId = "SimExchange|Simulation";
    /// <summary>
    /// What a new account finds in every quote and settlement currency the exchange lists.
    /// </summary>
    public const decimal StartingBalance = 100_000m;
    /// <summary>
    /// Number of levels a side in every book message that AddBookUpdates queues, and the default
    /// depth of GetOrderBook.
    /// </summary>
    public const int PublishedBookDepth = 50;

    /// <summary>
    /// Static, so every caller in the process that asks for the same site reaches the same server.
    /// </summary>
    private static readonly ConcurrentDictionary<ExchangeSite, SimExchangeServer> _servers = new();

    /// <summary>
    /// Single permit guarding the markets, the accounts and the instrument repository. Async paths
    /// take it with WaitAsync and Locked takes it with a blocking Wait. It is not reentrant, so
    /// code that holds it must never call Locked or another public method.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Holds the instruments and maps each exchange symbol string to the numeric symbol that keys
    /// _markets; it is saved after every change to the listing.
    /// </summary>
    private readonly InstrumentRepository _instruments = new();
    /// <summary>
    /// Keyed by the numeric symbol that AddMarket assigns.
    /// </summary>
    private readonly Dictionary<int, SimExchangeMarket> _markets = new();
    /// <summary>
    /// Keyed by client account id; GetAccount creates entries on first use.
    /// </summary>
    private readonly Dictionary<string, SimExchangeAccount> _accounts = new();
    /// <summary>
    /// Source of numeric symbols, starting at 1 and increasing by one for each AddMarket; numbers
    /// of delisted instruments are not handed out again.
    /// </summary>
    private int _nextSymbol = 1;

    /// <summary>
    /// Adds every configured market first and saves the repository once. Only then does each market
    /// get its seed quotes and start ticking, so the book already exists when the first tick
    /// arrives. No lock is taken because no other caller can reach the object yet.
    /// </summary>
    public SimExchangeServer(SimExchangeConfig config)
    {
        foreach (var entry in config.SimExchangeInstruments)
        {
            AddMarket(entry.SimulationConfiguration, entry.SimExchangeInstrumentConfiguration, entry.Tradeable);
        }
        _instruments.Save();
        foreach (var market in _markets.Values)
        {
            // The message list is thrown away, so the seed quotes publish nothing; there are no
            // subscribers yet anyway.
            QuoteMarket(market, new List<Action>());
            market.Simulation.Start();
        }
    }

    /// <summary>
    /// The site's exchange, started on first use from the saved configuration or the default
    /// listing.
    /// </summary>
    public static SimExchangeServer ForSite(ExchangeSite site)
    {
        // Builds the server from the configuration file in the settings folder, or from the
        // default listing when there is no saved file.
        return _servers.GetOrAdd(site, _ => new SimExchangeServer(SimExchangePersistence.LoadOrDefault(SimExchangePersistence.GetConfigFilePath(FilePathService.GetSettingsFolder()))));
    }

    public SimExchangeSocket Socket { get; } = new();

    /// <summary>
    /// Raised after the listing or an instrument's rules changed.
    /// </summary>
    public event EventHandler? InstrumentsChanged;

    #region Listing

    public SimExchangeConfig GetConfig()
    {
        // Rebuilds the configuration shape from the repository, so the result reflects metadata
        // edits, tradeable flags and instruments added or delisted since startup.
        return Locked(() => new SimExchangeConfig
        {
            SimExchangeInstruments = _instruments.GetInstruments().Select(i => new SimExchangeInstrument
            {
                SimulationConfiguration = i.Simulation,
                SimExchangeInstrumentConfiguration = i.Configuration,
                Tradeable = i.Tradeable,
            }).ToList()
        });
    }

    public async Task AddInstrument(SimulationConfiguration simulation, SimExchangeInstrumentConfiguration configuration)
    {
        // Checked before taking the lock, so malformed input never waits behind other calls.
        if (string.IsNullOrWhiteSpace(simulation.Symbol) || string.IsNullOrWhiteSpace(configuration.BaseCurrency) || string.IsNullOrWhiteSpace(configuration.QuoteCurrency))
        {
            throw new SimExchangeException("An instrument needs a symbol, a base and a quote currency.");
        }
        var publish = new List<Action>();
        await _lock.WaitAsync();
        try
        {
            // Duplicates are detected by exchange symbol string, the same key that every public
            // call uses.
            if (_instruments.GetInstrumentBySymbolExchange(simulation.Symbol) != null)
            {
                throw new SimExchangeException($"Instrument {simulation.Symbol} is already listed.");
            }
            // Instruments added at runtime are always listed as tradeable.
            var market = AddMarket(simulation, configuration, true);
            _instruments.Save();
            QuoteMarket(market, publish);
            market.Simulation.Start();
        }
        finally
        {
            _lock.Release();
        }
        // Messages go out only after the lock is released, then subscribers hear that the listing
        // changed.
        Publish(publish);
        InstrumentsChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task UpdateInstrumentMetadata(string symbol, SimExchangeInstrumentConfiguration configuration)
    {
        // Replaces the whole configuration, but first copies the three currencies onto the
        // caller's object, so that object is changed as a side effect. Keeping the currencies
        // matters because Reserve, LockedAmount and Book all read them.
        return ChangeInstrument(symbol, instrument =>
        {
            // Currencies decide how trades settle, so they stay as listed.
            configuration.BaseCurrency = instrument.Configuration.BaseCurrency;
            configuration.QuoteCurrency = instrument.Configuration.QuoteCurrency;
            configuration.SettlementCurrency = instrument.Configuration.SettlementCurrency;
            instrument.Configuration = configuration;
        });
    }

    public Task SetInstrumentTradeable(string symbol, bool tradeable) => ChangeInstrument(symbol, instrument => instrument.Tradeable = tradeable);

    /// <summary>
    /// Only sets the flag on the simulation configuration; whatever effect it has comes from the
    /// simulation engine, because this class does not read the flag.
    /// </summary>
    public Task SetTradingHalted(string symbol, bool halted) => ChangeInstrument(symbol, instrument => instrument.Simulation.TradingHalted = halted);

    /// <summary>
    /// Removes the instrument: its resting orders are cancelled and its simulation stops.
    /// </summary>
    public async Task DelistInstrument(string symbol)
    {
        var publish = new List<Action>();
        await _lock.WaitAsync();
        try
        {
            var market = GetMarket(symbol);
            // The simulation stops before the book is emptied. A tick that is already waiting on
            // the lock finds no market afterwards and returns (see SimulationTick).
            market.Simulation.Stop();
            // Works on a copy because each cancel changes the engine's order collection. The
            // collection also holds market maker quotes, and AddOrderUpdate skips publishing for
            // those.
            foreach (var order in market.Engine.CurrentOrders.ToList())
            {
                await market.Engine.CancelOrder(order.Id);
                AddOrderUpdate(publish, order, null);
            }
            _instruments.DeleteInstrument(market.Instrument.Symbol);
            _instruments.Save();
            // Once the market is gone, MarketOf returns null for this symbol. Positions in it then
            // drop out of GetPositions, and its margin and open orders no longer count in
            // LockedAmount. No book message is published for the removed market.
            _markets.Remove(market.Instrument.Symbol);
        }
        finally
        {
            _lock.Release();
        }
        Publish(publish);
        InstrumentsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies the change to the live Instrument object that the market shares, so validation and
    /// quoting see it at once. The repository is then updated and saved. Only the
    /// InstrumentsChanged event is raised; no socket messages are sent.
    /// </summary>
    private async Task ChangeInstrument(string symbol, Action<Instrument> change)
    {
        await _lock.WaitAsync();
        try
        {
            var instrument = GetMarket(symbol).Instrument;
            change(instrument);
            _instruments.UpdateInstrument(instrument);
            _instruments.Save();
        }
        finally
        {
            _lock.Release();
        }
        InstrumentsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Gives the instrument the next numeric symbol and adds it to the repository. It then creates
    /// a matching engine with the simulation's fee provider and seeds that engine's market price
    /// with the configured mid, rounded to the price step. The simulation engine calls
    /// SimulationTick. The caller must save the repository and start the simulation.
    /// </summary>
    private SimExchangeMarket AddMarket(SimulationConfiguration simulation, SimExchangeInstrumentConfiguration configuration, bool tradeable)
    {
        var instrument = new Instrument
        {
            Symbol = _nextSymbol++,
            SymbolExchange = simulation.Symbol,
            Configuration = configuration,
            Simulation = simulation,
            Tradeable = tradeable,
        };
        _instruments.InsertInstrument(instrument);
        var engine = new MatchingEngine(instrument.Symbol, simulation.FeeProvider);
        engine.InitializeMarketPrice(RoundToPriceStep(instrument, (decimal)simulation.MidPrice));
        var market = new SimExchangeMarket(instrument, engine, new SimulationEngine(simulation, SimulationTick));
        _markets[instrument.Symbol] = market;
        return market;
    }

    #endregion

    #region Market data

    public List<SimExchangeInstrumentInfo> GetInstruments()
    {
        // Ordered by numeric symbol, which is the order in which instruments were listed.
        return Locked(() => _markets.Values.OrderBy(m => m.Instrument.Symbol).Select(m =>
        {
            var c = m.Instrument.Configuration;
            return new SimExchangeInstrumentInfo
            {
                Symbol = m.Instrument.SymbolExchange,
                BaseCurrency = c.BaseCurrency,
                QuoteCurrency = c.QuoteCurrency,
                SettlementCurrency = c.SettlementCurrency,
                IsPerpetual = m.Instrument.IsPerpetual,
                Tradeable = m.Instrument.Tradeable,
                MinQuantity = c.MinQuantity,
                MaxQuantityLimit = c.MaxQuantityLimit,
                MaxQuantityMarket = c.MaxQuantityMarket,
                PriceStepSize = c.PriceStepSize,
                QuantityStepSize = m.Instrument.Simulation.StepSize,
                PostOnlySupported = c.PostOnlySupported,
                MarketOrdersSupported = c.MarketOrdersSupported,
                CanDoNativeAmendOrder = c.CanDoNativeAmendOrder,
                CanCancelAdvancedOrder = c.CanCancelAdvancedOrder,
                MarginModeRequired = c.MarginModeRequired,
                ReduceOnlyMarketSupported = c.ReduceOnlyMarketSupported,
                SupportedTimeInForce = c.SupportedTimeInForce.ToList(),
                LastPrice = m.Engine.MarketPrice.Value,
                Volume24h = m.Volume24h(),
            };
        }).ToList());
    }

    public SimExchangeBookMessage GetOrderBook(string symbol, int depth = PublishedBookDepth) => Locked(() => GetMarket(symbol).BookMessage(depth));

    public SimExchangeTickerMessage GetTicker(string symbol) => Locked(() => GetMarket(symbol).Ticker());

    /// <summary>
    /// Both ends are inclusive and compare against a candle's start time only.
    /// </summary>
    public List<SimExchangeCandleMessage> GetCandles(string symbol, DateTime fromUTC, DateTime toUTC) => Locked(() => GetMarket(symbol).Candles.Where(c => c.StartUTC >= fromUTC && c.StartUTC <= toUTC).ToList());

    #endregion

    #region Trading

    public async Task<SimExchangeOrderMessage> PlaceOrder(string accountId, SimExchangeOrderRequest request)
    {
        var publish = new List<Action>();
        SimExchangeOrderMessage reply;
        await _lock.WaitAsync();
        try
        {
            // The market is looked up first, so an unknown symbol fails before an account is
            // created for the caller.
            var market = GetMarket(request.Symbol);
            var account = GetAccount(accountId);
            ValidateOrder(market, account, request);

            // Market orders get price 0 and are forced to immediate-or-cancel, whatever the
            // request says. A given expiry is treated as UTC even if its Kind is unspecified and
            // is stored as whole Unix seconds, the same clock that ExpireOrders compares against.
            var order = new SimExchangeOrder
            {
                Id = OrderId.Next(),
                ClientOrderId = request.ClientOrderId,
                AccountId = accountId,
                Symbol = market.Instrument.Symbol,
                SymbolExchange = market.Instrument.SymbolExchange,
                IsBuy = request.IsBuy,
                OrderType = request.OrderType,
                Price = request.OrderType == OrderType.Market ? new Price(0) : request.Price,
                Quantity = request.Quantity,
                TimeInForce = request.OrderType == OrderType.Market ? TimeInForce.ImmediateOrCancel : request.TimeInForce,
                PostOnly = request.PostOnly,
                ReduceOnly = request.ReduceOnly,
                GoodTillDate = request.ExpiryDateTimeUTC is DateTime expiry ? (int)new DateTimeOffset(DateTime.SpecifyKind(expiry, DateTimeKind.Utc)).ToUnixTimeSeconds() : null,
            };
            // Example for a spot buy of 2 at 100 with a taker rate of 0.001: 2 × 100 × 1.001 =
            // 200.2 of the quote currency is needed. A market order is priced with EstimatePrice.
            // The amount already locked by open orders and positions is taken out by Available.
            decimal required = Reserve(market, account, order, order.Quantity.Value, EstimatePrice(market, order));
            string currency = ReserveCurrency(market, order);
            if (required > Available(account, currency))
            {
                throw new SimExchangeException($"Insufficient available {currency} balance for this order.");
            }

            // Registered before matching so that a resting order can later be found by Settle as a
            // maker. A rejected order stays in the account too, so it still appears in GetOrders.
            account.Orders[order.Id] = order;
            var result = await market.Engine.AddOrder(order);
            // Settle books any immediate fills and returns the order's state with its taker fills
            // and the engine's reject reason.
            reply = Settle(market, result, publish);
        }
        finally
        {
            _lock.Release();
        }
        Publish(publish);
        return reply;
    }

    /// <summary>
    /// A lower quantity at the same price keeps the order's place in the queue; any other change
    /// takes the order out and puts it back, so it can trade at once and queues last.
    /// </summary>
    public async Task<SimExchangeOrderMessage> AmendOrder(string accountId, SimExchangeAmendRequest request)
    {
        var publish = new List<Action>();
        SimExchangeOrderMessage reply;
        await _lock.WaitAsync();
        try
        {
            var account = GetAccount(accountId);
            var order = GetActiveOrder(account, request.OrderId);
            // An active order's market is still listed, because DelistInstrument cancels every
            // order before it removes the market.
            var market = _markets[order.Symbol];
            if (!market.Instrument.Configuration.CanDoNativeAmendOrder)
            {
                throw new SimExchangeException($"{market.Instrument.SymbolExchange} does not support amending orders.");
            }
            decimal newPrice = request.Price ?? order.Price.Value;
            decimal newQuantity = request.Quantity ?? order.Quantity.Value;
            // Example: with 3 filled, an amended quantity of 3 or less is refused, since no open
            // quantity would remain.
            if (newQuantity <= order.FilledQuantity.Value)
            {
                throw new SimExchangeException("The amended quantity must be above the filled quantity.");
            }
            ValidatePrice(market, newPrice);
            ValidateQuantity(market, newQuantity, order.OrderType);

            // Only the increase over what the order already holds needs free balance, because the
            // current hold is already inside LockedAmount. Example, perpetual at leverage 10:
            // quantity 5 with 1 filled at 100 holds 4 × 100 / 10 = 40. Amending to quantity 8 at
            // 100 holds 7 × 100 / 10 = 70, so 30 must be available. A decrease gives a negative
            // extra and always passes.
            decimal extra = Reserve(market, account, order, newQuantity - order.FilledQuantity.Value, newPrice) - Reserve(market, account, order, order.OpenQuantity.Value, order.Price.Value);
            if (extra > Available(account, ReserveCurrency(market, order)))
            {
                throw new SimExchangeException($"Insufficient available {ReserveCurrency(market, order)} balance for this amendment.");
            }

            // Keeps queue priority by reducing the resting order in place by the difference, for
            // example from 10 to 6 by decrementing 4.
            if (newPrice == order.Price.Value && newQuantity < order.Quantity.Value)
            {
                var status = await market.Engine.DecrementOrderQuantity(order.Id, order.Quantity.Value - newQuantity);
                if (status is SimExchangeOrderMatchingResultStatus.OrderNotFound or SimExchangeOrderMatchingResultStatus.InvalidOrder)
                {
                    throw new SimExchangeException($"Order {request.OrderId} could not be amended.");
                }
                AddBookUpdates(publish, market);
                reply = AddOrderUpdate(publish, order, null);
            }
            else if (newPrice == order.Price.Value && newQuantity == order.Quantity.Value)
            {
                // Nothing changes, so the current state is returned and nothing is published.
                reply = SimExchangeOrderMessage.From(order);
            }
            else
            {
                // The same order object, with the same id, is cancelled and re-added at its new
                // price and quantity. It may then match at once, so it goes through Settle like a
                // new order.
                await market.Engine.CancelOrder(order.Id);
                order.Price = newPrice;
                order.Quantity = newQuantity;
                var result = await market.Engine.AddOrder(order);
                reply = Settle(market, result, publish);
            }
        }
        finally
        {
            _lock.Release();
        }
        Publish(publish);
        return reply;
    }

    public async Task<SimExchangeOrderMessage> CancelOrder(string accountId, string orderId)
    {
        var publish = new List<Action>();
        SimExchangeOrderMessage reply;
        await _lock.WaitAsync();
        try
        {
            var account = GetAccount(accountId);
            var order = GetActiveOrder(account, orderId);
            var market = _markets[order.Symbol];
            // Any id that reaches this line belongs to this account; GetActiveOrder refuses ids of
            // other accounts.
            await market.Engine.CancelOrder(order.Id);
            AddBookUpdates(publish, market);
            reply = AddOrderUpdate(publish, order, null);
        }
        finally
        {
            _lock.Release();
        }
        Publish(publish);
        return reply;
    }

    public async Task<SimExchangeLeverageMessage> SetLeverage(string accountId, string symbol, decimal leverage)
    {
        await _lock.WaitAsync();
        try
        {
            var market = GetMarket(symbol);
            if (!market.Instrument.IsPerpetual)
            {
                throw new SimExchangeException($"{symbol} is spot and has no leverage.");
            }
            // Bounds are inclusive: 1 and 100 are accepted.
            if (leverage < 1 || leverage > 100)
            {
                throw new SimExchangeException("Leverage must be between 1 and 100.");
            }
            var account = GetAccount(accountId);
            decimal previous = account.GetLeverage(symbol);
            // Set before the check because LockedAmount reads the stored leverage. Example: a
            // position of 10 at entry 100 holds 100 at leverage 10 but 500 at leverage 2. The old
            // value is restored when the wallet cannot cover the new margin.
            account.Leverage[symbol] = leverage;
            // Lower leverage holds more margin; it must still fit the wallet.
            if (Available(account, market.Instrument.Configuration.SettlementCurrency) < 0)
            {
                account.Leverage[symbol] = previous;
                throw new SimExchangeException("Insufficient available margin for this leverage.");
            }
            account.UpdatedUTC = DateTime.UtcNow;
            return new SimExchangeLeverageMessage { Symbol = symbol, Leverage = leverage };
        }
        finally
        {
            _lock.Release();
        }
    }

    #endregion

    #region Account state

    /// <summary>
    /// The account's orders: every open one and the closed ones of the last day, newest first.
    /// </summary>
    public List<SimExchangeOrderMessage> GetOrders(string accountId)
    {
        return Locked(() =>
        {
            // Active orders always appear; closed ones appear only if they were updated in the
            // last 24 hours.
            var since = DateTime.UtcNow.AddDays(-1);
            return GetAccount(accountId).Orders.Values
                .Where(o => o.IsActive || o.UpdatedUTC >= since)
                .OrderByDescending(o => o.Id.Value)
                .Select(o => SimExchangeOrderMessage.From(o))
                .ToList();
        });
    }

    /// <summary>
    /// Fills are appended in booking order, so reversing them puts the newest first.
    /// </summary>
    public List<SimExchangeFillMessage> GetFills(string accountId) => Locked(() => GetAccount(accountId).Fills.AsEnumerable().Reverse().ToList());

    public List<SimExchangeBalanceMessage> GetBalances(string accountId)
    {
        return Locked(() =>
        {
            var account = GetAccount(accountId);
            // Lists only currencies that already have a wallet entry, in alphabetical order.
            return account.Wallet.Keys.OrderBy(c => c).Select(currency =>
            {
                // Locked is the hold of the account's open orders in this currency plus the margin
                // of its open positions that settle in it.
                decimal locked = LockedAmount(account, currency);
                return new SimExchangeBalanceMessage
                {
                    Currency = currency,
                    Total = account.GetWallet(currency),
                    Locked = locked,
                    Available = account.GetWallet(currency) - locked,
                    UnrealisedPnl = account.Positions.Values
                        .Where(p => p.Quantity != 0 && MarketOf(p.Symbol)?.Instrument.Configuration.SettlementCurrency == currency)
                        .Sum(p => p.Quantity * (MarketOf(p.Symbol)!.MarkPrice() - p.EntryPrice)),
                    UpdatedUTC = account.UpdatedUTC,
                };
            }).ToList();
        });
    }

    /// <summary>
    /// Open positions, plus flat ones that have realised a result, so a closed position reads as
    /// quantity zero rather than vanishing.
    /// </summary>
    public List<SimExchangePositionMessage> GetPositions(string accountId)
    {
        return Locked(() =>
        {
            var account = GetAccount(accountId);
            // Positions of delisted symbols are left out. Flat positions are kept and show
            // quantity 0 with their realised result.
            return account.Positions.Values.Where(p => MarketOf(p.Symbol) != null).Select(p =>
            {
                var market = MarketOf(p.Symbol)!;
                decimal leverage = account.GetLeverage(p.Symbol);
                decimal mark = market.MarkPrice();
                return new SimExchangePositionMessage
                {
                    Symbol = p.Symbol,
                    Quantity = p.Quantity,
                    EntryPrice = p.EntryPrice,
                    MarkPrice = mark,
                    Leverage = leverage,
                    InitialMargin = Math.Abs(p.Quantity) * p.EntryPrice / leverage,
                    UnrealisedPnl = p.Quantity * (mark - p.EntryPrice),
                    RealisedPnl = p.RealisedPnl,
                    LiquidationPrice = p.Quantity == 0 ? null : p.EntryPrice * (1 - Math.Sign(p.Quantity) / leverage),
                    SettlementCurrency = market.Instrument.Configuration.SettlementCurrency,
                    UpdatedUTC = p.UpdatedUTC,
                };
            }).ToList();
        });
    }

    #endregion

    #region Rules

    /// <summary>
    /// Checks run in this order: tradeable, rules for the order type, quantity limits, then
    /// reduce-only. The first failure throws, and only market and limit orders get past the type
    /// check.
    /// </summary>
    private void ValidateOrder(SimExchangeMarket market, SimExchangeAccount account, SimExchangeOrderRequest request)
    {
        var c = market.Instrument.Configuration;
        if (!market.Instrument.Tradeable)
        {
            throw new SimExchangeException($"{market.Instrument.SymbolExchange} is not tradeable.");
        }
        if (request.OrderType == OrderType.Market)
        {
            if (!c.MarketOrdersSupported)
            {
                throw new SimExchangeException($"{market.Instrument.SymbolExchange} does not take market orders.");
            }
        }
        else if (request.OrderType == OrderType.Limit)
        {
            ValidatePrice(market, request.Price);
            if (!c.SupportedTimeInForce.Contains(request.TimeInForce))
            {
                throw new SimExchangeException($"Time in force {request.TimeInForce} is not supported on {market.Instrument.SymbolExchange}.");
            }
            if (request.PostOnly && !c.PostOnlySupported)
            {
                throw new SimExchangeException($"{market.Instrument.SymbolExchange} does not take post-only orders.");
            }
            // A good-till-date order needs an expiry later than the current time; one equal to now
            // is refused.
            if (request.TimeInForce == TimeInForce.GoodTillDate && (request.ExpiryDateTimeUTC == null || request.ExpiryDateTimeUTC <= DateTime.UtcNow))
            {
                throw new SimExchangeException("A good-till-date order needs an expiry in the future.");
            }
        }
        else
        {
            throw new SimExchangeException($"Order type {request.OrderType} is not supported.");
        }
        ValidateQuantity(market, request.Quantity, request.OrderType);
        if (request.ReduceOnly)
        {
            if (!market.Instrument.IsPerpetual || (request.OrderType == OrderType.Market && !c.ReduceOnlyMarketSupported))
            {
                throw new SimExchangeException($"Reduce-only is not supported for this order on {market.Instrument.SymbolExchange}.");
            }
            // Positions are keyed by exchange symbol string, and a symbol with no position counts
            // as flat.
            decimal position = account.Positions.TryGetValue(market.Instrument.SymbolExchange, out var p) ? p.Quantity : 0;
            // The order must be on the opposite side of the position and must not exceed it.
            // Example: long 3 accepts a sell of up to 3 and refuses any buy or a sell of 4.
            if (position == 0 || (position > 0) == request.IsBuy || request.Quantity > Math.Abs(position))
            {
                throw new SimExchangeException("A reduce-only order must reduce the position.");
            }
        }
    }

    private static void ValidatePrice(SimExchangeMarket market, decimal price)
    {
        decimal step = market.Instrument.Configuration.PriceStepSize;
        // A step of 0 or less accepts any positive price. Example with a step of 0.05: 100.05
        // passes and 100.03 is refused.
        if (price <= 0 || (step > 0 && price % step != 0))
        {
            throw new SimExchangeException($"Price {price} is not a positive multiple of the price step {step}.");
        }
    }

    private static void ValidateQuantity(SimExchangeMarket market, decimal quantity, OrderType orderType)
    {
        var c = market.Instrument.Configuration;
        // A maximum of 0 or less means no upper limit; the minimum always applies.
        decimal max = orderType == OrderType.Market ? c.MaxQuantityMarket : c.MaxQuantityLimit;
        if (quantity < c.MinQuantity || (max > 0 && quantity > max))
        {
            throw new SimExchangeException($"Quantity {quantity} is outside {c.MinQuantity} to {max}.");
        }
    }

    private static string ReserveCurrency(SimExchangeMarket market, SimExchangeOrder order)
    {
        var c = market.Instrument.Configuration;
        // Perpetuals hold margin in the settlement currency. A spot buy holds quote currency and a
        // spot sell holds the base it will deliver.
        if (market.Instrument.IsPerpetual)
        {
            return c.SettlementCurrency;
        }
        return order.IsBuy ? c.QuoteCurrency : c.BaseCurrency;
    }

    /// <summary>
    /// What an order of quantity at price holds back in its reserve currency: the cost plus taker
    /// fee for a spot buy, the quantity for a spot sell, and initial margin for a perpetual.
    /// Reduce-only orders hold nothing.
    /// </summary>
    private static decimal Reserve(SimExchangeMarket market, SimExchangeAccount account, SimExchangeOrder order, decimal quantity, decimal price)
    {
        if (order.ReduceOnly)
        {
            return 0;
        }
        if (market.Instrument.IsPerpetual)
        {
            // Margin on a perpetual is its notional divided by the account's leverage for the
            // symbol, with no fee added. Example: 4 at 100 and leverage 5 holds 80.
            return quantity * price / account.GetLeverage(market.Instrument.SymbolExchange);
        }
        // A spot buy always adds the taker rate for the order's fee id, even if the order may end
        // up resting as a maker.
        return order.IsBuy ? quantity * price * (1 + market.Instrument.Simulation.FeeProvider.GetFee(order.FeeId).TakerRate) : quantity;
    }

    /// <summary>
    /// The price a market order is expected to trade at: the worst level it would reach, or the
    /// last price when the book cannot fill it.
    /// </summary>
    private static decimal EstimatePrice(SimExchangeMarket market, SimExchangeOrder order)
    {
        if (order.OrderType != OrderType.Market)
        {
            return order.Price.Value;
        }
        // Walks the opposite side's levels in the order the book returns them. The price stays the
        // last price only if that side is empty. Otherwise it is the price of the level where the
        // quantity runs out, or of the last level if the book is too thin.
        var levels = order.IsBuy ? market.Engine.OrderBook.GetAsks(int.MaxValue) : market.Engine.OrderBook.GetBids(int.MaxValue);
        decimal remaining = order.Quantity.Value;
        decimal worst = market.Engine.MarketPrice.Value;
        foreach (var (price, quantity) in levels)
        {
            worst = price.Value;
            remaining -= quantity.Value;
            if (remaining <= 0)
            {
                break;
            }
        }
        // Example for a buy of 5 against asks of 100×2, 101×2 and 102×10 with a last price of 99:
        // the remaining quantity falls to 3, then 1, then -9, so the estimate is max(102, 99) =
        // 102. For a sell, the level price is used without comparing it to the last price.
        return order.IsBuy ? Math.Max(worst, market.Engine.MarketPrice.Value) : worst;
    }

    private decimal LockedAmount(SimExchangeAccount account, string currency)
    {
        decimal locked = 0;
        foreach (var order in account.ActiveOrders)
        {
            // Orders of delisted markets are skipped. Each active order adds the hold Reserve
            // gives for its open quantity at its own price.
            if (_markets.TryGetValue(order.Symbol, out var market) && ReserveCurrency(market, order) == currency)
            {
                locked += Reserve(market, account, order, order.OpenQuantity.Value, order.Price.Value);
            }
        }
        foreach (var position in account.Positions.Values.Where(p => p.Quantity != 0))
        {
            var market = MarketOf(position.Symbol);
            if (market != null && market.Instrument.Configuration.SettlementCurrency == currency)
            {
                // Margin of each open position in this settlement currency, at entry price and
                // current leverage; flat positions add nothing.
                locked += Math.Abs(position.Quantity) * position.EntryPrice / account.GetLeverage(position.Symbol);
            }
        }
        return locked;
    }

    /// <summary>
    /// Can go negative, for example after leverage is lowered elsewhere or after losses; the
    /// callers compare it to a required amount.
    /// </summary>
    private decimal Available(SimExchangeAccount account, string currency) => account.GetWallet(currency) - LockedAmount(account, currency);

    #endregion

    #region Settlement

    /// <summary>
    /// Books the trades of one matching result on both sides' accounts, records them in the market,
    /// and queues the socket messages. Returns the incoming order as its owner sees it.
    /// </summary>
    private SimExchangeOrderMessage Settle(SimExchangeMarket market, SimExchangeOrderMatchingResult result, List<Action> publish)
    {
        // Maker fills are grouped by maker order, so a maker hit several times by one incoming
        // order gets a single update that carries all of its fills.
        var makerUpdates = new Dictionary<OrderId, List<SimExchangeFillMessage>>();
        var takerFills = new List<SimExchangeFillMessage>();
        foreach (var fill in result.Fills)
        {
            // For each fill the taker is booked first, then the maker. Sides owned by the
            // simulation account or by unknown accounts return null and are left out of the
            // messages.
            var takerFill = Book(market, fill, fill.Taker, fill.TakerFee, false);
            if (takerFill != null)
            {
                takerFills.Add(takerFill);
            }
            var makerFill = Book(market, fill, fill.Maker, fill.MakerFee, true);
            if (makerFill != null)
            {
                if (!makerUpdates.TryGetValue(fill.Maker.Id, out var fills))
                {
                    makerUpdates[fill.Maker.Id] = fills = new();
                }
                fills.Add(makerFill);
            }
            // Every fill is recorded in the market. Its trade message and the current last candle
            // are queued, so each fill queues one trade and one candle message.
            var trade = market.RecordTrade(fill);
            publish.Add(() => Socket.Publish(SimExchangeSocketTopicInternal.trades, market.Instrument.SymbolExchange, trade));
            var candle = market.Candles[^1];
            publish.Add(() => Socket.Publish(SimExchangeSocketTopicInternal.candles, market.Instrument.SymbolExchange, candle));
        }
        // One book, best-bid-and-offer and price update follows all the fills, not one per fill.
        AddBookUpdates(publish, market);
        foreach (var (orderId, fills) in makerUpdates)
        {
            // Finds the maker's owner through the first fill of that maker order, then its order
            // record. Makers that belong to the simulation account are never in _accounts and get
            // no update.
            if (_accounts.TryGetValue(result.Fills.First(f => f.Maker.Id == orderId).Maker.AccountId, out var makerAccount) && makerAccount.Orders.TryGetValue(orderId, out var makerOrder))
            {
                AddOrderUpdate(publish, makerOrder, fills);
            }
        }
        // The incoming order's update is queued last and carries the engine's error as the reject
        // reason.
        return AddOrderUpdate(publish, result.Order, takerFills, result.Error);
    }

    private SimExchangeFillMessage? Book(SimExchangeMarket market, SimExchangeFill fill, SimExchangeOrder side, decimal fee, bool isMaker)
    {
        // Fills of the market maker and of simulated takers move no balances.
        if (side.AccountId == SimulationAccountId || !_accounts.TryGetValue(side.AccountId, out var account))
        {
            return null;
        }
        var c = market.Instrument.Configuration;
        decimal quantity = fill.Quantity.Value;
        decimal price = fill.Price.Value;
        string feeCurrency;
        if (market.Instrument.IsPerpetual)
        {
            if (!account.Positions.TryGetValue(market.Instrument.SymbolExchange, out var position))
            {
                account.Positions[market.Instrument.SymbolExchange] = position = new SimExchangePosition { Symbol = market.Instrument.SymbolExchange };
            }
            // Apply takes a signed quantity (positive for a buy) and returns the realised result.
            // Only that result minus the fee touches the wallet, because the notional of a
            // perpetual is never exchanged.
            decimal realised = position.Apply(side.IsBuy ? quantity : -quantity, price);
            feeCurrency = c.SettlementCurrency;
            account.AddToWallet(feeCurrency, realised - fee);
        }
        else
        {
            feeCurrency = c.QuoteCurrency;
            account.AddToWallet(c.BaseCurrency, side.IsBuy ? quantity : -quantity);
            // Example for a spot buy of 2 at 100 with a fee of 0.2: the base rises by 2 and the
            // quote falls by 200.2. A sell moves the opposite way, and the fee is still taken in
            // quote currency.
            account.AddToWallet(c.QuoteCurrency, (side.IsBuy ? -quantity : quantity) * price - fee);
        }
        account.UpdatedUTC = fill.ExecutedUTC;
        var message = new SimExchangeFillMessage
        {
            TradeId = $"{fill.TradeId}{(isMaker ? "M" : "T")}",
            OrderId = side.Id.ToString(),
            ClientOrderId = side.ClientOrderId,
            Symbol = market.Instrument.SymbolExchange,
            IsBuy = side.IsBuy,
            Price = price,
            Quantity = quantity,
            Fee = fee,
            FeeCurrency = feeCurrency,
            IsMaker = isMaker,
            ExecutedUTC = fill.ExecutedUTC,
        };
        account.Fills.Add(message);
        return message;
    }

    private SimExchangeOrderMessage AddOrderUpdate(List<Action> publish, SimExchangeOrder order, List<SimExchangeFillMessage>? fills, string? rejectReason = null)
    {
        // The message is a snapshot of the order as it is now, so later changes do not alter what
        // gets published.
        var message = SimExchangeOrderMessage.From(order, rejectReason);
        if (fills != null)
        {
            message.Fills = fills;
        }
        if (order.AccountId != SimulationAccountId)
        {
            // Published on the orders topic under the owner's account id, so only that account's
            // subscribers receive it.
            publish.Add(() => Socket.Publish(SimExchangeSocketTopicInternal.orders, order.AccountId, message));
        }
        return message;
    }

    private void AddBookUpdates(List<Action> publish, SimExchangeMarket market)
    {
        string symbol = market.Instrument.SymbolExchange;
        // Book and ticker are read at the time of the call, inside the lock, so the message shows
        // the state at that moment even though it is sent later.
        var book = market.BookMessage(PublishedBookDepth);
        var ticker = market.Ticker();
        publish.Add(() =>
        {
            Socket.Publish(SimExchangeSocketTopicInternal.book, symbol, book);
            // The same ticker goes out on both the best-bid-and-offer and the price topics.
            Socket.Publish(SimExchangeSocketTopicInternal.bbo, symbol, ticker);
            Socket.Publish(SimExchangeSocketTopicInternal.price, symbol, ticker);
        });
    }

    /// <summary>
    /// Runs the queued sends in the order they were added. It is always called after the lock is
    /// released.
    /// </summary>
    private void Publish(List<Action> publish)
    {
        foreach (var action in publish)
        {
            action();
        }
    }

    #endregion

    #region Simulation

    /// <summary>
    /// Called by a market's simulation engine. Under the lock it expires due orders, moves the mid,
    /// replaces the market maker's quotes, and then sends random market orders that trade against
    /// the book, including against resting client orders.
    /// </summary>
    private async Task SimulationTick(SimulationEngine simulation)
    {
        var publish = new List<Action>();
        await _lock.WaitAsync();
        try
        {
            // Returns quietly when the market has been delisted since the tick was scheduled.
            var market = _markets.Values.FirstOrDefault(m => m.Simulation == simulation);
            if (market == null)
            {
                return;
            }
            ExpireOrders(market, publish);
            simulation.NextMidPrice();
            QuoteMarket(market, publish);
            int takers = simulation.NextTakerCount();
            for (int i = 0; i < takers; i++)
            {
                var taker = new SimExchangeOrder
                {
                    Id = OrderId.Next(),
                    AccountId = SimulationAccountId,
                    Symbol = market.Instrument.Symbol,
                    SymbolExchange = market.Instrument.SymbolExchange,
                    IsBuy = simulation.Random.Next(2) == 0,
                    OrderType = OrderType.Market,
                    Quantity = Math.Min(simulation.NextTradeSize(), Math.Max(market.Instrument.Configuration.MaxQuantityMarket, simulation.Configuration.StepSize)),
                    TimeInForce = TimeInForce.ImmediateOrCancel,
                };
                var result = await market.Engine.AddOrder(taker);
                // The simulated taker's own side is not booked; only makers that belong to client
                // accounts receive balance changes and order updates.
                Settle(market, result, publish);
            }
        }
        finally
        {
            _lock.Release();
        }
        Publish(publish);
    }

    /// <summary>
    /// Replaces the simulated market maker's quotes: BookDepth levels a side around the mid,
    /// PriceLevelDistance apart, growing in size away from the mid.
    /// </summary>
    private void QuoteMarket(SimExchangeMarket market, List<Action> publish)
    {
        var simulation = market.Simulation;
        foreach (var order in market.SimulationQuotes)
        {
            // Waits synchronously because this runs both under the lock and in the constructor,
            // which cannot await.
            market.Engine.CancelOrder(order.Id).GetAwaiter().GetResult();
        }
        market.SimulationQuotes.Clear();
        decimal mid = simulation.MidPrice;
        // The distance is a fraction of the mid, with a floor of 0.00001. The fallback step of
        // 0.01 is used only to move a crossing quote away from the other side.
        decimal distance = (decimal)Math.Max(simulation.Configuration.PriceLevelDistance, 0.00001d);
        decimal step = market.Instrument.Configuration.PriceStepSize > 0 ? market.Instrument.Configuration.PriceStepSize : 0.01m;
        // At least one level is quoted, even when BookDepth is zero or negative.
        for (int level = 1; level <= Math.Max(1, simulation.Configuration.BookDepth); level++)
        {
            // Sizes grow with distance. Example: a mean trade size of 0.5 gives 1.0 at level 1 and
            // 2.0 at level 3, before rounding to the quantity step.
            decimal size = simulation.RoundToStep((decimal)simulation.Configuration.MeanTradeSize * (1 + level));
            foreach (bool isBuy in new[] { true, false })
            {
                // Example with a mid of 100 and a distance of 0.001: level 2 bids at 99.8 and asks
                // at 100.2, each then rounded to the price step.
                decimal price = RoundToPriceStep(market.Instrument, mid * (1 + (isBuy ? -1 : 1) * distance * level));
                // Quotes never cross the other side, so the market maker does not trade with the
                // accounts' resting orders on its own.
                var opposite = isBuy ? market.Engine.OrderBook.BestAsk : market.Engine.OrderBook.BestBid;
                // Example: a bid computed at 100.1 against a best ask of 100.0 with a step of 0.05
                // moves down to 99.95.
                if (opposite is Price best && (isBuy ? price >= best.Value : price <= best.Value))
                {
                    price = isBuy ? best.Value - step : best.Value + step;
                }
                // Levels whose price falls to zero or below, which can happen with a wide
                // distance, are skipped.
                if (price <= 0)
                {
                    continue;
                }
                var quote = new SimExchangeOrder
                {
                    Id = OrderId.Next(),
                    AccountId = SimulationAccountId,
                    Symbol = market.Instrument.Symbol,
                    SymbolExchange = market.Instrument.SymbolExchange,
                    IsBuy = isBuy,
                    Price = price,
                    Quantity = size,
                    PostOnly = true,
                };
                var result = market.Engine.AddOrder(quote).GetAwaiter().GetResult();
                // Only accepted quotes are tracked, so the next requote cancels exactly the orders
                // that actually rest.
                if (!result.Rejected)
                {
                    market.SimulationQuotes.Add(quote);
                }
            }
        }
        AddBookUpdates(publish, market);
    }

    private void ExpireOrders(SimExchangeMarket market, List<Action> publish)
    {
        // Whole Unix seconds, the same unit in which PlaceOrder stores expiries.
        int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var expiring = market.Engine.GoodTillDateOrders.Where(kv => kv.Key <= now).SelectMany(kv => kv.Value).ToList();
        if (expiring.Count == 0)
        {
            return;
        }
        // The order objects are collected before CancelExpiredOrder removes them from the book,
        // since afterwards they can no longer be looked up there to report them.
        var orders = expiring.Select(id => market.Engine.OrderBook.TryGetOrder(id, out var order) ? order : null).Where(o => o != null).ToList();
        market.Engine.CancelExpiredOrder(now);
        foreach (var order in orders)
        {
            AddOrderUpdate(publish, order!, null);
        }
        // Only reached when something expired, so quiet ticks add no extra book message here.
        AddBookUpdates(publish, market);
    }

    #endregion

    private SimExchangeMarket GetMarket(string symbol)
    {
        return MarketOf(symbol) ?? throw new SimExchangeException($"Unknown symbol {symbol}.");
    }

    private SimExchangeMarket? MarketOf(string symbol)
    {
        var instrument = _instruments.GetInstrumentBySymbolExchange(symbol);
        // Maps the public exchange symbol string to the numeric key through the repository. It
        // returns null for unknown and delisted symbols.
        return instrument != null && _markets.TryGetValue(instrument.Symbol, out var market) ? market : null;
    }

    private SimExchangeAccount GetAccount(string accountId)
    {
        // Empty ids and the simulation account's id are refused, so no client can trade as the
        // market maker.
        if (string.IsNullOrEmpty(accountId) || accountId == SimulationAccountId)
        {
            throw new SimExchangeException("An account is needed for this request.");
        }
        if (!_accounts.TryGetValue(accountId, out var account))
        {
            account = new SimExchangeAccount(accountId);
            // A new account gets the starting balance in each distinct quote currency of spot
            // markets and settlement currency of perpetuals listed at that moment. It gets no base
            // currencies, and currencies listed later are not added to it.
            foreach (var currency in _markets.Values.Select(m => m.Instrument.IsPerpetual ? m.Instrument.Configuration.SettlementCurrency : m.Instrument.Configuration.QuoteCurrency).Distinct())
            {
                account.Wallet[currency] = StartingBalance;
            }
            _accounts[accountId] = account;
        }
        return account;
    }

    private static SimExchangeOrder GetActiveOrder(SimExchangeAccount account, string orderId)
    {
        // Refuses ids that do not parse, orders of other accounts and orders that are no longer
        // active.
        if (!OrderId.TryParse(orderId, out var id) || !account.Orders.TryGetValue(id, out var order) || !order.IsActive)
        {
            throw new SimExchangeException($"Order {orderId} is not an open order of this account.");
        }
        return order;
    }

    private static decimal RoundToPriceStep(Instrument instrument, decimal price)
    {
        decimal step = instrument.Configuration.PriceStepSize;
        // Rounds to the nearest step, with halves going away from zero. Example with a step of
        // 0.05: 100.037 becomes 2000.74 steps, then 2001 steps, then 100.05. A step of 0 or less
        // leaves the price unchanged.
        return step > 0 ? Math.Round(price / step, MidpointRounding.AwayFromZero) * step : price;
    }

    private T Locked<T>(Func<T> read)
    {
        // Blocks the calling thread until the lock is free, which is why it cannot be used by code
        // that already holds the lock.
        _lock.Wait();
        try
        {
            return read();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Stops every market's simulation and closes the socket; the server stays in the site
    /// dictionary.
    /// </summary>
    public void Dispose()
    {
        foreach (var market in _markets.Values)
        {
            market.Simulation.Dispose();
        }
        Socket.Dispose();
    }
}

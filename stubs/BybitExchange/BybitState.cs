// Stand-in for Bybit's exchange state (its v5 API is served by BybitExchangeApp.cs): the listed
// instruments, each symbol's order book with a market maker's resting quotes, and the accounts
// with their keys, wallets, orders, executions, positions, leverage and position modes. Orders
// match by price and time; fills move the wallets, open and close positions and publish the book,
// trades, tickers and the account's updates. Funding is settled when a caller asks
// (SettleFunding) and kept as the symbol's history. All of it is kept in memory under one lock.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BybitExchange;

/// <summary>
/// Each public mutator takes the lock, records what moved in a Changes, and raises Changed only
/// after releasing it, so handlers see a finished step. Unlike the real exchange, nothing here
/// liquidates a position when its margin runs out, so losses can drive a wallet below zero.
/// </summary>
public sealed class BybitState
{
    public const string MarketMaker = "market-maker";
    /// <summary>
    /// These two rates apply to every category and every account. Real Bybit fee rates vary by
    /// product and by the account's VIP tier.
    /// </summary>
    public const decimal TakerFee = 0.00055m;
    public const decimal MakerFee = 0.0002m;

    private readonly object _lock = new();
    private long _sequence;

    public sealed record Instrument(string Category, string Symbol, string BaseCoin, string QuoteCoin, string SettleCoin, decimal TickSize, decimal QtyStep, decimal MinQty, decimal MaxQty, decimal ReferencePrice)
    {
        public bool IsSpot => Category == "spot";
        public bool IsInverse => Category == "inverse";
        public string Key => Category + "|" + Symbol;
    }

    public sealed class Order
    {
        public string OrderId { get; } = Guid.NewGuid().ToString();
        public string OrderLinkId { get; init; } = "";
        public required string Owner { get; init; }
        public required Instrument Instrument { get; init; }
        public required string Side { get; init; }
        public required string OrderType { get; init; }
        public decimal Price { get; set; }
        public decimal Qty { get; set; }
        public decimal CumExecQty { get; set; }
        public decimal CumExecValue { get; set; }
        public decimal CumExecFee { get; set; }
        public string TimeInForce { get; init; } = "GTC";
        public int PositionIdx { get; init; }
        public bool ReduceOnly { get; init; }
        public string Status { get; set; } = "New";
        public long CreatedTime { get; init; }
        public long UpdatedTime { get; set; }
        public long Sequence { get; set; }
        /// <summary>A spot market buy is sized in the quote coin, as the exchange takes it.</summary>
        public bool QuoteSized { get; init; }
        public bool IsBuy => Side == "Buy";
        public decimal Leaves => QuoteSized ? 0 : Qty - CumExecQty;
        public bool IsOpen => Status is "New" or "PartiallyFilled";
        public decimal AvgPrice => CumExecQty == 0 ? 0 : Instrument.IsInverse ? CumExecQty / CumExecValue : CumExecValue / CumExecQty;
    }

    public sealed record Execution(string ExecId, string OrderId, string OrderLinkId, Instrument Instrument, string Side, decimal Price, decimal Qty, decimal Fee, bool IsMaker, long Time);

    public sealed class Position
    {
        public required Instrument Instrument { get; init; }
        public int PositionIdx { get; init; }
        /// <summary>Signed: long positive, short negative. Inverse sizes are USD contracts.</summary>
        public decimal Size { get; set; }
        public decimal AvgPrice { get; set; }
        public decimal CumRealisedPnl { get; set; }
        public decimal AddedMargin { get; set; }
        public long UpdatedTime { get; set; }
    }

    public sealed class ApiKey
    {
        public required string Key { get; init; }
        public required string Secret { get; init; }
        public required Account Account { get; init; }
        public string Note { get; init; } = "";
        public DateTime CreatedAt { get; init; }
        public DateTime ExpiredAt { get; init; }
    }

    public sealed class Account
    {
        public required string Uid { get; init; }
        public required string Username { get; init; }
        public Dictionary<string, decimal> Unified { get; } = new();
        public Dictionary<string, decimal> Fund { get; } = new();
        /// <summary>The contract (inverse derivatives) wallet, which only a unified 1.0 account keeps.</summary>
        public Dictionary<string, decimal> Contract { get; } = new();
        /// <summary>5 is a unified 2.0 account, 3 a unified 1.0 one (with its contract wallet).</summary>
        public int UnifiedMarginStatus { get; set; } = 5;
        public List<Order> Orders { get; } = [];
        public List<Execution> Executions { get; } = [];
        public Dictionary<(string, int), Position> Positions { get; } = new();
        public Dictionary<string, decimal> Leverage { get; } = new();
        public Dictionary<string, int> TradeMode { get; } = new();
        public HashSet<string> HedgeMode { get; } = [];
        public List<Account> SubMembers { get; } = [];
        /// <summary>The unified account's margin mode: REGULAR_MARGIN (cross), ISOLATED_MARGIN or PORTFOLIO_MARGIN.</summary>
        public string MarginMode { get; set; } = "REGULAR_MARGIN";
    }

    public sealed class Book
    {
        public SortedDictionary<decimal, List<Order>> Bids { get; } = new(Comparer<decimal>.Create((a, b) => b.CompareTo(a)));
        public SortedDictionary<decimal, List<Order>> Asks { get; } = new();
        public List<(string TradeId, string Side, decimal Price, decimal Qty, long Time)> Trades { get; } = [];
        public long UpdateId { get; set; }
    }

    /// <summary>
    /// What changed, for the socket: the symbols whose book or trades moved and the accounts whose
    /// orders, executions, positions or wallets changed.
    /// </summary>
    public sealed class Changes
    {
        public HashSet<Instrument> Books { get; } = [];
        public List<(Instrument Instrument, (string TradeId, string Side, decimal Price, decimal Qty, long Time) Trade)> Trades { get; } = [];
        public Dictionary<Account, List<Order>> Orders { get; } = new();
        public Dictionary<Account, List<Execution>> Executions { get; } = new();
        public Dictionary<Account, HashSet<Position>> Positions { get; } = new();
        public HashSet<Account> Wallets { get; } = [];

        public void Order(Account account, Order order)
        {
            if (!Orders.TryGetValue(account, out var list)) Orders[account] = list = [];
            if (!list.Contains(order)) list.Add(order);
        }
    }

    public event Action<Changes>? Changed;

    /// <summary>
    /// Only these five instruments exist, with fixed tick, step and size limits. Real Bybit lists
    /// many more instruments and adds or delists them over time.
    /// </summary>
    public List<Instrument> Instruments { get; } =
    [
        new("spot", "BTCUSDT", "BTC", "USDT", "USDT", 0.01m, 0.000001m, 0.000048m, 71m, 60000m),
        new("spot", "ETHUSDT", "ETH", "USDT", "USDT", 0.01m, 0.00001m, 0.00062m, 1229m, 3000m),
        new("linear", "BTCUSDT", "BTC", "USDT", "USDT", 0.1m, 0.001m, 0.001m, 100m, 60000m),
        new("linear", "ETHUSDT", "ETH", "USDT", "USDT", 0.01m, 0.01m, 0.01m, 1000m, 3000m),
        new("inverse", "BTCUSD", "BTC", "USD", "BTC", 0.5m, 1m, 1m, 1_000_000m, 60000m),
    ];

    private readonly Dictionary<string, Book> _books = new();
    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, ApiKey> _keys = new();
    private readonly Dictionary<string, Account> _orderOwners = new();

    public BybitState()
    {
        foreach (var instrument in Instruments)
        {
            _books[instrument.Key] = new Book();
            SeedMarketMaker(instrument);
        }
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Ten resting levels a side, ten ticks apart, around the instrument's reference price.
    /// </summary>
    private void SeedMarketMaker(Instrument instrument)
    {
        var book = _books[instrument.Key];
        decimal step = instrument.TickSize * 100;
        // The seeded quotes are never replenished: once takers consume a level it stays gone until
        // a caller rests new orders. On the real exchange, other traders keep the book refilled.
        decimal size = instrument.IsInverse ? 10_000 : instrument.QtyStep * 1000;
        for (int level = 1; level <= 10; level++)
        {
            Rest(book, NewMarketMakerOrder(instrument, "Buy", instrument.ReferencePrice - step * level, size));
            Rest(book, NewMarketMakerOrder(instrument, "Sell", instrument.ReferencePrice + step * level, size));
        }
    }

    private Order NewMarketMakerOrder(Instrument instrument, string side, decimal price, decimal qty)
        => new() { Owner = MarketMaker, Instrument = instrument, Side = side, OrderType = "Limit", Price = price, Qty = qty, CreatedTime = Now, UpdatedTime = Now, Sequence = ++_sequence };

    private static void Rest(Book book, Order order)
    {
        var side = order.IsBuy ? book.Bids : book.Asks;
        if (!side.TryGetValue(order.Price, out var level)) side[order.Price] = level = [];
        level.Add(order);
        book.UpdateId++;
    }

    private static void Unrest(Book book, Order order)
    {
        var side = order.IsBuy ? book.Bids : book.Asks;
        if (side.TryGetValue(order.Price, out var level) && level.Remove(order) && level.Count == 0)
        {
            side.Remove(order.Price);
        }
        book.UpdateId++;
    }

    #region Accounts and keys

    /// <summary>
    /// A unified (2.0) account with 100,000 USDT and 1 BTC in its unified wallet and 1,000 USDT in
    /// its funding wallet, and a key for it that expires after the given days.
    /// </summary>
    public ApiKey AddAccount(string username, int keyDays = 90, string? key = null, string? secret = null)
    {
        lock (_lock)
        {
            var account = new Account { Uid = (100_000 + _accounts.Count + 1).ToString(CultureInfo.InvariantCulture), Username = username };
            account.Unified["USDT"] = 100_000m;
            account.Unified["BTC"] = 1m;
            account.Fund["USDT"] = 1_000m;
            _accounts[account.Uid] = account;
            var apiKey = new ApiKey
            {
                Key = key ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(9)),
                Secret = secret ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(18)),
                Account = account,
                Note = username,
                CreatedAt = DateTime.UtcNow,
                ExpiredAt = DateTime.UtcNow.AddDays(keyDays),
            };
            _keys[apiKey.Key] = apiKey;
            return apiKey;
        }
    }

    public ApiKey? FindKey(string key)
    {
        lock (_lock) return _keys.GetValueOrDefault(key);
    }

    public static string Sign(string secret, string message)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(message))).ToLowerInvariant();

    public Account? FindAccount(string uid)
    {
        lock (_lock) return _accounts.GetValueOrDefault(uid);
    }

    #endregion

    #region Reads

    public T Read<T>(Func<T> read)
    {
        lock (_lock) return read();
    }

    public Instrument? FindInstrument(string category, string symbol) => Instruments.FirstOrDefault(i => i.Category == category && i.Symbol == symbol);

    public Book GetBook(Instrument instrument) => _books[instrument.Key];

    public decimal? BestBid(Instrument instrument) => GetBook(instrument).Bids.Keys.Cast<decimal?>().FirstOrDefault();
    public decimal? BestAsk(Instrument instrument) => GetBook(instrument).Asks.Keys.Cast<decimal?>().FirstOrDefault();

    /// <summary>
    /// The mark here is the mid of this stub's own book, or its last trade, or the listing's fixed
    /// reference price, tried in that order. Bybit instead derives the mark price from an index of
    /// external spot prices. For example, with a best bid of 59990 and a best ask of 60010, this
    /// gives 60000.
    /// </summary>
    public decimal MarkPrice(Instrument instrument)
    {
        var (bid, ask) = (BestBid(instrument), BestAsk(instrument));
        if (bid != null && ask != null) return (bid.Value + ask.Value) / 2;
        return GetBook(instrument).Trades.LastOrDefault().Price is var last && last != 0 ? last : instrument.ReferencePrice;
    }

    public decimal OpenInterest(Instrument instrument) => _accounts.Values.SelectMany(a => a.Positions.Values).Where(p => p.Instrument == instrument).Sum(p => Math.Abs(p.Size));

    public decimal Leverage(Account account, Instrument instrument) => account.Leverage.GetValueOrDefault(instrument.Key, 10m);

    /// <summary>
    /// Margin and PnL are computed here but never compared against a maintenance level. The real
    /// exchange liquidates a position whose margin falls to its maintenance margin.
    /// </summary>
    public decimal UnrealisedPnl(Position position)
    {
        var mark = MarkPrice(position.Instrument);
        if (position.Size == 0) return 0;
        return position.Instrument.IsInverse
            ? position.Size * (1 / position.AvgPrice - 1 / mark)
            : position.Size * (mark - position.AvgPrice);
    }

    public decimal PositionValue(Position position) => position.Instrument.IsInverse
        ? (position.AvgPrice == 0 ? 0 : Math.Abs(position.Size) / position.AvgPrice)
        : Math.Abs(position.Size) * position.AvgPrice;

    public decimal PositionIM(Account account, Position position) => PositionValue(position) / Leverage(account, position.Instrument) + position.AddedMargin;

    /// <summary>
    /// What the account's open orders hold back in a coin: a spot buy its quote, a spot sell its
    /// base, a derivative order its initial margin in the settle coin.
    /// </summary>
    public decimal Locked(Account account, string coin)
    {
        decimal locked = 0;
        foreach (var order in account.Orders.Where(o => o.IsOpen))
        {
            var instrument = order.Instrument;
            if (instrument.IsSpot)
            {
                if (order.IsBuy && instrument.QuoteCoin == coin) locked += order.Leaves * order.Price;
                if (!order.IsBuy && instrument.BaseCoin == coin) locked += order.Leaves;
            }
            else if (instrument.SettleCoin == coin && !order.ReduceOnly)
            {
                locked += (instrument.IsInverse ? order.Leaves / order.Price : order.Leaves * order.Price) / Leverage(account, instrument);
            }
        }
        foreach (var position in account.Positions.Values.Where(p => p.Size != 0 && p.Instrument.SettleCoin == coin))
        {
            locked += PositionIM(account, position);
        }
        return locked;
    }

    public decimal Available(Account account, string coin) => account.Unified.GetValueOrDefault(coin) - Locked(account, coin);

    #endregion

    #region Trading

    public sealed class TradingException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    public sealed record PlaceRequest(string Category, string Symbol, string Side, string OrderType, decimal Qty, decimal? Price, string? TimeInForce, string? OrderLinkId, int PositionIdx, bool ReduceOnly);

    public Order PlaceOrder(Account account, PlaceRequest request)
    {
        Changes changes = new();
        Order order;
        lock (_lock)
        {
            var instrument = FindInstrument(request.Category, request.Symbol) ?? throw new TradingException(10001, "params error: symbol invalid");
            bool quoteSized = instrument.IsSpot && request.OrderType == "Market" && request.Side == "Buy";
            if (quoteSized ? request.Qty <= 0 : request.Qty < instrument.MinQty || request.Qty > instrument.MaxQty || request.Qty % instrument.QtyStep != 0)
                throw new TradingException(10001, "Qty invalid");
            if (request.OrderType == "Limit" && (request.Price is not > 0 || request.Price.Value % instrument.TickSize != 0))
                throw new TradingException(10001, "Price invalid");
            if (!string.IsNullOrEmpty(request.OrderLinkId) && account.Orders.Any(o => o.OrderLinkId == request.OrderLinkId))
                throw new TradingException(10001, "OrderLinkedID is duplicate");
            if (!instrument.IsSpot && (request.PositionIdx == 0) == account.HedgeMode.Contains(instrument.Key))
                throw new TradingException(10001, "position idx not match position mode");

            bool isBuy = request.Side == "Buy";
            decimal referencePrice = request.Price ?? (isBuy ? BestAsk(instrument) : BestBid(instrument)) ?? instrument.ReferencePrice;
            CheckFunds(account, instrument, isBuy, quoteSized ? request.Qty / referencePrice : request.Qty, referencePrice, request.ReduceOnly);

            order = new Order
            {
                Owner = account.Uid,
                Instrument = instrument,
                Side = request.Side,
                OrderType = request.OrderType,
                Price = request.OrderType == "Limit" ? request.Price!.Value : 0,
                Qty = request.Qty,
                QuoteSized = quoteSized,
                TimeInForce = request.OrderType == "Market" ? "IOC" : request.TimeInForce ?? "GTC",
                OrderLinkId = request.OrderLinkId ?? "",
                PositionIdx = request.PositionIdx,
                ReduceOnly = request.ReduceOnly,
                CreatedTime = Now,
                UpdatedTime = Now,
                Sequence = ++_sequence,
            };
            account.Orders.Add(order);
            _orderOwners[order.OrderId] = account;
            Match(order, changes);
            changes.Order(account, order);
        }
        Changed?.Invoke(changes);
        return order;
    }

    private void CheckFunds(Account account, Instrument instrument, bool isBuy, decimal qty, decimal price, bool reduceOnly)
    {
        if (instrument.IsSpot)
        {
            var (coin, needed) = isBuy ? (instrument.QuoteCoin, qty * price) : (instrument.BaseCoin, qty);
            if (Available(account, coin) < needed) throw new TradingException(170131, "Insufficient balance.");
        }
        else if (!reduceOnly)
        {
            decimal margin = (instrument.IsInverse ? qty / price : qty * price) / Leverage(account, instrument);
            if (Available(account, instrument.SettleCoin) < margin) throw new TradingException(110007, "ab not enough for new order");
        }
    }

    /// <summary>
    /// Takes liquidity from the other side while the price crosses, then rests, cancels or
    /// rejects the rest as the time in force says.
    /// </summary>
    private void Match(Order taker, Changes changes)
    {
        var book = GetBook(taker.Instrument);
        var opposite = taker.IsBuy ? book.Asks : book.Bids;
        bool Crosses(decimal price) => taker.OrderType == "Market" || (taker.IsBuy ? price <= taker.Price : price >= taker.Price);

        if (taker.TimeInForce == "PostOnly" && opposite.Count > 0 && Crosses(opposite.Keys.First()))
        {
            taker.Status = "Cancelled";
            return;
        }
        if (taker.TimeInForce == "FOK" && opposite.Where(l => Crosses(l.Key)).Sum(l => l.Value.Sum(o => o.Leaves)) < taker.Qty)
        {
            taker.Status = "Cancelled";
            return;
        }
        while (opposite.Count > 0 && Crosses(opposite.Keys.First()))
        {
            var level = opposite.First();
            var maker = level.Value[0];
            decimal wanted = taker.QuoteSized
                ? Math.Floor((taker.Qty - taker.CumExecValue) / level.Key / taker.Instrument.QtyStep) * taker.Instrument.QtyStep
                : taker.Leaves;
            decimal qty = Math.Min(wanted, maker.Leaves);
            if (qty <= 0) break;
            Fill(maker, level.Key, qty, true, changes);
            Fill(taker, level.Key, qty, false, changes);
            if (maker.Leaves == 0) Unrest(book, maker);
            var trade = (Guid.NewGuid().ToString(), taker.Side, level.Key, qty, Now);
            book.Trades.Add(trade);
            changes.Trades.Add((taker.Instrument, trade));
            changes.Books.Add(taker.Instrument);
        }
        if (taker.QuoteSized)
        {
            taker.Status = taker.CumExecQty > 0 ? "Filled" : "Cancelled";
        }
        else if (taker.Leaves > 0)
        {
            if (taker.OrderType == "Market" || taker.TimeInForce is "IOC" or "FOK")
            {
                taker.Status = CancelledStatus(taker);
            }
            else
            {
                Rest(book, taker);
                changes.Books.Add(taker.Instrument);
            }
        }
    }

    private void Fill(Order order, decimal price, decimal qty, bool isMaker, Changes changes)
    {
        var instrument = order.Instrument;
        decimal value = instrument.IsInverse ? qty / price : qty * price;
        decimal fee = value * (isMaker ? MakerFee : TakerFee);
        order.CumExecQty += qty;
        order.CumExecValue += value;
        order.CumExecFee += fee;
        order.Status = order.Leaves == 0 && !order.QuoteSized ? "Filled" : "PartiallyFilled";
        order.UpdatedTime = Now;
        if (order.Owner == MarketMaker)
        {
            return;
        }
        var account = _orderOwners[order.OrderId];
        var execution = new Execution(Guid.NewGuid().ToString(), order.OrderId, order.OrderLinkId, instrument, order.Side, price, qty, fee, isMaker, Now);
        account.Executions.Add(execution);
        if (!changes.Executions.TryGetValue(account, out var executions)) changes.Executions[account] = executions = [];
        executions.Add(execution);
        changes.Order(account, order);
        changes.Wallets.Add(account);

        if (instrument.IsSpot)
        {
            decimal sign = order.IsBuy ? 1 : -1;
            Credit(account, instrument.BaseCoin, sign * qty);
            Credit(account, instrument.QuoteCoin, -sign * value - fee);
            return;
        }
        Credit(account, instrument.SettleCoin, -fee);
        var key = (instrument.Key, order.PositionIdx);
        if (!account.Positions.TryGetValue(key, out var position))
        {
            account.Positions[key] = position = new Position { Instrument = instrument, PositionIdx = order.PositionIdx };
        }
        decimal signed = order.IsBuy ? qty : -qty;
        if (position.Size == 0 || Math.Sign(position.Size) == Math.Sign(signed))
        {
            // Opening or adding: the entry price is the size-weighted average.
            decimal newSize = position.Size + signed;
            position.AvgPrice = instrument.IsInverse
                ? newSize / (position.Size / NonZero(position.AvgPrice) + signed / price)
                : (position.Size * position.AvgPrice + signed * price) / newSize;
            position.Size = newSize;
        }
        else
        {
            // Reducing: the closed part realises its PnL; a flip opens the rest at this price.
            decimal closed = Math.Min(Math.Abs(signed), Math.Abs(position.Size)) * Math.Sign(position.Size);
            decimal pnl = instrument.IsInverse ? closed * (1 / position.AvgPrice - 1 / price) : closed * (price - position.AvgPrice);
            Credit(account, instrument.SettleCoin, pnl);
            position.CumRealisedPnl += pnl;
            position.Size += signed;
            if (position.Size == 0) position.AddedMargin = 0;
            if (Math.Sign(position.Size) == Math.Sign(signed)) position.AvgPrice = price;
        }
        position.CumRealisedPnl -= fee;
        position.UpdatedTime = Now;
        if (!changes.Positions.TryGetValue(account, out var positions)) changes.Positions[account] = positions = [];
        positions.Add(position);
    }

    /// <summary>
    /// A spot order cancelled after part of it filled says so; a derivative one is Cancelled.
    /// </summary>
    private static string CancelledStatus(Order order) => order.CumExecQty > 0 && order.Instrument.IsSpot ? "PartiallyFilledCanceled" : "Cancelled";

    private static decimal NonZero(decimal price) => price == 0 ? 1 : price;

    private static void Credit(Account account, string coin, decimal amount) => account.Unified[coin] = account.Unified.GetValueOrDefault(coin) + amount;

    public Order? FindOrder(Account account, string? orderId, string? orderLinkId)
        => account.Orders.FirstOrDefault(o => (!string.IsNullOrEmpty(orderId) && o.OrderId == orderId) || (!string.IsNullOrEmpty(orderLinkId) && o.OrderLinkId == orderLinkId));

    public Order CancelOrder(Account account, string category, string? orderId, string? orderLinkId)
    {
        Changes changes = new();
        Order order;
        lock (_lock)
        {
            order = FindOrder(account, orderId, orderLinkId) is { IsOpen: true } found && found.Instrument.Category == category
                ? found
                : throw new TradingException(110001, "order not exists or too late to cancel");
            Cancel(account, order, changes);
        }
        Changed?.Invoke(changes);
        return order;
    }

    private void Cancel(Account account, Order order, Changes changes)
    {
        Unrest(GetBook(order.Instrument), order);
        order.Status = CancelledStatus(order);
        order.UpdatedTime = Now;
        changes.Order(account, order);
        changes.Books.Add(order.Instrument);
        changes.Wallets.Add(account);
    }

    public List<Order> CancelAll(Account account, string category, string? symbol, string? settleCoin)
    {
        Changes changes = new();
        List<Order> cancelled;
        lock (_lock)
        {
            cancelled = account.Orders.Where(o => o.IsOpen && o.Instrument.Category == category
                && (symbol == null || o.Instrument.Symbol == symbol) && (settleCoin == null || o.Instrument.SettleCoin == settleCoin)).ToList();
            cancelled.ForEach(o => Cancel(account, o, changes));
        }
        Changed?.Invoke(changes);
        return cancelled;
    }

    /// <summary>
    /// A new price loses the order its place in the queue and may match at once; the quantity
    /// cannot go below what already filled.
    /// </summary>
    public Order AmendOrder(Account account, string category, string? orderId, string? orderLinkId, decimal? qty, decimal? price)
    {
        Changes changes = new();
        Order order;
        lock (_lock)
        {
            order = FindOrder(account, orderId, orderLinkId) is { IsOpen: true } found && found.Instrument.Category == category
                ? found
                : throw new TradingException(110001, "order not exists or too late to replace");
            if (qty != null && (qty <= order.CumExecQty || qty % order.Instrument.QtyStep != 0)) throw new TradingException(10001, "Qty invalid");
            if (price != null && (price <= 0 || price % order.Instrument.TickSize != 0)) throw new TradingException(10001, "Price invalid");
            var book = GetBook(order.Instrument);
            Unrest(book, order);
            if (qty != null) order.Qty = qty.Value;
            if (price != null) order.Price = price.Value;
            order.Sequence = ++_sequence;
            order.UpdatedTime = Now;
            Match(order, changes);
            changes.Order(account, order);
            changes.Books.Add(order.Instrument);
        }
        Changed?.Invoke(changes);
        return order;
    }

    #endregion

    #region Positions and wallets

    public void SetLeverage(Account account, Instrument instrument, decimal leverage)
    {
        lock (_lock)
        {
            if (leverage < 1 || leverage > 100) throw new TradingException(10001, "leverage invalid");
            if (Leverage(account, instrument) == leverage) throw new TradingException(110043, "leverage not modified");
            account.Leverage[instrument.Key] = leverage;
        }
        var changes = new Changes();
        changes.Wallets.Add(account);
        foreach (var position in account.Positions.Values.Where(p => p.Instrument == instrument))
        {
            if (!changes.Positions.TryGetValue(account, out var set)) changes.Positions[account] = set = [];
            set.Add(position);
        }
        Changed?.Invoke(changes);
    }

    public void SetTradeMode(Account account, Instrument instrument, int tradeMode, decimal? leverage)
    {
        lock (_lock)
        {
            account.TradeMode[instrument.Key] = tradeMode;
            if (leverage != null) account.Leverage[instrument.Key] = leverage.Value;
        }
    }

    /// <summary>
    /// Mode 3 is hedge, 0 one-way; it changes only while the symbols have no position or order.
    /// </summary>
    public void SetPositionMode(Account account, IEnumerable<Instrument> instruments, int mode)
    {
        lock (_lock)
        {
            var list = instruments.ToList();
            if (list.Count == 0) throw new TradingException(10001, "params error: symbol or coin");
            if (list.Any(i => account.Positions.Values.Any(p => p.Instrument == i && p.Size != 0) || account.Orders.Any(o => o.IsOpen && o.Instrument == i)))
                throw new TradingException(110025, "Position mode is not modified or position exists");
            foreach (var instrument in list)
            {
                if (mode == 3) account.HedgeMode.Add(instrument.Key);
                else account.HedgeMode.Remove(instrument.Key);
            }
        }
    }

    public void AddMargin(Account account, Instrument instrument, int positionIdx, decimal margin)
    {
        lock (_lock)
        {
            if (!account.Positions.TryGetValue((instrument.Key, positionIdx), out var position) || position.Size == 0)
                throw new TradingException(110009, "position not exists");
            if (margin > 0 && Available(account, instrument.SettleCoin) < margin) throw new TradingException(110012, "Insufficient available balance");
            position.AddedMargin += margin;
            position.UpdatedTime = Now;
        }
    }

    public const long FundingInterval = 28_800_000;
    private readonly Dictionary<string, List<(long Time, decimal Rate)>> _funding = new();

    /// <summary>
    /// The rate the next settlement pays: 0.01% interest plus the premium of the mark over the
    /// listing's reference (index) price, the premium held within 0.75%.
    /// </summary>
    public decimal FundingRate(Instrument instrument)
        => Math.Round(0.0001m + Math.Clamp((MarkPrice(instrument) - instrument.ReferencePrice) / instrument.ReferencePrice, -0.0075m, 0.0075m), 8);

    /// <summary>
    /// Settles funding on a perpetual at the last interval boundary: each position pays (long,
    /// with a positive rate) or takes its value times the rate in the settle coin, and the rate
    /// joins the symbol's funding history. This stand-in settles only when it is asked to.
    /// </summary>
    public (long Time, decimal Rate) SettleFunding(Instrument instrument)
    {
        var changes = new Changes();
        (long Time, decimal Rate) settled;
        lock (_lock)
        {
            settled = (Now / FundingInterval * FundingInterval, FundingRate(instrument));
            foreach (var account in _accounts.Values)
            {
                foreach (var position in account.Positions.Values.Where(p => p.Instrument == instrument && p.Size != 0))
                {
                    // The value used here comes from PositionValue, which uses the position's
                    // entry price. Bybit computes funding on the position value at the mark price
                    // instead. For example, a long of 1 BTC entered at 60000 with a rate of 0.0001
                    // pays 6 USDT here, whatever the mark is.
                    decimal payment = Math.Sign(position.Size) * PositionValue(position) * settled.Rate;
                    account.Unified[instrument.SettleCoin] = account.Unified.GetValueOrDefault(instrument.SettleCoin) - payment;
                    position.CumRealisedPnl -= payment;
                    changes.Wallets.Add(account);
                }
            }
            if (!_funding.TryGetValue(instrument.Key, out var history)) _funding[instrument.Key] = history = [];
            history.RemoveAll(f => f.Time == settled.Time);
            history.Add(settled);
        }
        Changed?.Invoke(changes);
        return settled;
    }

    /// <summary>
    /// The settled rates of a symbol between two times, newest first.
    /// </summary>
    public List<(long Time, decimal Rate)> FundingHistory(Instrument instrument, long start, long end)
    {
        lock (_lock)
        {
            return _funding.GetValueOrDefault(instrument.Key, []).Where(f => f.Time >= start && f.Time <= end).OrderByDescending(f => f.Time).ToList();
        }
    }

    /// <summary>
    /// Moves a coin between the unified, funding and (unified 1.0) contract wallets of one member or of two.
    /// </summary>
    public void Transfer(Account from, string fromType, Account to, string toType, string coin, decimal amount)
    {
        lock (_lock)
        {
            var source = Wallet(from, fromType);
            var target = Wallet(to, toType);
            decimal available = fromType == "UNIFIED" ? Available(from, coin) : source.GetValueOrDefault(coin);
            if (amount <= 0 || available < amount) throw new TradingException(131212, "Insufficient balance");
            source[coin] = source.GetValueOrDefault(coin) - amount;
            target[coin] = target.GetValueOrDefault(coin) + amount;
        }
        var changes = new Changes();
        changes.Wallets.Add(from);
        changes.Wallets.Add(to);
        Changed?.Invoke(changes);
    }

    public static bool HasWallet(Account account, string accountType) => accountType is "UNIFIED" or "FUND" || accountType == "CONTRACT" && account.UnifiedMarginStatus < 5;

    public static Dictionary<string, decimal> Wallet(Account account, string accountType) => !HasWallet(account, accountType) ? throw new TradingException(10001, "accountType invalid") : accountType switch
    {
        "UNIFIED" => account.Unified,
        "FUND" => account.Fund,
        _ => account.Contract,
    };

    #endregion
}

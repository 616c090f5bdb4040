// Stand-in for the Bybit exchange, which MITEVEX.Engine's Bybit adapter calls (its v5 REST API and
// its public and private streams). The real exchange can't be reached, so this one keeps its own
// market and accounts (BybitState.cs) and answers the calls the adapter makes: server time,
// instruments, tickers, order book, recent trades, klines and the funding history it settles; the key's record,
// account info, wallets, transfers, orders (create, amend, cancel, cancel all, open, history),
// executions, positions, leverage, margin and position mode; and the orderbook, publicTrade,
// tickers and kline topics, and the authenticated wallet, position, order and execution topics.
// Signed calls are checked as Bybit checks them: HMAC-SHA256 of timestamp, key, recv window and
// the query or body, within the recv window, by a key that has not expired. It listens on
// 127.0.0.1 only; its port comes from --port or BYBIT_EXCHANGE_PORT, and 0 (the default) takes a
// free one. --key KEY:SECRET adds an account with that key.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Account = BybitExchange.BybitState.Account;
using Instrument = BybitExchange.BybitState.Instrument;
using Order = BybitExchange.BybitState.Order;
using TradingException = BybitExchange.BybitState.TradingException;

namespace BybitExchange;

public static class BybitExchangeApp
{
    private static readonly JsonSerializerOptions _json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration["port"] ?? builder.Configuration["BYBIT_EXCHANGE_PORT"] ?? "0";
        builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(port)}");
        builder.Services.AddSingleton<BybitState>();
        builder.Services.AddSingleton<BybitStreams>();

        var app = builder.Build();
        var state = app.Services.GetRequiredService<BybitState>();
        var streams = app.Services.GetRequiredService<BybitStreams>();
        if (builder.Configuration["key"] is { } key && key.Split(':') is [var id, var secret])
        {
            state.AddAccount("stand-in", key: id, secret: secret);
        }
        app.Lifetime.ApplicationStarted.Register(() => app.Logger.LogInformation("Bybit stand-in listening on {Address}", string.Join(", ", app.Urls)));

        app.UseWebSockets();
        app.Map("/v5/public/{category}", (HttpContext context, string category) => streams.Serve(context, category));
        app.Map("/v5/private", (HttpContext context) => streams.Serve(context, null));

        MapMarket(app, state);
        MapAccount(app, state);
        MapTrading(app, state);
        return app;
    }

    #region Replies

    private static IResult Reply(object? result) => Results.Text(JsonSerializer.Serialize(new { retCode = 0, retMsg = "OK", result = result ?? new { }, retExtInfo = new { }, time = BybitState.Now }, _json), "application/json");

    private static IResult Error(int code, string message) => Results.Text(JsonSerializer.Serialize(new { retCode = code, retMsg = message, result = new { }, retExtInfo = new { }, time = BybitState.Now }, _json), "application/json");

    public static string S(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Every list is whole in one reply and nextPageCursor is always empty. Bybit pages long lists
    /// through that cursor, and these handlers ignore any cursor or page limit the caller sends.
    /// </summary>
    public static object List(string category, IEnumerable<object> list) => new { category, list, nextPageCursor = "" };

    #endregion

    #region Requests

    /// <summary>
    /// A signed call's parameters (the query, or the JSON body) once its signature, timestamp and
    /// key are good; otherwise the error to answer.
    /// </summary>
    private sealed class SignedRequest
    {
        public required BybitState.ApiKey Key { get; init; }
        public required Dictionary<string, string> Parameters { get; init; }
        public Account Account => Key.Account;
        public string? this[string name] => Parameters.GetValueOrDefault(name) is { Length: > 0 } value ? value : null;
        public string Require(string name) => this[name] ?? throw new TradingException(10001, $"params error: {name} is required");
        public decimal? Decimal(string name) => this[name] is { } value ? decimal.Parse(value, CultureInfo.InvariantCulture) : null;
    }

    private static async Task<(SignedRequest? Request, IResult? Error)> Authenticate(HttpContext context, BybitState state)
    {
        var headers = context.Request.Headers;
        string key = headers["X-BAPI-API-KEY"].ToString();
        string timestamp = headers["X-BAPI-TIMESTAMP"].ToString();
        string recvWindow = headers["X-BAPI-RECV-WINDOW"].ToString() is { Length: > 0 } window ? window : "5000";
        string signature = headers["X-BAPI-SIGN"].ToString();
        string payload;
        Dictionary<string, string> parameters;
        if (HttpMethods.IsPost(context.Request.Method))
        {
            payload = await new StreamReader(context.Request.Body).ReadToEndAsync();
            parameters = string.IsNullOrEmpty(payload) ? new() : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(payload)!
                .ToDictionary(p => p.Key, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText());
        }
        else
        {
            payload = context.Request.QueryString.Value?.TrimStart('?') ?? "";
            parameters = context.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        }

        var apiKey = state.FindKey(key);
        if (apiKey == null) return (null, Error(10003, "API key is invalid."));
        if (apiKey.ExpiredAt < DateTime.UtcNow) return (null, Error(33004, "Your api key has expired."));
        // Bybit accepts a timestamp from the recv window before server time up to one second after
        // it. This check is symmetric, so a timestamp up to a full recv window in the future also
        // passes here.
        if (!long.TryParse(timestamp, out var time) || Math.Abs(BybitState.Now - time) > long.Parse(recvWindow))
            return (null, Error(10002, "invalid request, please check your server timestamp or recv_window param"));
        if (!string.Equals(BybitState.Sign(apiKey.Secret, timestamp + key + recvWindow + payload), signature, StringComparison.OrdinalIgnoreCase))
            return (null, Error(10004, "error sign! origin_string[" + timestamp + key + recvWindow + payload + "]"));
        return (new SignedRequest { Key = apiKey, Parameters = parameters }, null);
    }

    private static void MapSigned(WebApplication app, string method, string path, BybitState state, Func<SignedRequest, object?> handle)
    {
        app.MapMethods(path, [method], async (HttpContext context) =>
        {
            var (request, error) = await Authenticate(context, state);
            if (error != null) return error;
            try
            {
                return Reply(handle(request!));
            }
            catch (TradingException ex)
            {
                return Error(ex.Code, ex.Message);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                return Error(10001, "params error: " + ex.Message);
            }
        });
    }

    #endregion

    #region Market

    private static void MapMarket(WebApplication app, BybitState state)
    {
        app.MapGet("/v5/market/time", () => Reply(new { timeSecond = (BybitState.Now / 1000).ToString(), timeNano = (BybitState.Now * 1_000_000).ToString() }));

        app.MapGet("/v5/market/instruments-info", (string category, string? symbol) =>
            Reply(List(category, state.Instruments.Where(i => i.Category == category && (symbol == null || i.Symbol == symbol)).Select(InstrumentJson))));

        app.MapGet("/v5/market/tickers", (string category, string? symbol) =>
            Reply(List(category, state.Read(() => state.Instruments.Where(i => i.Category == category && (symbol == null || i.Symbol == symbol)).Select(i => TickerJson(state, i)).ToList()))));

        app.MapGet("/v5/market/orderbook", (string category, string symbol, int? limit) =>
            state.FindInstrument(category, symbol) is { } instrument ? Reply(state.Read(() => BookJson(state, instrument, limit ?? 25))) : Error(10001, "params error: symbol invalid"));

        app.MapGet("/v5/market/recent-trade", (string category, string symbol, int? limit) =>
            state.FindInstrument(category, symbol) is { } instrument
                ? Reply(List(category, state.Read(() => state.GetBook(instrument).Trades.AsEnumerable().Reverse().Take(limit ?? 60)
                    .Select(t => (object)new { execId = t.TradeId, symbol, price = S(t.Price), size = S(t.Qty), side = t.Side, time = t.Time.ToString(), isBlockTrade = false }).ToList())))
                : Error(10001, "params error: symbol invalid"));

        app.MapGet("/v5/market/kline", (string? category, string symbol, string interval, long? start, long? end, int? limit) =>
            state.FindInstrument(category ?? "linear", symbol) is { } instrument
                ? Reply(new { category = instrument.Category, symbol, list = state.Read(() => Klines(state, instrument, interval, start ?? 0, end ?? long.MaxValue)).AsEnumerable().Reverse().Take(limit ?? 200).Select(KlineRow) })
                : Error(10001, "params error: symbol invalid"));

        // The rates this stand-in has settled (BybitState.SettleFunding), newest first.
        app.MapGet("/v5/market/funding/history", (string category, string symbol, long? startTime, long? endTime, int? limit) =>
            state.FindInstrument(category, symbol) is { IsSpot: false } instrument
                ? Reply(List(category, state.FundingHistory(instrument, startTime ?? 0, endTime ?? long.MaxValue).Take(limit ?? 200)
                    .Select(f => (object)new { symbol, fundingRate = S(f.Rate), fundingRateTimestamp = f.Time.ToString() })))
                : Error(10001, "params error: symbol invalid"));
    }

    public static object InstrumentJson(Instrument i) => i.IsSpot
        ? new
        {
            symbol = i.Symbol, baseCoin = i.BaseCoin, quoteCoin = i.QuoteCoin, status = "Trading",
            lotSizeFilter = new { basePrecision = S(i.QtyStep), minOrderQty = S(i.MinQty), maxOrderQty = S(i.MaxQty) },
            priceFilter = new { tickSize = S(i.TickSize) },
        }
        : new
        {
            symbol = i.Symbol, contractType = i.IsInverse ? "InversePerpetual" : "LinearPerpetual", status = "Trading", baseCoin = i.BaseCoin, quoteCoin = i.QuoteCoin,
            settleCoin = i.SettleCoin, deliveryTime = "0", fundingInterval = 480,
            leverageFilter = new { minLeverage = "1", maxLeverage = "100.00", leverageStep = "0.01" },
            priceFilter = new { tickSize = S(i.TickSize) },
            lotSizeFilter = new { qtyStep = S(i.QtyStep), minOrderQty = S(i.MinQty), maxOrderQty = S(i.MaxQty), maxMktOrderQty = S(i.MaxQty) },
        };

    /// <summary>
    /// The best levels, the last trade and the day's trades; derivatives add mark, index, open
    /// interest and the funding rate.
    /// </summary>
    public static object TickerJson(BybitState state, Instrument i)
    {
        var book = state.GetBook(i);
        var day = book.Trades.Where(t => t.Time >= BybitState.Now - 86_400_000).ToList();
        decimal mark = state.MarkPrice(i);
        decimal last = book.Trades.Count > 0 ? book.Trades[^1].Price : mark;
        decimal? Top(SortedDictionary<decimal, List<Order>> side, bool size) => side.Count == 0 ? null : size ? side.First().Value.Sum(o => o.Leaves) : side.First().Key;
        var ticker = new Dictionary<string, string?>
        {
            ["symbol"] = i.Symbol,
            ["lastPrice"] = S(last),
            ["bid1Price"] = Top(book.Bids, false) is { } bid ? S(bid) : null,
            ["bid1Size"] = Top(book.Bids, true) is { } bidSize ? S(bidSize) : null,
            ["ask1Price"] = Top(book.Asks, false) is { } ask ? S(ask) : null,
            ["ask1Size"] = Top(book.Asks, true) is { } askSize ? S(askSize) : null,
            ["highPrice24h"] = S(day.Count > 0 ? day.Max(t => t.Price) : last),
            ["lowPrice24h"] = S(day.Count > 0 ? day.Min(t => t.Price) : last),
            ["prevPrice24h"] = S(day.Count > 0 ? day[0].Price : last),
            ["price24hPcnt"] = S(day.Count > 0 ? Math.Round(last / day[0].Price - 1, 6) : 0),
            ["volume24h"] = S(day.Sum(t => t.Qty)),
            ["turnover24h"] = S(day.Sum(t => i.IsInverse ? t.Qty / t.Price : t.Qty * t.Price)),
        };
        if (!i.IsSpot)
        {
            ticker["markPrice"] = S(mark);
            // The index price is the mark price here. On Bybit the index is a separate price that
            // the mark is derived from.
            ticker["indexPrice"] = S(mark);
            ticker["openInterest"] = S(state.OpenInterest(i));
            ticker["fundingRate"] = S(state.FundingRate(i));
            ticker["nextFundingTime"] = (BybitState.Now / BybitState.FundingInterval * BybitState.FundingInterval + BybitState.FundingInterval).ToString();
        }
        return ticker;
    }

    public static object BookJson(BybitState state, Instrument i, int depth)
    {
        var book = state.GetBook(i);
        IEnumerable<string[]> Levels(SortedDictionary<decimal, List<Order>> side) => side.Take(depth).Select(l => new[] { S(l.Key), S(l.Value.Sum(o => o.Leaves)) });
        return new { s = i.Symbol, b = Levels(book.Bids), a = Levels(book.Asks), ts = BybitState.Now, u = book.UpdateId, seq = book.UpdateId };
    }

    private static long IntervalMilliseconds(string interval) => interval switch
    {
        "D" => 86_400_000,
        "W" => 604_800_000,
        "M" => 2_592_000_000,
        _ => long.Parse(interval) * 60_000,
    };

    /// <summary>
    /// Candles made from the symbol's own trades, oldest first.
    /// </summary>
    public static List<(long Start, decimal Open, decimal High, decimal Low, decimal Close, decimal Volume)> Klines(BybitState state, Instrument i, string interval, long start, long end)
    {
        long length = IntervalMilliseconds(interval);
        // Candles come only from intervals that hold at least one trade here, so intervals with no
        // trades are missing from the list. Bybit returns a candle for every interval in the
        // range.
        return state.GetBook(i).Trades
            .GroupBy(t => t.Time / length * length)
            .Where(g => g.Key >= start / length * length && g.Key <= end)
            .Select(g => (g.Key, g.First().Price, g.Max(t => t.Price), g.Min(t => t.Price), g.Last().Price, g.Sum(t => t.Qty)))
            .ToList();
    }

    private static string[] KlineRow((long Start, decimal Open, decimal High, decimal Low, decimal Close, decimal Volume) k)
        => [k.Start.ToString(), S(k.Open), S(k.High), S(k.Low), S(k.Close), S(k.Volume), S(k.Volume * k.Close)];

    #endregion

    #region Account

    private static void MapAccount(WebApplication app, BybitState state)
    {
        MapSigned(app, "GET", "/v5/user/query-api", state, r => new
        {
            id = r.Key.Key.GetHashCode().ToString(), note = r.Key.Note, apiKey = r.Key.Key, readOnly = 0, secret = "",
            permissions = new { ContractTrade = new[] { "Order", "Position" }, Spot = new[] { "SpotTrade" }, Wallet = new[] { "AccountTransfer", "SubMemberTransfer" } },
            unified = 0, uta = 1, userID = long.Parse(r.Account.Uid), isMaster = true, parentUid = "0",
            expiredAt = r.Key.ExpiredAt.ToString("yyyy-MM-ddTHH:mm:ssZ"), createdAt = r.Key.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        });

        MapSigned(app, "GET", "/v5/account/info", state, r => new { unifiedMarginStatus = r.Account.UnifiedMarginStatus, marginMode = r.Account.MarginMode, isMasterTrader = false, spotHedgingStatus = "OFF", updatedTime = BybitState.Now.ToString() });

        MapSigned(app, "GET", "/v5/account/wallet-balance", state, r => r.Require("accountType") switch
        {
            "UNIFIED" => new { list = new[] { state.Read(() => WalletJson(state, r.Account)) } },
            // A unified 1.0 account's contract wallet: its coins, with no positions held against them here.
            "CONTRACT" when r.Account.UnifiedMarginStatus < 5 => new { list = new[] { (object)state.Read(() => new
            {
                accountType = "CONTRACT",
                coin = r.Account.Contract.Select(c => new { coin = c.Key, walletBalance = S(c.Value), equity = S(c.Value), availableToWithdraw = S(c.Value) }).ToList(),
            }) } },
            _ => throw new TradingException(10001, "accountType only support UNIFIED"),
        });

        MapSigned(app, "GET", "/v5/account/withdrawal", state, r => new { availableWithdrawal = S(state.Read(() => Math.Max(0, state.Available(r.Account, r.Require("coinName"))))) });

        MapSigned(app, "GET", "/v5/asset/transfer/query-account-coins-balance", state, r =>
        {
            var member = r["memberId"] is { } memberId ? Member(state, r.Account, memberId) : r.Account;
            string accountType = r.Require("accountType");
            return state.Read(() =>
            {
                var wallet = BybitState.Wallet(member, accountType);
                return new
                {
                    accountType, memberId = member.Uid,
                    balance = wallet.Where(c => r["coin"] == null || c.Key == r["coin"]).Select(c => new
                    {
                        coin = c.Key, walletBalance = S(c.Value),
                        transferBalance = S(accountType == "UNIFIED" ? Math.Max(0, state.Available(member, c.Key)) : c.Value),
                    }).ToList(),
                };
            });
        });

        MapSigned(app, "GET", "/v5/user/query-sub-members", state, r => new
        {
            subMembers = r.Account.SubMembers.Select(m => new { uid = m.Uid, username = m.Username, memberType = 1, status = 1 }),
        });

        // The accounts here are unified: they have no SPOT wallet, and only a unified 1.0 one a CONTRACT wallet.
        MapSigned(app, "GET", "/v5/asset/transfer/query-transfer-coin-list", state, r =>
            new { list = BybitState.HasWallet(r.Account, r.Require("fromAccountType")) && BybitState.HasWallet(r.Account, r.Require("toAccountType"))
                ? state.Read(() => BybitState.Wallet(r.Account, r.Require("fromAccountType")).Where(c => c.Value > 0).Select(c => c.Key).ToList())
                : [] });

        MapSigned(app, "POST", "/v5/asset/transfer/inter-transfer", state, r =>
        {
            state.Transfer(r.Account, r.Require("fromAccountType"), r.Account, r.Require("toAccountType"), r.Require("coin"), r.Decimal("amount")!.Value);
            return new { transferId = r.Require("transferId") };
        });

        MapSigned(app, "POST", "/v5/asset/transfer/universal-transfer", state, r =>
        {
            state.Transfer(Member(state, r.Account, r.Require("fromMemberId")), r.Require("fromAccountType"), Member(state, r.Account, r.Require("toMemberId")), r.Require("toAccountType"),
                r.Require("coin"), r.Decimal("amount")!.Value);
            return new { transferId = r.Require("transferId") };
        });
    }

    /// <summary>
    /// The account itself or one of its sub members.
    /// </summary>
    private static Account Member(BybitState state, Account account, string uid)
        => uid == account.Uid ? account : account.SubMembers.FirstOrDefault(m => m.Uid == uid) ?? throw new TradingException(131228, "member not exist");

    public static object WalletJson(BybitState state, Account account)
    {
        var usdPrices = state.Instruments.Where(i => i.IsSpot && i.QuoteCoin == "USDT").ToDictionary(i => i.BaseCoin, i => state.MarkPrice(i));
        decimal Usd(string coin, decimal amount) => coin is "USDT" or "USDC" ? amount : amount * usdPrices.GetValueOrDefault(coin);
        var positions = account.Positions.Values.Where(p => p.Size != 0).ToList();
        var coins = account.Unified.Select(c =>
        {
            var held = positions.Where(p => p.Instrument.SettleCoin == c.Key).ToList();
            decimal upnl = held.Sum(state.UnrealisedPnl);
            return new
            {
                coin = c.Key,
                walletBalance = S(c.Value),
                equity = S(c.Value + upnl),
                unrealisedPnl = S(upnl),
                cumRealisedPnl = S(held.Sum(p => p.CumRealisedPnl)),
                totalPositionIM = S(held.Sum(p => state.PositionIM(account, p))),
                totalPositionMM = S(held.Sum(p => state.PositionValue(p) * 0.005m)),
                locked = S(state.Locked(account, c.Key)),
                usdValue = S(Usd(c.Key, c.Value)),
            };
        }).ToList();
        return new
        {
            accountType = "UNIFIED",
            totalWalletBalance = S(account.Unified.Sum(c => Usd(c.Key, c.Value))),
            totalAvailableBalance = S(account.Unified.Sum(c => Usd(c.Key, Math.Max(0, state.Available(account, c.Key))))),
            coin = coins,
        };
    }

    #endregion

    #region Trading

    private static void MapTrading(WebApplication app, BybitState state)
    {
        MapSigned(app, "POST", "/v5/order/create", state, r =>
        {
            var order = state.PlaceOrder(r.Account, new BybitState.PlaceRequest(r.Require("category"), r.Require("symbol"), r.Require("side"), r.Require("orderType"), r.Decimal("qty")!.Value,
                r.Decimal("price"), r["timeInForce"], r["orderLinkId"], int.Parse(r["positionIdx"] ?? "0"), r["reduceOnly"] == "true"));
            return order.Status == "Cancelled" && order.TimeInForce == "PostOnly"
                ? throw new TradingException(170218, "The LIMIT-MAKER order is rejected due to its price would match an existing order.")
                : new { orderId = order.OrderId, orderLinkId = order.OrderLinkId };
        });

        MapSigned(app, "POST", "/v5/order/amend", state, r =>
        {
            var order = state.AmendOrder(r.Account, r.Require("category"), r["orderId"], r["orderLinkId"], r.Decimal("qty"), r.Decimal("price"));
            return new { orderId = order.OrderId, orderLinkId = order.OrderLinkId };
        });

        MapSigned(app, "POST", "/v5/order/cancel", state, r =>
        {
            var order = state.CancelOrder(r.Account, r.Require("category"), r["orderId"], r["orderLinkId"]);
            return new { orderId = order.OrderId, orderLinkId = order.OrderLinkId };
        });

        MapSigned(app, "POST", "/v5/order/cancel-all", state, r =>
            new { list = state.CancelAll(r.Account, r.Require("category"), r["symbol"], r["settleCoin"]).Select(o => new { orderId = o.OrderId, orderLinkId = o.OrderLinkId }), success = "1" });

        // Open orders; one asked for by id is found whatever its state, as the exchange does for recent ones.
        MapSigned(app, "GET", "/v5/order/realtime", state, r => List(r.Require("category"), state.Read(() => Orders(r, o => o.IsOpen || r["orderId"] != null || r["orderLinkId"] != null))));

        MapSigned(app, "GET", "/v5/order/history", state, r => List(r.Require("category"), state.Read(() => Orders(r, o => !o.IsOpen))));

        MapSigned(app, "GET", "/v5/execution/list", state, r => List(r.Require("category"), state.Read(() => r.Account.Executions
            .Where(e => e.Instrument.Category == r["category"] && (r["symbol"] == null || e.Instrument.Symbol == r["symbol"])
                && e.Time >= long.Parse(r["startTime"] ?? "0") && e.Time <= long.Parse(r["endTime"] ?? long.MaxValue.ToString()))
            .Select(ExecutionJson).ToList())));

        MapSigned(app, "GET", "/v5/position/list", state, r => List(r.Require("category"), state.Read(() => r.Account.Positions.Values
            .Where(p => p.Size != 0 && p.Instrument.Category == r["category"] && (r["symbol"] == null || p.Instrument.Symbol == r["symbol"])
                && (r["settleCoin"] == null || p.Instrument.SettleCoin == r["settleCoin"]))
            .Select(p => PositionJson(state, r.Account, p)).ToList())));

        // Each symbol's position sides with their leverage: index 0 in one-way mode, 1 and 2 in hedge mode.
        MapSigned(app, "GET", "/v5/position/symbol-info", state, r => List(r.Require("category"), state.Read(() => state.Instruments
            .Where(i => i.Category == r["category"] && (r["symbol"] == null || i.Symbol == r["symbol"]))
            .SelectMany(i => (r.Account.HedgeMode.Contains(i.Key) ? new[] { 1, 2 } : new[] { 0 })
                .Select(idx => (object)new { symbol = i.Symbol, positionIdx = idx, leverage = S(state.Leverage(r.Account, i)) }))
            .ToList())));

        MapSigned(app, "POST", "/v5/position/set-leverage", state, r =>
        {
            state.SetLeverage(r.Account, Instrument(state, r), r.Decimal("buyLeverage") ?? throw new TradingException(10001, "params error: buyLeverage is required"));
            return null;
        });

        MapSigned(app, "POST", "/v5/position/switch-isolated", state, r =>
        {
            state.SetTradeMode(r.Account, Instrument(state, r), int.Parse(r.Require("tradeMode")), r.Decimal("buyLeverage"));
            return null;
        });

        MapSigned(app, "POST", "/v5/position/switch-mode", state, r =>
        {
            var instruments = r["symbol"] != null ? [Instrument(state, r)] : state.Instruments.Where(i => i.Category == r["category"] && i.SettleCoin == r["coin"]);
            state.SetPositionMode(r.Account, instruments, int.Parse(r.Require("mode")));
            return null;
        });

        MapSigned(app, "POST", "/v5/position/add-margin", state, r =>
        {
            state.AddMargin(r.Account, Instrument(state, r), int.Parse(r["positionIdx"] ?? "0"), r.Decimal("margin")!.Value);
            return null;
        });
    }

    private static Instrument Instrument(BybitState state, SignedRequest r)
        => state.FindInstrument(r.Require("category"), r.Require("symbol")) ?? throw new TradingException(10001, "params error: symbol invalid");

    private static List<object> Orders(SignedRequest r, Func<Order, bool> filter) => r.Account.Orders
        .Where(o => o.Instrument.Category == r["category"] && filter(o)
            && (r["symbol"] == null || o.Instrument.Symbol == r["symbol"]) && (r["settleCoin"] == null || o.Instrument.SettleCoin == r["settleCoin"])
            && (r["orderId"] == null || o.OrderId == r["orderId"]) && (r["orderLinkId"] == null || o.OrderLinkId == r["orderLinkId"]))
        .OrderByDescending(o => o.CreatedTime)
        .Select(OrderJson)
        .ToList();

    public static object OrderJson(Order o) => new
    {
        category = o.Instrument.Category, symbol = o.Instrument.Symbol, orderId = o.OrderId, orderLinkId = o.OrderLinkId, side = o.Side, orderType = o.OrderType,
        price = S(o.Price), qty = S(o.Qty), timeInForce = o.TimeInForce, orderStatus = o.Status, positionIdx = o.PositionIdx, reduceOnly = o.ReduceOnly,
        cumExecQty = S(o.CumExecQty), cumExecValue = S(o.CumExecValue), cumExecFee = S(o.CumExecFee), avgPrice = S(o.AvgPrice), leavesQty = S(o.Leaves),
        feeCurrency = o.Instrument.IsSpot ? o.Instrument.QuoteCoin : o.Instrument.SettleCoin, stopOrderType = "",
        createdTime = o.CreatedTime.ToString(), updatedTime = o.UpdatedTime.ToString(),
    };

    public static object ExecutionJson(BybitState.Execution e) => new
    {
        category = e.Instrument.Category, symbol = e.Instrument.Symbol, execId = e.ExecId, orderId = e.OrderId, orderLinkId = e.OrderLinkId, side = e.Side,
        execPrice = S(e.Price), execQty = S(e.Qty), execFee = S(e.Fee), execType = "Trade", execTime = e.Time.ToString(), isMaker = e.IsMaker,
    };

    public static object PositionJson(BybitState state, Account account, BybitState.Position p) => new
    {
        category = p.Instrument.Category, symbol = p.Instrument.Symbol, positionIdx = p.PositionIdx, side = p.Size > 0 ? "Buy" : p.Size < 0 ? "Sell" : "",
        size = S(Math.Abs(p.Size)), avgPrice = S(p.AvgPrice), positionValue = S(state.PositionValue(p)), tradeMode = account.TradeMode.GetValueOrDefault(p.Instrument.Key),
        positionStatus = "Normal", leverage = S(state.Leverage(account, p.Instrument)), markPrice = S(state.MarkPrice(p.Instrument)),
        positionIM = S(state.PositionIM(account, p)), positionMM = S(state.PositionValue(p) * 0.005m), positionBalance = S(state.PositionIM(account, p)),
        unrealisedPnl = S(state.UnrealisedPnl(p)), cumRealisedPnl = S(p.CumRealisedPnl), riskLimitValue = "2000000", updatedTime = p.UpdatedTime.ToString(),
    };

    #endregion
}

// Bybit's v5 streams on the stand-in (see BybitExchangeApp.cs): a public socket per category with
// the orderbook.1000, publicTrade, tickers and kline topics, and the private socket with the
// wallet, position, order and execution topics once the key has authenticated. A subscription is
// acknowledged, the book and ticker send their current state at once, and every change in
// BybitState is pushed to the sockets that subscribed to it.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using static BybitExchange.BybitExchangeApp;

namespace BybitExchange;

/// <summary>
/// Accepts WebSocket connections and keeps each in a shared set, along with the topics it has
/// subscribed to and, for the private socket, the account it authenticated as. Each connection's
/// receive loop parses JSON requests and answers them. Every state change walks all connections and
/// pushes the topics each one follows. Each connection has its own lock, so replies from its
/// receive loop and pushes from the change handler are sent one at a time.
/// </summary>
public sealed class BybitStreams
{
    private static readonly JsonSerializerOptions _json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly BybitState _state;
    private readonly ILogger<BybitStreams> _logger;
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();

    private sealed class Connection(WebSocket socket, string? category)
    {
        public WebSocket Socket { get; } = socket;
        /// <summary>The public category, or null for the private socket.</summary>
        public string? Category { get; } = category;
        public string Id { get; } = Guid.NewGuid().ToString();
        public BybitState.Account? Account { get; set; }
        public ConcurrentDictionary<string, byte> Topics { get; } = new();
        public SemaphoreSlim SendLock { get; } = new(1);
    }

    public BybitStreams(BybitState state, ILogger<BybitStreams> logger)
    {
        _state = state;
        _logger = logger;
        _state.Changed += OnChanged;
    }

    public async Task Serve(HttpContext context, string? category)
    {
        if (!context.WebSockets.IsWebSocketRequest || (category != null && category is not ("spot" or "linear" or "inverse")))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var connection = new Connection(await context.WebSockets.AcceptWebSocketAsync(), category);
        _connections[connection] = 0;
        try
        {
            var buffer = new byte[16 * 1024];
            while (connection.Socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await connection.Socket.ReceiveAsync(buffer, context.RequestAborted);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await connection.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                await OnRequest(connection, Encoding.UTF8.GetString(message.ToArray()));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            _connections.TryRemove(connection, out _);
        }
    }

    private async Task OnRequest(Connection connection, string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        string op = root.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        string? reqId = root.TryGetProperty("req_id", out var r) ? r.GetString() : null;
        var args = root.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [];
        switch (op)
        {
            case "ping":
                await Send(connection, new { success = true, ret_msg = "pong", conn_id = connection.Id, req_id = reqId ?? "", op = "ping" });
                break;
            case "auth":
                bool authenticated = connection.Category == null && Authenticate(connection, args);
                await Send(connection, new { success = authenticated, ret_msg = authenticated ? "" : "Params Error", op = "auth", conn_id = connection.Id });
                break;
            case "subscribe":
                bool allowed = connection.Category != null || connection.Account != null;
                // Any topic string is stored and acknowledged as a success without being checked,
                // whereas Bybit rejects a subscription to a topic it does not know.
                if (allowed) args.ForEach(topic => connection.Topics[topic] = 0);
                await Send(connection, new { success = allowed, ret_msg = allowed ? "" : "Request not authorized", conn_id = connection.Id, req_id = reqId, op = "subscribe" });
                if (allowed) await SendCurrentState(connection, args);
                break;
            case "unsubscribe":
                args.ForEach(topic => connection.Topics.TryRemove(topic, out _));
                await Send(connection, new { success = true, ret_msg = "", conn_id = connection.Id, req_id = reqId, op = "unsubscribe" });
                break;
        }
    }

    /// <summary>
    /// args: key, expiry in milliseconds, and the HMAC-SHA256 of "GET/realtime" and the expiry.
    /// </summary>
    private bool Authenticate(Connection connection, List<string> args)
    {
        if (args.Count != 3 || _state.FindKey(args[0]) is not { } key || key.ExpiredAt < DateTime.UtcNow
            || !long.TryParse(args[1], out var expires) || expires < BybitState.Now
            || !string.Equals(BybitState.Sign(key.Secret, "GET/realtime" + args[1]), args[2], StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        connection.Account = key.Account;
        return true;
    }

    private async Task SendCurrentState(Connection connection, List<string> topics)
    {
        foreach (var topic in topics)
        {
            var parts = topic.Split('.');
            if (connection.Category == null || _state.FindInstrument(connection.Category, parts[^1]) is not { } instrument)
            {
                continue;
            }
            if (parts[0] == "orderbook")
            {
                await Push(connection, topic, "snapshot", _state.Read(() => BookJson(_state, instrument, 1000)));
            }
            else if (parts[0] == "tickers")
            {
                await Push(connection, topic, "snapshot", _state.Read(() => TickerJson(_state, instrument)));
            }
        }
    }

    /// <summary>
    /// A push that fails is logged and skipped: it ends neither the other sockets' pushes nor the
    /// process (this handler is async void).
    /// </summary>
    private async void OnChanged(BybitState.Changes changes)
    {
        foreach (var connection in _connections.Keys)
        {
            try
            {
                if (connection.Category != null)
                {
                    await PushPublic(connection, changes);
                }
                else if (connection.Account is { } account)
                {
                    await PushPrivate(connection, account, changes);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "A push to socket {Connection} failed", connection.Id);
            }
        }
    }

    private async Task PushPublic(Connection connection, BybitState.Changes changes)
    {
        foreach (var instrument in changes.Books.Concat(changes.Trades.Select(t => t.Instrument)).Distinct().Where(i => i.Category == connection.Category))
        {
            // Every book change re-sends the whole 1000-level book as a snapshot. Bybit sends one
            // snapshot after subscribing and then delta messages.
            if (connection.Topics.ContainsKey("orderbook.1000." + instrument.Symbol))
                await Push(connection, "orderbook.1000." + instrument.Symbol, "snapshot", _state.Read(() => BookJson(_state, instrument, 1000)));
            // Tickers are likewise always full snapshots, whereas Bybit's linear and inverse
            // ticker streams send deltas after the first message.
            if (connection.Topics.ContainsKey("tickers." + instrument.Symbol))
                await Push(connection, "tickers." + instrument.Symbol, "snapshot", _state.Read(() => TickerJson(_state, instrument)));
            var trades = changes.Trades.Where(t => t.Instrument == instrument).Select(t => t.Trade).ToList();
            if (trades.Count > 0 && connection.Topics.ContainsKey("publicTrade." + instrument.Symbol))
            {
                await Push(connection, "publicTrade." + instrument.Symbol, "snapshot",
                    // A dictionary, as the symbol "s" and the side "S" differ only in case, which an anonymous type's members cannot.
                    trades.Select(t => new Dictionary<string, object> { ["T"] = t.Time, ["s"] = instrument.Symbol, ["S"] = t.Side, ["v"] = S(t.Qty), ["p"] = S(t.Price), ["i"] = t.TradeId, ["BT"] = false }).ToList());
            }
            foreach (var topic in connection.Topics.Keys.Where(t => t.StartsWith("kline.") && t.EndsWith("." + instrument.Symbol)))
            {
                string interval = topic.Split('.')[1];
                var candle = _state.Read(() => Klines(_state, instrument, interval, 0, long.MaxValue)).LastOrDefault();
                if (trades.Count > 0 && candle.Start != 0)
                {
                    // confirm is always false in this stub, and a candle is pushed only when the
                    // instrument traded. Bybit also sends the closed candle with confirm true.
                    await Push(connection, topic, "snapshot", new[] { new { start = candle.Start, interval, open = S(candle.Open), high = S(candle.High), low = S(candle.Low), close = S(candle.Close), volume = S(candle.Volume), confirm = false, timestamp = BybitState.Now } });
                }
            }
        }
    }

    private async Task PushPrivate(Connection connection, BybitState.Account account, BybitState.Changes changes)
    {
        if (changes.Orders.TryGetValue(account, out var orders) && connection.Topics.ContainsKey("order"))
            await Push(connection, "order", null, _state.Read(() => orders.Select(OrderJson).ToList()));
        if (changes.Executions.TryGetValue(account, out var executions) && connection.Topics.ContainsKey("execution"))
            await Push(connection, "execution", null, executions.Select(ExecutionJson).ToList());
        if (changes.Positions.TryGetValue(account, out var positions) && connection.Topics.ContainsKey("position"))
            await Push(connection, "position", null, _state.Read(() => positions.Select(p => PositionJson(_state, account, p)).ToList()));
        if (changes.Wallets.Contains(account) && connection.Topics.ContainsKey("wallet"))
            await Push(connection, "wallet", null, new[] { _state.Read(() => WalletJson(_state, account)) });
    }

    private Task Push(Connection connection, string topic, string? type, object data)
        => Send(connection, new { id = Guid.NewGuid().ToString(), topic, type, ts = BybitState.Now, creationTime = connection.Category == null ? BybitState.Now : (long?)null, data });

    private static async Task Send(Connection connection, object message)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, _json));
        await connection.SendLock.WaitAsync();
        try
        {
            if (connection.Socket.State == WebSocketState.Open)
            {
                await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        finally
        {
            connection.SendLock.Release();
        }
    }
}

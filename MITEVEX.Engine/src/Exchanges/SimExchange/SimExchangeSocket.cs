using System.Collections.Concurrent;
using System.Threading.Channels;
using MITEVEX.Engine.Exchanges.SimExchange.Matching;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// One message of the simulated exchange's stream. Key is the exchange symbol for market topics and
/// the account id for the private orders topic.
/// </summary>
public class SimExchangeSocketMessage
{
    public EventType Event { get; init; }
    public SimExchangeSocketTopicInternal Topic { get; init; }
    public string Key { get; init; } = string.Empty;
    public object? Data { get; init; }
    public DateTime TimestampUTC { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// The simulated exchange's stream, in process. Subscribers are called one message at a time in
/// the order the exchange published them; a subscriber first receives a subscribe acknowledgement.
/// </summary>
public class SimExchangeSocket : IDisposable
{
    private readonly ConcurrentDictionary<(SimExchangeSocketTopicInternal Topic, string Key), ConcurrentDictionary<Func<SimExchangeSocketMessage, Task>, byte>> _subscribers = new();
    private readonly Channel<(Func<SimExchangeSocketMessage, Task> Callback, SimExchangeSocketMessage Message)> _outbox = Channel.CreateUnbounded<(Func<SimExchangeSocketMessage, Task>, SimExchangeSocketMessage)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _delivery;

    public SimExchangeSocket()
    {
        _delivery = Task.Run(DeliverAsync);
    }

    /// <summary>
    /// Raised when a subscriber throws; delivery goes on with the next message.
    /// </summary>
    public event EventHandler<Exception>? DeliveryFailed;

    public void Subscribe(SimExchangeSocketTopicInternal topic, string key, Func<SimExchangeSocketMessage, Task> callback)
    {
        var callbacks = _subscribers.GetOrAdd((topic, key), _ => new());
        if (callbacks.TryAdd(callback, 0))
        {
            _outbox.Writer.TryWrite((callback, new SimExchangeSocketMessage { Event = EventType.subscribe, Topic = topic, Key = key }));
        }
    }

    public void Unsubscribe(SimExchangeSocketTopicInternal topic, string key, Func<SimExchangeSocketMessage, Task> callback)
    {
        if (_subscribers.TryGetValue((topic, key), out var callbacks) && callbacks.TryRemove(callback, out _))
        {
            _outbox.Writer.TryWrite((callback, new SimExchangeSocketMessage { Event = EventType.unsubscribe, Topic = topic, Key = key }));
        }
    }

    public bool HasSubscribers(SimExchangeSocketTopicInternal topic, string key)
    {
        return _subscribers.TryGetValue((topic, key), out var callbacks) && !callbacks.IsEmpty;
    }

    public void Publish(SimExchangeSocketTopicInternal topic, string key, object data)
    {
        if (!_subscribers.TryGetValue((topic, key), out var callbacks))
        {
            return;
        }
        var message = new SimExchangeSocketMessage { Event = EventType.update, Topic = topic, Key = key, Data = data };
        foreach (var callback in callbacks.Keys)
        {
            _outbox.Writer.TryWrite((callback, message));
        }
    }

    private async Task DeliverAsync()
    {
        await foreach (var (callback, message) in _outbox.Reader.ReadAllAsync())
        {
            try
            {
                await callback(message);
            }
            catch (Exception ex)
            {
                DeliveryFailed?.Invoke(this, ex);
            }
        }
    }

    public void Dispose()
    {
        _outbox.Writer.TryComplete();
        _subscribers.Clear();
    }
}

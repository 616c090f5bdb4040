using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;

/// <summary>
/// Serializes abandoned and new subscription attempts. A cancellation sent while an earlier
/// setup future is still pending waits for that future rather than racing it on the wire.
/// </summary>
internal sealed class OrderbookSubscription : IAsyncDisposable
{
    private readonly Func<SWSubscribeType, Func<OrderBookSnapshot, Task>, Task> _subscribe;
    private readonly Func<OrderBookSnapshot, Task> _callback;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _attempted;
    /// <summary>
    /// Volatile because DisposeAsync sets it before taking the gate and Receive reads it from feed
    /// callbacks.
    /// </summary>
    private volatile bool _stopped;
    public OrderbookSubscription(
        Func<SWSubscribeType, Func<OrderBookSnapshot, Task>, Task> subscribe,
        Func<OrderBookSnapshot, Task> callback)
    {
        _subscribe = subscribe;
        _callback = callback;
    }

    private Task Receive(OrderBookSnapshot book) => _stopped ? Task.CompletedTask : _callback(book);

    public async Task SubscribeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_stopped) return;
            // Set before the await, so a subscribe that fails or is still in flight is still
            // matched by an unsubscribe.
            _attempted = true;
            await _subscribe(SWSubscribeType.Subscribe, Receive);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set before waiting, so a SubscribeAsync queued behind the gate returns without
        // subscribing and late snapshots are dropped.
        _stopped = true;
        await _gate.WaitAsync();
        try
        {
            if (!_attempted) return;
            await _subscribe(SWSubscribeType.UnSubscribe, Receive);
            _attempted = false;
        }
        finally
        {
            _gate.Release();
        }
    }
}

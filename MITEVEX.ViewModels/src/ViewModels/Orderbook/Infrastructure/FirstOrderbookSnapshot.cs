/*
 * Waits for the first order book pushed through a new subscription and returns a detached copy of
 * it, or null if none arrives before the timeout, which defaults to five seconds. While waiting,
 * the subscription sits in the owner collection; afterwards it is always disposed and removed,
 * even on exceptions. ensureCurrent runs before subscribing and after each await, so anything it
 * throws ends the read early.
 */
using MITEVEX.Models.EngineModels;
namespace MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;
internal static class FirstOrderbookSnapshot {
    public static async Task<OrderBookSnapshot?> ReadAsync(
        Func<SWSubscribeType, Func<OrderBookSnapshot, Task>, Task> subscribe, ICollection<OrderbookSubscription> owner, Action ensureCurrent, TimeSpan? timeout = null)
    {
        ensureCurrent();
        // With asynchronous continuations, the awaiting code does not run inline on the thread
        // that invokes the callback.
        var ready = new TaskCompletionSource<OrderBookSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var subscription = new OrderbookSubscription(subscribe, book => {
            // Only the first book is copied; any later pushes are ignored.
            if (!ready.Task.IsCompleted) ready.TrySetResult(new OrderBookSnapshot {
                BobId = book.BobId, ExchangeName = book.ExchangeName, ExchangeSite = book.ExchangeSite, SymbolSW = book.SymbolSW,
                SymbolExchange = book.SymbolExchange, ExchangeInstrumentKind = book.ExchangeInstrumentKind, CurrencyType = book.CurrencyType,
                DateTimeUTC = book.DateTimeUTC, OrderBookSize = book.OrderBookSize, NonNullBids = book.NonNullBids, NonNullOffers = book.NonNullOffers,
                Bids = [.. book.Bids.Select(x => new OrderBookEntry { Price = x.Price, Size = x.Size })],
                Offers = [.. book.Offers.Select(x => new OrderBookEntry { Price = x.Price, Size = x.Size })]
            });
            return Task.CompletedTask;
        });
        owner.Add(subscription);
        // A timeout yields null, but only after ensureCurrent has passed.
        try { await subscription.SubscribeAsync(); ensureCurrent(); try { var result = await ready.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(5)); ensureCurrent(); return result; } catch (TimeoutException) { ensureCurrent(); return null; } }
        finally { await subscription.DisposeAsync(); owner.Remove(subscription); }
    }
}

/*
 * Estimates an order's notional value from a briefly held full order book subscription, falling
 * back to a currency conversion when no book arrives. It also manages account notification
 * subscribers. The estimate subscribes, polls for a captured snapshot, computes the value, then
 * unsubscribes before rethrowing any failure. Account subscriptions map each callback to its own
 * buffer, which can be seeded with a snapshot; unsubscribing removes and disposes that buffer.
 */
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using System.Runtime.ExceptionServices;

namespace MITEVEX.Engine.Exchanges;

public abstract partial class SWExchangeBase : ISWExchange
{
    #region API Events

    public async Task<decimal?> GetEstimatedNotionalUsingOrderBook(SWInstrument swInstrument, SWPlaceOrder order)
    {
        // 1. Subscribe and wait for the first update
        OrderBookSnapshot snapshot = null;

        var subscription = new SWOrderBookSubscription(async (book) =>
        {
            // Only the most recent book is kept; the polling loop below reads this variable.
            snapshot = book;
        }, (ISWInstrument)swInstrument, swInstrument.DefaultQuantityCurrencyType);

        Exception error = null;
        decimal? result = null;

        try
        {
            // 1. Subscribe to the book
            await Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, swInstrument.SymbolSW, subscription);

            // 2. Wait for the first snapshot (Max 1.0s)
            await Task.Delay(10);
            // After the initial 10 ms wait, the book is checked up to ten times with 100 ms delays
            // between checks, so the wait lasts about one second at most.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                if (snapshot != null) break;
                await Task.Delay(100);
            }

            // 3. Perform Estimation
            if (snapshot != null)
            {
                var fillEstimate = snapshot.EstimateMarketFill(order.Quantity);
                // For example, a quantity of 2 with an average fill price of 100 gives a notional
                // of 200.
                result = order.Quantity * fillEstimate.AveragePrice;
            }
            else
            {
                //fall back to conversion rates
                var conversion = await CurrencyConverter.ConvertCurrency(swInstrument.BaseCurrency, swInstrument.QuoteCurrency, order.Quantity, PrivateExchange.ExchangeName, PrivateExchange.ExchangeSite);

                if (conversion.ReturnedValue != null)
                {
                    // The converted amount is used as the notional, with its sign dropped.
                    result = Math.Abs((decimal)conversion.ReturnedValue);
                }
                else
                {
                    throw new Exception($"Currency converter could not convert from {swInstrument.BaseCurrency} to {swInstrument.QuoteCurrency} for order for exchange {PrivateExchange.ExchangeName} for market order. @Developers: If we're seeing this message, consider adding another failover mechanism to make this more robust.");
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is held here so the unsubscribe below still runs before it is
            // rethrown.
            error = ex;
        }
        await Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, swInstrument.SymbolSW, subscription);
        if (error != null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            ExceptionDispatchInfo.Capture(error).Throw();
        }

        return result;
    }
    #endregion

    protected async Task HandleAccountSubscription<T, TData>(SWSubscribeType subscribeType, Func<T, Task> callBack, SWConcDictionary<Func<T, Task>, SWBuffer<T>> subscriberDictionary, bool includeSnapshot, Func<List<TData>> getSnapshotMethod)
        where T : SWAccountNotification<TData>, new()
    {
        if (subscribeType == SWSubscribeType.Subscribe)
        {
            // A callback that is already registered keeps its existing buffer, so it gets no
            // second snapshot.
            if (!subscriberDictionary.TryGetValue(callBack, out var buffer))
            {
                buffer = CreateAllItemSWBuffer<T>(callBack);
                if (includeSnapshot)
                {
                    var snapshotNotification = new T
                    {
                        ApiKeyUniqueId = Key.UniqueId,
                        AddedOrUpdated = getSnapshotMethod()
                    };
                    // The snapshot is queued before the buffer is added to the dictionary.
                    await buffer.Enqueue(snapshotNotification);
                }
                subscriberDictionary.TryAdd(callBack, buffer);
            }
        }
        else
        {
            // Unsubscribing a callback that was never registered does nothing.
            if (subscriberDictionary.TryRemove(callBack, out var removedBuffer))
            {
                _exchangeServicePackage.BufferManager.DisposeOfBuffer(removedBuffer);
            }
        }
    }
}

using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Exchanges;

public abstract partial class SWExchangeBase
{
    /// <summary>
    /// Orders dropped from the account's list after they completed unfilled.
    /// </summary>
    internal int RemovedCompletedOrdersCount => _swExchangeInfo.RemovedCompletedOrdersCount;

    /// <summary>
    /// Waits until the subscriber's buffer has handed on everything queued so far, so a new
    /// subscriber holds the current state before later deltas reach it.
    /// </summary>
    private async Task EnsureConsumerBufferHasReceivedItems<T>(SWConcDictionary<Func<T, Task>, SWBuffer<T>> subscriberDictionary, SWBuffer<T> buffer)
    {
        if (subscriberDictionary.Values.Contains(buffer) && !buffer.IsDisposed)
        {
            await buffer.EnsureVIsDrained();
        }
    }

    /// <summary>
    /// Makes sure the funnel follows this account as well, so whatever another subscriber sees of
    /// the account also reaches the funnel's aggregated views.
    /// </summary>
    private async Task EnsureFunnelCanReceiveSubscriptionForExchange<T, TData>(Func<T, Task> callBack) where T : SWAccountNotification<TData>, new()
    {
        if (callBack.Target is not SWFunnel && _sWFunnel is SWFunnel funnel)
        {
            await funnel.EnsureSubscribedTo(this);
        }
    }
}

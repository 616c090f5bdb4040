using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// This is the most basic rate limit model, you won't likely use it on it's own.
    /// The important part that sets different rate limit models apart is their response to calls to 'Update'. This is where the concrete classes differ. 
    /// </summary>
    public class BasicRateLimitModel : IRateLimitModel, IDisposable
    {
        /// <summary>
        /// These three are kept in step at every write: _used + _available == _limit, except that
        /// Update(RateLimitLimit) changes _limit alone.
        /// </summary>
        protected int _limit;
        protected int _used;
        protected int _available;

        protected SyncContext _syncContext;
        protected ILogger _logger;
        protected Channel<Payload> _channel;
        protected SemaphoreSlim _singleUserSemaphore;
        /// <summary>
        /// Set by the queue reader while it holds a payload that is waiting for weight. That
        /// payload has already left the channel, so snapshots add one to the channel count for it.
        /// </summary>
        protected bool _itemWaiting;

        protected decimal _percentageQueueLengthToNotify;

        // Query and unique keys
        public string RateLimitModelUniqueId => RateLimitHelper.GetRateLimitModelUniqueId(Scope, ScopeId, RequestorId, Topic);
        public RateLimitScope Scope { get; private set; }
        public string ScopeId { get; private set; }
        public string ApiKeyUniqueId => Scope == RateLimitScope.PublicApiKey ? ScopeId : null;
        public string RequestorId { get; private set; }
        public string Topic { get; private set; }

        // useful descriptors
        public ExchangeName ExchangeName { get; private set; }

        /// <summary>
        /// ProcessQueue reuses these 50 snapshot objects in turn. Any given object is overwritten
        /// again 50 grants later.
        /// </summary>
        private CircularBuffer _snapshotCircularBuffer = new CircularBuffer(50); 

        public BasicRateLimitModel(SyncContext syncContext, RateLimitScope scope, string scopeId, string requestorId, string topic, ExchangeName exchangeName, int limit, decimal percQueueLengthToNotify, ILogger logger)
        {
            _logger = logger;

            _syncContext = syncContext;
            Scope = scope;
            ScopeId = scopeId;
            RequestorId = requestorId;
            Topic = topic;
            ExchangeName = exchangeName;

            _limit = limit;
            _used = 0;
            _available = limit;

            _percentageQueueLengthToNotify = percQueueLengthToNotify;

            _singleUserSemaphore = new SemaphoreSlim(1, 1);
            _channel = Channel.CreateUnbounded<Payload>();
            // Runs for the life of the model and ends only after Dispose completes the channel
            // writer.
            _ = Task.Run(async () => await ProcessQueue()); // This one line is the entirety of the queuing mechanism. Everything else relates to notifying the rate limit subscribers that want to know about this queuing so they don't flood us.
        }

        // Reports the snapshot with a dirty flag so we can still get a quick read on this.
        public RateLimitSnapshotDTO GetDirtySnapshot()
        {
            // Reads without the semaphore, so the values can be mid-update. ProcessQueue calls
            // this while already holding the semaphore, and SemaphoreSlim is not reentrant, so
            // this must never take it.
            var numberOfItemsWaiting = _channel.Reader.Count;
            if (_itemWaiting)
            {
                numberOfItemsWaiting++;
            }

            return CreateSnapshot(numberOfItemsWaiting);
        }

        // Reports the latest snapshot
        public async Task<RateLimitSnapshotDTO> GetSnapshot()
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();
                var numberOfItemsWaiting = _channel.Reader.Count;
                if (_itemWaiting)
                {
                    numberOfItemsWaiting++;
                }

                return CreateSnapshot(numberOfItemsWaiting);
            }
            finally
            {
                _singleUserSemaphore.Release(); 
            }
        }

        private RateLimitSnapshotDTO CreateSnapshot(int numberOfItemsWaiting)
        {
            // keep this outside so we can still return snapshot objects if we're taking longer to acquire the semaphore.
            return new RateLimitSnapshotDTO(EngineStatics.NodeId.ToString(), RateLimitModelUniqueId, Scope, ScopeId, ApiKeyUniqueId, _syncContext.BobId.ToString(), RequestorId, Topic, ExchangeName, SWDateTime.UTCNow, _limit, _used, _available, numberOfItemsWaiting);
        }

        // Updates can come from the exchange or from the rate limit model itself
        public virtual async Task Update(RateLimitAvailable available)
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();
                _available = available.Available;
                // Keeps _used as the complement of the new _available.
                _used = _limit - _available;
            }
            finally
            {
                _singleUserSemaphore.Release();
            }
        }
        public virtual async Task Update(RateLimitUsed used)
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();
                _used = used.Used;
                _available = _limit - _used;
            }
            finally
            {
                _singleUserSemaphore.Release();
            }
        }

        // The exchange doesn't tend to provide these updates so it's only interactive if the rate limit model is initialized with an updated value
        public virtual async Task Update(RateLimitLimit limit)
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();
                // Only _limit changes here. _used and _available keep their old values until the
                // next Update or refill recomputes them against the new limit.
                if (limit.Limit != _limit)
                {
                    _limit = limit.Limit;
                }
            }
            finally
            {
                _singleUserSemaphore.Release();
            }
        }

        // This is the only thing the requestor calls
        public async Task Enqueue(int requiredWeight)
        {
            // The queue reader starts p.Task only after deducting the weight, so Enqueue returns
            // only once the request has been counted.
            Payload p = new Payload() { RequiredWeight = requiredWeight };
            await _channel.Writer.WriteAsync(p);
            await p.Task; // this won't happen until the task is completed. It's been passed to the channel to be executed by the channel reader. This will resolve wheneer we decrement the available weight and increment the used weight log.
        }

        // All this is doing is protecting against mis-reading the available and also - it's a different semaphore so the queue doesn't have to wait for the queue length to resolve.
        // Which might take a while if someone, for example, asks for a 60 second timeout.
        private async Task<int> SafelyGetConservativeEstimateOfAvailableWeight()
        {
            // Take no action because we don't want to report every item in if we don't have valid percentages.
            if (_percentageQueueLengthToNotify >= 1)
            {
                // A threshold of 1 or more turns the early cut-off off, and the raw value is
                // returned without the semaphore. This return happens before the try, so nothing
                // is released.
                return _available;
            }

            try
            {
                // Example: at 0.9 with a limit of 1200, (1 - 0.9) * 1200 = 120. Any available
                // weight below 120 is reported as 0, which blocks every request.
                var percentOfLimit = (Decimal.One - _percentageQueueLengthToNotify) * _limit; // do the math to find out the limit where we will start reporting. So if we report at 90%, for example, 10% of the weight is left before notifications are sent. These notifications will continue until the weight is increased.
                // Rounding up means the threshold is never below the exact fraction: 0.1 * 1005 =
                // 100.5 becomes 101.
                int roundedUpPercentOfLimit = Convert.ToInt32(Math.Ceiling(percentOfLimit));

                await _singleUserSemaphore.WaitAsync();
                if (_available < roundedUpPercentOfLimit)
                {
                    return 0;
                }
                else
                {
                    return _available;
                }
            }
            finally
            {
                _singleUserSemaphore.Release();
            }
        }

        private async Task ProcessQueue()
        {
            try
            {
                // Exits once Dispose has completed the writer and the channel is empty.
                while (await _channel.Reader.WaitToReadAsync())
                {
                    try
                    {
                        var p = await _channel.Reader.ReadAsync();
                        _itemWaiting = true;
                        // Available weight must be at least the request. A request of 50 with 50
                        // available is granted. Each pass sends a running-low notice
                        // and sleeps 100 ms, so up to ten notices a second go out while one item
                        // is blocked.
                        while (await SafelyGetConservativeEstimateOfAvailableWeight() < p.RequiredWeight)
                        {
                            var firstSnapshotToReport = await GetSnapshot(); // This report optimistically comes this early so we don't flood the notification and really tell users to slow down as soon as possible.
                            NotifyRateLimitsRunningLow(firstSnapshotToReport);

                            await Task.Delay(100);
                        }
                        _itemWaiting = false; 

                        RateLimitSnapshotDTO reportSnapshot;
                        try
                        {
                            await _singleUserSemaphore.WaitAsync();
                            // The deduction, the release of the caller and the snapshot all happen
                            // under one hold, so the reported snapshot matches the grant.
                            _available -= p.RequiredWeight;
                            _used += p.RequiredWeight;

                            p.Task.Start();
                            reportSnapshot = _snapshotCircularBuffer.GetPointerToNextMemoryLocation();
                            // GetSnapshot would wait forever here because the semaphore is already
                            // held.
                            var valueSnapshot = GetDirtySnapshot();
                            reportSnapshot.Update(valueSnapshot);
                        }
                        finally
                        {
                            _singleUserSemaphore.Release();
                        }

                        // Called after the release so the semaphore is not held while subscribers
                        // are notified.
                        _syncContext.ModelRateLimitChanged(true, reportSnapshot);
                    }
                    catch (Exception ex)
                    {
                        // An error on one item is logged and the reader moves on to the next one.
                        await _logger.Error(ex, "ProcessQueue");
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing awaits this task, so a failing logger is swallowed rather than left
                // unobserved.
                try
                {
                    await _logger.Error(ex, "ProcessQueue");
                }
                catch (Exception)
                {
                }
            }
        }

        private void NotifyRateLimitsRunningLow(RateLimitSnapshotDTO snapshot)
        {
            _syncContext.ModelRateLimitsRunningLow(snapshot);
        }

        public virtual void Dispose()
        {
            // TryComplete lets a second Dispose pass without throwing.
            _channel.Writer.TryComplete();
        }
    }
}

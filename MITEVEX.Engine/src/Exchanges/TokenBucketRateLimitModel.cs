using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using MITEVEX.Engine.Time;
using MITEVEX.Core.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    ///  The token bucket rate limit model increases the bank of weight available at a short regular program defined rate. These are usually sub-second increments at least 2 times per second.
    ///  The approach is to have less requests to reduce concurrency issues, and also to be able to power through the small dips in weight when we do hit regular rate limits because there
    ///  is too many orders with this approach. In other words, we don't need to to prioritize the weight as much as we need to prioritize healthy cancel replace cycles for orders we're
    ///  managing, in order to get as many directional wins as we can.
    /// </summary>
    public class TokenBucketRateLimitModel : BasicRateLimitModel
    {
        /// <summary>
        /// burstLimit becomes _limit in the base, and each tick adds _tokensPerInterval up to that
        /// cap.
        /// </summary>
        private int _tokensPerInterval;
        private int _timeIntervalInMilliseconds;
        private System.Threading.Timer _timer;
        public TokenBucketRateLimitModel(SyncContext syncContext, RateLimitScope scope, string scopeId, string requestorId, string topic, ExchangeName exchangeName, int tokensPerInterval, int burstLimit, int timeIntervalInMilliseconds, decimal percQueueLengthToNotify, ILogger logger) : base(syncContext, scope, scopeId, requestorId, topic, exchangeName, burstLimit, percQueueLengthToNotify, logger)
        {
            if (timeIntervalInMilliseconds < 200) // Not a hard lower limit but we prefer it to be higher
            {
                _logger?.LogDebugMessageOnce($"{syncContext.GetType().Name} has a TokenBucket with a very short timer interval: {timeIntervalInMilliseconds}. Topic: {topic}. We generally prefer timer intervals here to be more > 200ms to reduce the amount of work the threads need to do, as well as contention. @devs please see whether we can improve this.");
            }

            _tokensPerInterval = tokensPerInterval;
            _timeIntervalInMilliseconds = timeIntervalInMilliseconds;
            _percentageQueueLengthToNotify = percQueueLengthToNotify;

            _timer = new System.Threading.Timer(Timer_Tick);
            // A period of -1 makes the timer one-shot. Timer_Tick re-arms it first, so spacing is
            // measured from the start of each tick.
            _timer.Change(_timeIntervalInMilliseconds, -1);// wait timer milliseconds the first time, one time only
        }

        /// <summary>
        /// async void because the timer needs a void callback. Every exception is caught inside,
        /// because one escaping an async void would go to the thread pool unhandled.
        /// </summary>
        private async void Timer_Tick(object state) // state is required for compliance
        {
            try
            {
                // _timer is null after Dispose, so a tick that starts afterwards does not re-arm.
                _timer?.Change(_timeIntervalInMilliseconds, -1);// wait timer milliseconds again, one time only
                // Read without the semaphore and used only to decide whether to publish. A bucket
                // that is already full sends no change notice.
                int initialTokens = _available;
                await AddTokensToBucket();
                if (initialTokens != _available)
                {
                    var snapshot = await GetSnapshot(); // will take the semaphore, but should be quick
                    _syncContext.ModelRateLimitChanged(false, snapshot);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, "Timer_Tick");
                }
                catch (Exception)
                {
                }
            }

        }

        private async Task AddTokensToBucket()
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();

                // We top up and let the Update methods respond based on what the exchange reports
                _available = Math.Min(_limit, _available + _tokensPerInterval);
                _used = _limit - _available;
            }
            finally
            {
                _singleUserSemaphore.Release();
            }
        }

        // The exchange is more likely to report a lower weight so we accept it as fast as the report comes about.
        public async override Task Update(RateLimitAvailable available)
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();
                // Only lower reports are taken. A higher one is ignored, so weight grows back only
                // through the timer.
                if (_available > available.Available)
                {
                    _available = available.Available;
                    _used = _limit - _available;
                }
            }
            finally
            {
                _singleUserSemaphore.Release();
            }
        }

        public async override Task Update(RateLimitUsed used)
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();
                // Only higher usage is taken, matching the rule for available above.
                if (_used < used.Used)
                {
                    _used = used.Used;
                    _available = _limit - _used;
                }
            }
            finally
            {
                _singleUserSemaphore.Release();
            }
        }

        public override void Dispose()
        {
            // The timer is stopped before the base completes the channel, so no refill runs
            // against a closing model.
            _timer?.Dispose();
            _timer = null;
            base.Dispose();
        }
    }
}

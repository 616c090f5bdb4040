using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Threading.Tasks;
using MITEVEX.Engine.Time;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// End of period token bucket's tokens are filled at the end of a time period.
    /// </summary>
    public class EndOfPeriodTokenBucketRateLimitModel : BasicRateLimitModel
    {
        private TimeSpan _timeSpan;
        private System.Threading.Timer _timer;

        public EndOfPeriodTokenBucketRateLimitModel(SyncContext syncContext, RateLimitScope scope, string scopeId, string requestorId, string topic, ExchangeName exchangeName, int limit, TimeSpan timeSpan, decimal percQueueLengthToNotify, ILogger logger) : base(syncContext, scope, scopeId, requestorId, topic, exchangeName, limit, percQueueLengthToNotify, logger)
        {
            // Below one second only logs a message; the timespan is still used as given.
            TimeSpan onSecond = new TimeSpan(0, 0, 1);
            if (timeSpan < onSecond) // not a hard limit, but we prefer this to be at least a second.
            {
                _logger?.LogDebugMessageOnce($"{syncContext.GetType().Name} has an EndOfPeriodTokenBucket with a very short timespan: {timeSpan}. Topic: {topic}. We generally prefer timespans here to be greater than 1 second to reduce contention. @devs please see whether we can improve this.");
            }

            _timeSpan = timeSpan;
            _percentageQueueLengthToNotify = percQueueLengthToNotify;

            _timer = new System.Threading.Timer(Timer_Tick);
            // The first tick lands just after the next period boundary, not a full period from
            // construction.
            var millisecondsToNextInterval = GetMillisecondsToNextInterval();
            _timer.Change(millisecondsToNextInterval, -1);// wait this long the first time, one time only
        }

        // we don't want to start these systems at any arbitary time, we want to do it at regular intervals after the top of that period, relative to midnight
        private long GetMillisecondsToNextInterval()
        {
            DateTime now = SWDateTime.UTCNow;
            long milliseconds = TimeUtils.MillisecondsFromDateTimeUTC(now);
            long midnightMilliseconds = TimeUtils.MillisecondsFromDateTimeUTC(now.Date);
            // Time into the current UTC day. Periods are counted from midnight, so an interval
            // that does not divide a day evenly gets a shorter last period before midnight.
            long actualMillisecondsFromMidnight = milliseconds - midnightMilliseconds;
            long intervalLengthInMilliseconds = Convert.ToInt64(_timeSpan.TotalMilliseconds);
            // A zero timespan is timed as one minute.
            if (intervalLengthInMilliseconds == 0)
            {
                intervalLengthInMilliseconds = 60000; // default to a minute so we never divide by zero.
            }

            // This is the time already spent in the current interval.
            long intervalCount = actualMillisecondsFromMidnight % intervalLengthInMilliseconds;
            long intervalProgress = intervalLengthInMilliseconds - intervalCount;
            // Example: a one-minute span at 10:15:42.300 UTC gives 36,942,300 % 60,000 = 42,300.
            // Then 60,000 - 42,300 = 17,700, plus 100 = 17,800, which fires at 10:16:00.100.
            return intervalProgress + 100; // provided a 100 millisecond buffer here to read new data as quickly as possible after the period starts.
        }

        private async void Timer_Tick(object state) // state is required for compliance
        {
            try
            {
                // Recomputed from the clock on each tick, so timer drift does not build up across
                // periods.
                _timer?.Change(GetMillisecondsToNextInterval(), -1);// wait until the next period, one time only
                int initialTokens = _available;
                await ResetTokensInBucket();
                if(initialTokens != _available)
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

        private async Task ResetTokensInBucket()
        {
            try
            {
                await _singleUserSemaphore.WaitAsync();
                // Refills to the full limit no matter how much was used.
                _available = _limit;
                _used = _limit - _available;
                // The semaphore is held for the whole delay, so every Update, snapshot and grant
                // waits at least 250 ms here.
                await Task.Delay(250); // a slight delay to make sure we don't clash with the exchange resets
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
                // Only lower reports are taken. A higher one waits for the next period reset.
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

        public override async Task Update(RateLimitUsed used)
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
            _timer?.Dispose();
            _timer = null;
            base.Dispose();
        }
    }
}

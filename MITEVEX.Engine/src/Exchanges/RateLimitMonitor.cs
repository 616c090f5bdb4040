/*
 * Logs reports of rate limits running low, rate limits exceeded and IP bans, then hands each
 * report to its own buffer from the buffer manager; that buffer's handler is the matching
 * PassAlong method, which awaits every subscriber registered for that event one after another.
 * Subscribers are held in concurrent hash sets, so registering the same delegate twice keeps a
 * single entry.
 */
using ConcurrentCollections;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges
{
    public class RateLimitMonitor : IRateLimitMonitor
    {
        private ILogger _logger { get; set; }

        private SWBuffer<RateLimitSnapshotDTO> _onRateLimitRunningLowBuffer;
        private SWBuffer<List<RateLimitSnapshotDTO>> _onRateLimitsExceededBuffer;
        private SWBuffer<IPBannedDTO> _onIPBannedBuffer;
        /// <summary>
        /// Entries are matched by delegate equality, so unsubscribing needs the same delegate
        /// instance, or one with an equal target and method, as the one subscribed.
        /// </summary>
        private ConcurrentHashSet<Func<RateLimitSnapshotDTO, Task>> _onRateLimitsRunningLowSubscribers = new ConcurrentHashSet<Func<RateLimitSnapshotDTO, Task>>();
        private ConcurrentHashSet<Func<List<RateLimitSnapshotDTO>, Task>> _onRateLimitsExceededSubscribers = new ConcurrentHashSet<Func<List<RateLimitSnapshotDTO>, Task>>();
        private ConcurrentHashSet<Func<IPBannedDTO, Task>> _onIPBannedSubscribers = new ConcurrentHashSet<Func<IPBannedDTO, Task>>();
        public RateLimitMonitor(IBufferManager bufferManager, ILogger logger)
        {
            _logger = logger;
            // The reporting methods only log and enqueue, and subscribers are reached later
            // through these handlers; each buffer is named after its event.
            _onRateLimitRunningLowBuffer = bufferManager.CreateAllItemsBuffer<RateLimitSnapshotDTO>(PassAlongRateLimitsRunningLow, "OnRateLimitsRunningLow");
            _onRateLimitsExceededBuffer = bufferManager.CreateAllItemsBuffer<List<RateLimitSnapshotDTO>>(PassAlongRateLimitsExceeded, "OnRateLimitsExceeded");
            _onIPBannedBuffer = bufferManager.CreateAllItemsBuffer<IPBannedDTO>(PassAlongIPBanned, "OnIPBanned");
        }

        public void RateLimitsRunningLow(RateLimitSnapshotDTO snapshot)
        {
            var message = $"Rate Limits running low on Exchange {snapshot.ExchangeName.ToString()}. Your requests are being queued and are released as fast as possible to avoiding getting rate limited. Please slow down calls to the exchange. The topic getting queued is {snapshot.Topic}.";
            // This logs at Warn on every report, so each repeated running-low report for a blocked
            // topic writes its own log line.
            _logger?.Warn(message);
            _onRateLimitRunningLowBuffer.Enqueue(snapshot);
        }

        public void RateLimitsExceeded(List<RateLimitSnapshotDTO> snapshots)
        {
            // An empty list logs nothing but is still enqueued as one item; a non-empty list
            // reaches subscribers whole, not split into single snapshots.
            foreach(var snapshot in snapshots)
            {
                _logger?.Warn($"Rate Limit Exceeded! Slow down calls to the exchange. Topic {snapshot.Topic}.");
            }
            _onRateLimitsExceededBuffer.Enqueue(snapshots);
        }

        public void IPBanned(IPBannedDTO ipBannedInfo)
        {
            _logger?.Error($"IP banned on Exchange {ipBannedInfo.ExchangeName.ToString()} until {ipBannedInfo.BannedUntilUTC} UTC.", "IPBanned");
            _onIPBannedBuffer.Enqueue(ipBannedInfo);
        }

        private async Task PassAlongRateLimitsRunningLow(RateLimitSnapshotDTO snapshot)
        {
            // Subscribers run one at a time in whatever order the set enumerates; if one throws,
            // the exception leaves this method and the later subscribers are not called for that
            // snapshot.
            foreach (var subscriber in _onRateLimitsRunningLowSubscribers)
            {
                    await subscriber(snapshot);
            }
        }

        private async Task PassAlongRateLimitsExceeded(List<RateLimitSnapshotDTO> list)
        {
            foreach (var subscriber in _onRateLimitsExceededSubscribers)
            {
                    await subscriber(list);
            }
        }
        private async Task PassAlongIPBanned(IPBannedDTO info)
        {
            foreach (var subscriber in _onIPBannedSubscribers)
            {
                    await subscriber(info); // do this one at a time since if we're getting this message, we've likely already gotten rate limits exceeded
            }
        }

        public void SubscribeToOnRateLimitsRunningLow(SWSubscribeType subscribeType, Func<RateLimitSnapshotDTO, Task> callback)
        {
            // Any subscribe type other than Subscribe removes the callback, and removing a
            // callback that was never added does nothing.
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _onRateLimitsRunningLowSubscribers.Add(callback);
            }
            else
            {
                _onRateLimitsRunningLowSubscribers.TryRemove(callback);
            }
        }
        public void SubscribeToOnRateLimitsExceeded(SWSubscribeType subscribeType, Func<List<RateLimitSnapshotDTO>, Task> callback) // this is the one you would want to throttle for example
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _onRateLimitsExceededSubscribers.Add(callback);
            }
            else
            {
                _onRateLimitsExceededSubscribers.TryRemove(callback);
            }
        }
        public void SubscribeToOnIPBanned(SWSubscribeType subscribeType, Func<IPBannedDTO, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _onIPBannedSubscribers.Add(callback);
            }
            else
            {
                _onIPBannedSubscribers.TryRemove(callback);
            }
        }
    }
}

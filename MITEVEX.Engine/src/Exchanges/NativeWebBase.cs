/*
 * Base for exchange clients that wrap an HTTP requestor. It records the start and end feedback of
 * each REST request by id and re-raises that feedback on a background task. Once a second it turns
 * the last minute of requests into per-requestor health events. The health timer is one-shot and
 * is re-armed at the end of each tick, and a semaphore keeps ticks from overlapping. NotifyChanged
 * and NotifyChanges await subscriber callbacks one after another, and Dispose detaches from and
 * disposes the requestor passed in.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges
{
    public class NativeWebBase : IEngineNativeWebBase
    {
        public IEngineHttpRequestorBase Requestor { get; private set; }
        public ILogger Logger { get; private set; }
        /// <summary>
        /// Both properties fall back to the enum default when the requestor or its key is null.
        /// </summary>
        public WebService.Models.ExchangeName ExchangeName => Requestor?.Key?.ExchangeName ?? default;
        public WebService.Models.ExchangeSite ExchangeSite => Requestor?.Key?.Site ?? default;

        /// <summary>
        /// Set by Dispose and checked by the feedback handler, the health timer and the notify
        /// helpers so they do no work after disposal.
        /// </summary>
        protected bool _disposed = false;
        protected Engine.ServicePackages.IEngineExchangeServicePackage _exchangeServicePackage { get; private set; }
        private ConcurrentHashSet<string> _loggedWarningMessages = new ConcurrentHashSet<string>();
        private Timer _timerRequestorHealth = null;
        public event EventHandler<RestRequestFeedbackDTO> OnRestRequestFeedback;
        public event EventHandler<RequestorHealthDTO> OnRequestorHealthUpdate;
        /// <summary>
        /// Keyed by request id. Holds the start feedback of each request, with EndTime filled in
        /// later, and is pruned by the health timer.
        /// </summary>
        private SWConcDictionary<long, RestRequestFeedbackDTO> _restRequestFeedbacks = new SWConcDictionary<long, RestRequestFeedbackDTO>();
        /// <summary>
        /// Requestor ids sent in the previous health cycle; only read and replaced while the
        /// semaphore is held.
        /// </summary>
        private HashSet<string> _reportedRequestorIds = new HashSet<string>();
        public event EventHandler<Sockets.BosSocketStabilityEventArgs> BosSocketStabilityReport;
        /// <summary>
        /// Held for the body of each health tick so two ticks never run it at the same time.
        /// </summary>
        private SemaphoreSlim _slim = new SemaphoreSlim(1, 1);
        public NativeWebBase(IEngineHttpRequestorBase requestor, Engine.ServicePackages.IEngineExchangeServicePackage exchangeServicePackage)
        {
            Requestor = requestor;
            Requestor.OnRestRequestFeedback += Requestor_OnRestRequestFeedback;
            _exchangeServicePackage = exchangeServicePackage;
            Logger = exchangeServicePackage.Logger;

            // The timer is created disabled, then armed as a one-shot for one second. Each tick
            // re-arms it, so the interval counts from the end of the previous tick.
            _timerRequestorHealth = new Timer(OnTimerRequestorHealth, null, Timeout.Infinite, Timeout.Infinite);
            _timerRequestorHealth?.Change(1000, Timeout.Infinite);
        }
        /// <summary>
        /// An async void event handler: the body and the logging call are both wrapped in
        /// try/catch, so no exception escapes it.
        /// </summary>
        protected async void Requestor_OnRestRequestFeedback(object sender, RestRequestFeedbackDTO e)
        {
            try
            {
                if (_disposed)
                    return;
                var feedBack = e;
                // An end feedback whose start was seen copies its EndTime onto the stored
                // instance; one whose start was never seen is stored as it is. TryAdd ignores a
                // repeated id.
                if (feedBack.EndTime != null)
                {
                    if (_restRequestFeedbacks.TryGetValue(feedBack.Id, out var dto))
                    {
                        dto.EndTime = feedBack.EndTime;
                    }
                    else
                    {
                        _restRequestFeedbacks.TryAdd(feedBack.Id, feedBack);
                    }
                }
                else
                {
                    _restRequestFeedbacks.TryAdd(feedBack.Id, feedBack); // rest is starting
                }
                if (OnRestRequestFeedback != null)
                {
                    Invoke_OnRestRequestFeedback_OnBackgroundThread(feedBack);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(Requestor_OnRestRequestFeedback));
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Task.Run keeps the requestor's thread from waiting on handlers; handler exceptions are
        /// logged on that task.
        /// </summary>
        protected void Invoke_OnRestRequestFeedback_OnBackgroundThread(RestRequestFeedbackDTO newFeedBack)
        {
            Task.Run(async () =>
            {
                try
                {
                    OnRestRequestFeedback?.Invoke(this, newFeedBack);
                }
                catch (Exception ex)
                {
                    try
                    {
                        await Logger.Error(ex, nameof(Invoke_OnRestRequestFeedback_OnBackgroundThread));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Checking CurrentCount first lets a tick return at once instead of queuing behind one
        /// that is still running.
        /// </summary>
        private async void OnTimerRequestorHealth(object state)
        {
            try
            {
                // ==== 1) QUICK CHECKS BEFORE ENTERING MAIN PROCESSING ====

                // If semaphore is already held by another thread, skip this cycle.
                if (_slim.CurrentCount == 0)
                    return;

                try // try➋
                {
                    if (_disposed)
                        return;

                    // Enter exclusive section
                    await _slim.WaitAsync();

                    // ==== 2) CLEANUP / PARTITION LOGIC ====
                    var now = SWDateTime.UTCNow;
                    // The cutoff is one minute before now, whatever the variable name says.
                    // Entries started at or after it count as recent, and older ones are removed.
                    // Entries with no StartTime fall into neither list.
                    var twoMinutesAgo = now.AddMinutes(-1);

                    var recentFeedbacks = new List<RestRequestFeedbackDTO>();
                    var itemsToRemove = new List<long>();
                    var removeIdeal = 0;
                    // Partition dictionary contents
                    foreach (var kv in _restRequestFeedbacks)
                    {
                        // Counts every entry scanned; the count triggers the extra cleanup below.
                        removeIdeal++;
                        if (kv.Value.StartTime != null && kv.Value.StartTime >= twoMinutesAgo)
                        {
                            recentFeedbacks.Add(kv.Value);
                        }
                        if (kv.Value.StartTime != null && kv.Value.StartTime < twoMinutesAgo)
                        {
                            itemsToRemove.Add(kv.Key);
                        }
                    }

                    // ==== 3) GROUPING + COMPUTING ====
                    // Build a new list for sending, so we can also track what was reported
                    var healthDTOListToInvoke = new List<RequestorHealthDTO>();

                    // We'll track new set of reported IDs
                    var newlyReportedRequestorIds = new HashSet<string>();

                    // Group the "recentFeedbacks" by HttpRequestorId
                    foreach (var grp in recentFeedbacks.GroupBy(x => x.HttpRequestorId))
                    {
                        var requestCount = grp.Count();
                        // Milliseconds are summed, converted to seconds and rounded by
                        // Convert.ToInt32, which rounds halves to even. Requests of 400, 700 and
                        // 1400 ms total 2500 ms, or 2.5 s, which is reported as 2 with a count of
                        // 3.
                        var aggregatDurationInSeconds = Convert.ToInt32(grp.Sum(x => x.DurationInMilliseconds()) / 1000d);

                        healthDTOListToInvoke.Add(NodeIdHelper.Stamp(new RequestorHealthDTO(grp.Key, aggregatDurationInSeconds, requestCount), EngineStatics.NodeId));
                        newlyReportedRequestorIds.Add(grp.Key);
                    }

                    // Anything we previously reported but no longer in the new list => count=0
                    foreach (var missingId in _reportedRequestorIds.Where(x => !newlyReportedRequestorIds.Contains(x)))
                    {
                        // A requestor that had traffic last cycle but none now gets one report
                        // with zero duration and zero count. It is then left out of the tracked
                        // set, so the zero is sent only once.
                        healthDTOListToInvoke.Add(NodeIdHelper.Stamp(new RequestorHealthDTO(missingId, 0, 0), EngineStatics.NodeId));
                    }

                    // Update the tracked set

                    _reportedRequestorIds = newlyReportedRequestorIds;

                    // Remove old ones (while still under the lock)
                    itemsToRemove.ForEach(x => _restRequestFeedbacks.TryRemove(x, out var dummy));

                    // Handle extra-large dictionary cleanup
                    if (removeIdeal > 1000)
                    {
                        // Entries without a StartTime are never aged out above, so they are purged
                        // only when more than 1000 entries were scanned in this tick.
                        itemsToRemove.Clear();
                        itemsToRemove = _restRequestFeedbacks
                            .Where(x => x.Value.StartTime == null)
                            .Select(x => x.Key)
                            .ToList();
                        itemsToRemove.ForEach(x => _restRequestFeedbacks.TryRemove(x, out var dummy));
                    }

                    // _slim.Release() is in the finally block.

                    // ==== 4) INVOKE EVENTS ====
                    foreach (var healthDTO in healthDTOListToInvoke)
                    {
                        // Handlers run on the timer thread while the semaphore is still held, so a
                        // slow handler delays the next tick.
                        OnRequestorHealthUpdate?.Invoke(this, healthDTO);
                    }// try➋
                }
                catch (Exception) // try➋
                {
                }
                finally
                {
                    // Release the lock so other timer ticks can run 
                    _slim?.Release();

                    // Schedule next check
                    if (!_disposed)
                        _timerRequestorHealth?.Change(1000, Timeout.Infinite);
                }
            }
            catch (Exception ex) // try➊
            {
                try
                {
                    await Logger.Error(ex, nameof(OnTimerRequestorHealth));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Forwards a socket stability report with this object as the sender.
        /// </summary>
        public void OnBosSocketStabilityReport(object sender, Sockets.BosSocketStabilityEventArgs e)
        {
            BosSocketStabilityReport?.Invoke(this, e);
        }

        // Notify subscribders of a method that has T as a parameter ,but subscribes as a function returning Task
        public async Task NotifyChanged<T>(List<Func<T, Task>> mySubscribers, T item)
        {
            // Subscribers are awaited one at a time in list order. A callback that throws is
            // logged and the rest still run. Null entries are skipped, and nothing runs after
            // disposal.
            if (_disposed)
                return;

            foreach (var subscriber in mySubscribers)
            {
                if (subscriber != null)
                {
                    try
                    {
                        await subscriber(item);
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(NotifyChanged));
                    }
                }
            }
        }
        /// <summary>
        /// Works like NotifyChanged, except that every subscriber receives the same list instance.
        /// </summary>
        public async Task NotifyChanges<T>(List<Func<List<T>, Task>> mySubscribers, List<T> listOfItems)
        {
            if (_disposed)
                return;

            foreach (var subscriber in mySubscribers)
            {
                if (subscriber != null)
                {
                    try
                    {
                        await subscriber(listOfItems);
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(NotifyChanges));
                    }
                }
            }
        }

        /// <summary>
        /// The requestor passed to the constructor is owned here, so it is unhooked and then
        /// disposed. The timer field is set to null so that a tick already running cannot re-arm
        /// it.
        /// </summary>
        public virtual void Dispose()
        {
            _disposed = true;
            if (Requestor != null)
            {
                Requestor.OnRestRequestFeedback -= Requestor_OnRestRequestFeedback;
            }
            _timerRequestorHealth?.Dispose();
            _timerRequestorHealth = null;
            Requestor?.Dispose();
            _loggedWarningMessages.Clear();
        }

    }
}

/*
 * Holds the bookkeeping shared by every buffer type: an identity, a display name and configuration
 * string, a ring of recent per-item run times and a queue of dequeue timestamps from the last
 * minute. Derived buffers report each dequeue through ItemDequeued and each run time through
 * AddRuntime. GetBufferStatus turns these into a status snapshot, and DoHouseKeeping prunes stale
 * timestamps for buffers that have stopped dequeuing.
 */
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MITEVEX.Utilities.Buffers;

public abstract class SWBufferBase
{
    private int _numberOfRuntimeObservations = 50;
    /// <summary>
    /// Sized by _numberOfRuntimeObservations, whose field initializer runs before the constructor
    /// body creates this ring.
    /// </summary>
    private CircularBuffer _millisecondsRuntimes;
    /// <summary>
    /// Timestamps in dequeue order; its Count is read as the throughput of the last minute, so
    /// stale entries inflate it until they are pruned.
    /// </summary>
    private ConcurrentQueue<DateTime> _itemsDequeuedInLastMinute = new ConcurrentQueue<DateTime>();

    protected int _boundedChannelCapacity = 10;
    protected ILogger _logger;
    protected readonly IBufferManager _bufferManager;

    public abstract int Length { get; }
    public Guid Id { get; } = Guid.NewGuid();
    public DateTime UTCTimeWhenActionRan { get; protected set; } = DateTime.MinValue;

    protected SWBufferBase(ILogger logger, IBufferManager bufferManager)
    {
        _millisecondsRuntimes = new CircularBuffer(_numberOfRuntimeObservations);
        _logger = logger;
        _bufferManager = bufferManager;
    }
    public string Name { get; set; }
    public string Configuration { get; protected set; }
    public HashSet<BufferConfig> BufferConfiguration { get; protected set; } = new HashSet<BufferConfig>();
    protected void SetConfigDisplayString(string textToAppend = "")
    {
        // Joins the configs with a pipe and appends the extra text; a HashSet has no defined
        // order, so the order of the parts may vary.
        Configuration = $"{string.Join("|", BufferConfiguration.Select(x => x.ToString()))}{textToAppend}";
    }        
    public bool DiscardWork { get; internal set; }
    public abstract void DiscardContentsOnce();
    /// <summary>
    /// Pruning walks only from the head, so it relies on stamps arriving in time order; stamps more
    /// than a minute older than the given time are dropped.
    /// </summary>
    protected void ItemDequeued(DateTime now)
    {
        _itemsDequeuedInLastMinute.Enqueue(now);
        DateTime minutePassedAway = now.AddMinutes(-1); //remove expired items

        while (_itemsDequeuedInLastMinute.TryPeek(out DateTime stamp) && stamp < minutePassedAway)
        {
            _itemsDequeuedInLastMinute.TryDequeue(out _);
        }
    }
    protected void AddRuntime(double milliseconds)
    {
        _millisecondsRuntimes.AddOrOverride(milliseconds);
    }    
    public BufferStatus GetBufferStatus()
    {            
        var result = new BufferStatus();
        result.Id = Id;
        result.Name = Name;
        result.Configuration = Configuration;
        result.Length = Length;
        result.AvgRuntime = GetAverageRuntime();
        result.ThroughputInLastMinute = _itemsDequeuedInLastMinute.Count;
        // Average milliseconds times items per minute, divided by 60000 ms and multiplied by 100,
        // gives the percent of the last minute spent running: 12 ms over 100 items gives 1200 /
        // 600 = 2.0.
        result.PercentUsed = Math.Round(((result.AvgRuntime * result.ThroughputInLastMinute) / 600d), 1);
        result.DiscardWork = this.DiscardWork;
        result.UTCTimeWhenActionRan = this.UTCTimeWhenActionRan;

        return result;
    }
    private double GetAverageRuntime()
    {
        return _millisecondsRuntimes.GetAverage();
    }

    /// <summary>
    /// Compares against DateTime.UtcNow, so stamps passed to ItemDequeued are expected in UTC.
    /// After stamps older than a minute are dropped, any stamp left that lies more than two minutes
    /// either side of now clears the whole queue.
    /// </summary>
    internal void DoHouseKeeping()
    {
        // Remove items from _itemsDequeuedInLastMinute that are older than 1 minute
        DateTime cutoff = DateTime.UtcNow.AddMinutes(-1);

        while (_itemsDequeuedInLastMinute.TryPeek(out DateTime timestamp) && timestamp < cutoff)
        {
            _itemsDequeuedInLastMinute.TryDequeue(out _);
        }

        // Clear if items are significantly beyond current time (corruption indicator)
        if (_itemsDequeuedInLastMinute.Count > 0)
        {
            DateTime clockSkewMin = DateTime.UtcNow.AddMinutes(-2);
            DateTime clockSkewMax = DateTime.UtcNow.AddMinutes(2);

            // Convert queue to array to validate a snapshot
            var items = _itemsDequeuedInLastMinute.ToArray();
            bool hasSignificantlyBadTimestamps = false;

            foreach (var item in items)
            {
                if (item < clockSkewMin || item >= clockSkewMax)
                {
                    hasSignificantlyBadTimestamps = true;
                    break;
                }
            }

            // Clear entire queue if corruption detected
            if (hasSignificantlyBadTimestamps)
            {
                _itemsDequeuedInLastMinute.Clear();
            }
        }
    }

    internal virtual void Dispose()
    {
            
    }
}

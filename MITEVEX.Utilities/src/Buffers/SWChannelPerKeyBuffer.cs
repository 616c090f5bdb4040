/*
 * Gives each key returned by the key function its own bounded channel, created on the first item
 * for that key, and in a full channel the oldest item is dropped rather than the writer waiting.
 * Each ProcessItems call drains one channel and runs the action only on the last non-null item it
 * read, so a burst for one key collapses into one action on its newest value, followed by the
 * optional delay. Runtime recording is serialized by a semaphore because channels for different
 * keys can finish at the same time. Unlike the single-channel buffers, Enqueue never asks the
 * buffer manager for a queue-length diagnostic.
 */
using System.Threading.Channels;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities.Buffers;

public class SWChannelPerKeyBuffer<T> : SWBuffer<T>
{
    protected SWConcDictionary<string, Channel<T>> _channels = new();
    /// <summary>
    /// May be null; the channels are then still drained, but no action runs.
    /// </summary>
    protected Func<T, Task>? _asyncActionToRunOnLastItem;
    protected Func<T, string>? _getKeyFunction;
    
    public override int Length
    {
        get
        { 
            return GetLength();
        }
    }
    
    /// <summary>
    /// Pause after each action, in milliseconds; zero skips it, and the constructor rejects
    /// negative values.
    /// </summary>
    protected int _millisecondDelay;

    internal static SWChannelPerKeyBuffer<T> OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(ILogger logger, IBufferManager bufferManager, Func<T, Task>? asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, Func<T, string> getKey, string name, Func<T, bool>? filterOutBeforeEnqueue)
    {
        return new SWChannelPerKeyBuffer<T>(logger, bufferManager, asyncActionToRunOnLastItem, millisecondDelayAfterEachRunAction, getKey, name, filterOutBeforeEnqueue);
    }

    /// <summary>
    /// Starts with one free slot, so only one AddRuntime call runs at a time.
    /// </summary>
    protected SemaphoreSlim _semaphore = new(1);

    /// <summary>
    /// No processing starts here; Enqueue starts one per key when that key's channel is created.
    /// </summary>
    protected SWChannelPerKeyBuffer(ILogger logger, IBufferManager bufferManager, Func<T, Task>? asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, Func<T, string> getKey, string name, Func<T, bool>? filterOutBeforeEnqueue) : base(logger, bufferManager)
    {
        _asyncActionToRunOnLastItem = asyncActionToRunOnLastItem;
        
        if (millisecondDelayAfterEachRunAction < 0)
            throw new ArgumentException($"Parameter '{nameof(millisecondDelayAfterEachRunAction)}' can't be negative.");
        
        _millisecondDelay = millisecondDelayAfterEachRunAction;
        _getKeyFunction = getKey;
        Name = name;
        _filterOutBeforeEnqueue = filterOutBeforeEnqueue;

        // Last is listed only when an action exists; Multi, Drop and Delay are listed regardless.
        if (asyncActionToRunOnLastItem != null)
        {
            BufferConfiguration.Add(BufferConfig.Last);
        }
        
        BufferConfiguration.Add(BufferConfig.Multi);
        BufferConfiguration.Add(BufferConfig.Drop);
        BufferConfiguration.Add(BufferConfig.Delay);
        SetConfigDisplayString("|" + _millisecondDelay);
    }

    /// <summary>
    /// Sum of queued items over all keys, e.g. 3 waiting for key A and 0 for key B gives 3; zero
    /// once disposed.
    /// </summary>
    private int GetLength()
    {
        if (_completed)
            return 0;
        
        var count = 0;
        foreach (var keyValuePair in _channels) // Creates Memory
        {
            count += keyValuePair.Value?.Reader?.Count ?? 0;
        }
        
        return count;
    }

    public override async Task Enqueue(T item)
    {
        if (_completed)
            return;
        
        if (_filterOutBeforeEnqueue != null && _filterOutBeforeEnqueue(item)) 
            return; // Discard the item because the filter says no.
        
        // A null key drops the item, so the key function can be used to reject items.
        var key = _getKeyFunction(item);
        
        if (key == null)
            return; // Swallow the message.

        // The first item for a key creates its channel with the base capacity and DropOldest,
        // registers it and starts processing it.
        if (_channels.TryGetValue(key, out var channel) == false)
        {
            channel = Channel.CreateBounded<T>(new BoundedChannelOptions(_boundedChannelCapacity) { FullMode = BoundedChannelFullMode.DropOldest });
            _channels.TryAdd(key, channel);
            StartProcessing(channel);
        }
        
        // With DropOldest this write never waits; on a full channel the oldest queued item for
        // this key is removed.
        await channel.Writer.WriteAsync(item);
    }

    protected override async Task ProcessItems(Channel<T> channel)
    {
        try
        {
            T? lastItem = default;

            // Worked example: with A1, A2 and A3 queued, all three are read and only A3 reaches
            // the action.
            while (channel.Reader.TryRead(out T? item))
            {
                if (item != null)
                {
                    lastItem = item;
                    item = default;
                }
            }
            
            // We need single-mindedness for when we get to the shutdown process - which we can reliably do when we do it one by one
            // Don't run the action on the thing, but still consume items
            if (DiscardWork)
                return;

            if (lastItem != null)
            {
                if (_asyncActionToRunOnLastItem != null) // I don't have enough constructors.
                {
                    _stopWatch.Restart();

                    await _asyncActionToRunOnLastItem(lastItem);

                    _stopWatch.Stop();
                    
                    var utcNow = DateTime.UtcNow;
                    
                    // Called once per action, not once per item read, so collapsed items are not
                    // counted.
                    ItemDequeued(utcNow);
                    
                    UTCTimeWhenActionRan = utcNow;

                    var elapsedMilliseconds = _stopWatch.Elapsed.TotalMilliseconds;
                    
                    // Added to the lock because Runtime should only be added once at a time after the action completes.
                    await _semaphore.WaitAsync();
                    try
                    {
                        AddRuntime(elapsedMilliseconds);
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                    
                    
                    // Runs after the runtime is recorded, so the delay is not counted in the
                    // average runtime.
                    if (_millisecondDelay > 0)
                    {
                        await Task.Delay(_millisecondDelay);
                    }
                    
                    lastItem = default; // move on.
                }
            }
        }
        catch (Exception ex)
        {
            await _logger.Error("SWBuffer " + GetType().Name + " caught an exception whilst processing a message. exInner.ToString(): " + ex);
        }
    }

    /// <summary>
    /// Drains every key's channel without running any action.
    /// </summary>
    public override void DiscardContentsOnce()
    {
        // Discard all remaining items.
        foreach (var keyValuePair in _channels)
        {
            if (keyValuePair.Value?.Reader != null)
                if (keyValuePair.Value.Reader.Count > 0)
                    while (keyValuePair.Value.Reader.TryRead(out T? _))
                    {
                        // Keep consuming anything that's still in the queue.
                    }
        }
    }

    internal override void Dispose()
    {
        if (_completed)
            return;
        
        _completed = true;

        // Don't allow new stuff to be enqueued to the channel.
        foreach (var keyValuePair in _channels)
        {
            // Completing every writer before clearing the map means no channel stays writable once
            // it is unreachable.
            keyValuePair.Value?.Writer?.TryComplete();
        }

        _asyncActionToRunOnLastItem = null;
        
        _channels.Clear();

        base.Dispose();
    }
}

/*
 * Keeps a single bounded channel that drops its oldest item when full, and runs the action only on
 * the newest item present when a drain runs. Each ProcessItems call reads until the channel is
 * momentarily empty, keeps the last non-null item, and, unless DiscardWork is set, runs and times
 * the action on it and then waits the configured delay. The constructor validates its arguments,
 * builds the channel and passes it to StartProcessing, so the buffer is live once construction
 * returns. Enqueue filters, writes and, in non-debug builds, reports the length to the buffer
 * manager; Dispose completes the writer and drops the action.
 */
using System.Threading.Channels;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities.Buffers;
    
public class SWLastItemBuffer<T> : SWSingleActionBuffer<T>
{
    /// <summary>
    /// Assigned in the constructor before processing starts.
    /// </summary>
    protected Channel<T> _channel = default!;
    
    public override int Length
    {
        get { return _channel?.Reader?.Count ?? 0; }
    }
    
    /// <summary>
    /// Delay in milliseconds after each action; zero skips it.
    /// </summary>
    protected int _millisecondDelay;

    internal static SWLastItemBuffer<T> OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(ILogger logger, IBufferManager bufferManager, Func<T, Task>? asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, string name, Func<T, bool>? filterOutBeforeEnqueue)
    {
        return new SWLastItemBuffer<T>(logger, bufferManager, asyncActionToRunOnLastItem, millisecondDelayAfterEachRunAction, name, filterOutBeforeEnqueue);
    }

    private SWLastItemBuffer(ILogger logger, IBufferManager bufferManager, Func<T, Task>? asyncActionToRunOnLastItem, int millisecondDelayAfterEachRunAction, string name, Func<T, bool>? filterOutBeforeEnqueue) : base(logger, bufferManager)
    {
        // The action is checked before the delay, so a call with both invalid reports the missing
        // action.
        if (asyncActionToRunOnLastItem == null)
            throw new ArgumentException("AsyncActionToRunOnLastItem cannot be null for this type of bufffer.");
        
        AsyncActionToRun = asyncActionToRunOnLastItem;
        
        if (millisecondDelayAfterEachRunAction < 0)
            throw new ArgumentException("Parameter '" + nameof(millisecondDelayAfterEachRunAction) + "' must be non-negative.");
        
        _millisecondDelay = millisecondDelayAfterEachRunAction;
        Name = name;
        _filterOutBeforeEnqueue = filterOutBeforeEnqueue;

        // Capacity comes from the base class; DropOldest makes a full channel discard its oldest
        // item, so writers never wait.
        var boundedChannelOptions = new BoundedChannelOptions(_boundedChannelCapacity);
        boundedChannelOptions.FullMode = BoundedChannelFullMode.DropOldest;
        _channel = Channel.CreateBounded<T>(boundedChannelOptions);
        BufferConfiguration.Add(BufferConfig.Last);
        BufferConfiguration.Add(BufferConfig.Drop);
        BufferConfiguration.Add(BufferConfig.Delay);
        SetConfigDisplayString("|" + _millisecondDelay);
        
        // end of the constructor, start the loop
        StartProcessing(_channel);
    }

    public override async Task Enqueue(T item)
    {
        if (_completed)
            return;
        
        if (_filterOutBeforeEnqueue != null && _filterOutBeforeEnqueue(item)) 
            return; // Discard the item because the filter says no.

        // Guards the window before the constructor assigns the channel.
        if (_channel == null)
            return;
        
        await _channel.Writer.WriteAsync(item);
        
        
        if (BuildConfigStatics.IsDebug == false)
        {
            // The reported length is at most the channel capacity, because overflow drops old
            // items.
            await _bufferManager.CheckQueueLengthAndRunQuickDiagnosticIfNecessary(Length, Name);
        }
    }

    protected override async Task ProcessItems(Channel<T> channel)
    {
        try
        {
            T? lastItem = default;

            // Worked example: items 1, 2 and 3 queued give lastItem 3; items 1 and 2 are consumed
            // without any action.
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
            if (DiscardWork == false)
                if (lastItem != null)
                {
                    if (AsyncActionToRun != null) // I don't have enough constructors.
                    {
                        _stopWatch.Restart();

                        await AsyncActionToRun(lastItem);

                        _stopWatch.Stop();
                        
                        var utcNow = DateTime.UtcNow;
                        
                        // Counted once per action, not once per item read.
                        ItemDequeued(utcNow);
                        
                        UTCTimeWhenActionRan = utcNow;

                        var elapsedMilliseconds = _stopWatch.Elapsed.TotalMilliseconds;

                        AddRuntime(elapsedMilliseconds);
                        
                        
                        // Items written during the action or this delay stay in the channel and
                        // are not seen by this call.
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
    
    public override void DiscardContentsOnce()
    {
        // Drops what is queued now without running the action.
        if (_channel.Reader.Count > 0)
            while (_channel.Reader.TryRead(out T? _))
            {
                // Keep consuming anything that's still in the queue.
            }
    }

    internal override void Dispose()
    {
        if (_completed)
            return;
        
        _completed = true;

        // Completes the writer so later writes fail; queued items can still be read.
        _channel.Writer.TryComplete();
        
        AsyncActionToRun = null;

        base.Dispose();
    }
}

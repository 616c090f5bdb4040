/*
 * Runs an async action on every enqueued item, in arrival order, through an unbounded channel. The
 * constructor hands that channel to StartProcessing, and each ProcessItems call drains whatever is
 * readable, timing each action and recording its dequeue time and runtime. While DiscardWork is
 * set, items are still read but dropped without running the action. Dispose marks the buffer
 * completed, completes the writer and drops the action, after which Enqueue returns without
 * writing.
 */
using System.Threading.Channels;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities.Buffers;

public class SWAllItemsBuffer<T> : SWSingleActionBuffer<T>
{
    protected Channel<T> _channel = Channel.CreateUnbounded<T>();

    public override int Length
    {
        get { return _channel?.Reader?.Count ?? 0; }
    }

    internal static SWAllItemsBuffer<T> OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(ILogger logger, IBufferManager bufferManager, Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool>? filterOutBeforeEnqueue)
    {
        return new SWAllItemsBuffer<T>(logger, bufferManager, asyncActionToRunOnAllItems, name, filterOutBeforeEnqueue);
    }

    private SWAllItemsBuffer(ILogger logger, IBufferManager bufferManager, Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool>? filterOutBeforeEnqueue) : base(logger, bufferManager)
    {
        // Checked before any field is set, so a null action never yields a half-built buffer.
        if (asyncActionToRunOnAllItems == null)
            throw new ArgumentException("AsyncActionToRunOnAllItems cannot be null for this type of bufffer.");

        AsyncActionToRun = asyncActionToRunOnAllItems;
        Name = name;
        _filterOutBeforeEnqueue = filterOutBeforeEnqueue;
        BufferConfiguration.Add(BufferConfig.All);
        
        // Empty suffix because this buffer has no delay, unlike the delaying buffers, which pass
        // "|" plus their delay.
        SetConfigDisplayString("");
        
        // end of the constructor, start the loop
        StartProcessing(_channel);
    }

    public override async Task Enqueue(T item)
    {
        if (_completed)
            return;
        
        if (_filterOutBeforeEnqueue != null && _filterOutBeforeEnqueue(item)) 
            return; // Discard the item because the filter says no.
        
        // The channel is unbounded, so this write never waits for space.
        await _channel.Writer.WriteAsync(item);
        
        
        // In non-debug builds the buffer manager sees the new length after every write.
        if (BuildConfigStatics.IsDebug == false)
        {
            await _bufferManager.CheckQueueLengthAndRunQuickDiagnosticIfNecessary(Length, Name);
        }
    }

    protected override async Task ProcessItems(Channel<T> channel)
    {
        try
        {
            // Stops as soon as the channel is momentarily empty, not when it is completed.
            while (channel.Reader.TryRead(out T? item))
            {
                // We need single-mindedness for when we get to the shutdown process - which we can reliably do when we do it one by one
                // Don't run the action on the thing, but still consume items
                if (DiscardWork == false)
                {
                    if (item != null)
                    {
                        if (AsyncActionToRun != null) // I don't have enough constructors.
                        {
                            _stopWatch.Restart();

                            // An exception here leaves the loop and is logged below; items still
                            // queued stay in the channel and are not read by this call.
                            await AsyncActionToRun(item);

                            _stopWatch.Stop();
                            
                            // One timestamp feeds both the dequeue statistics and
                            // UTCTimeWhenActionRan, so they agree.
                            var utcNow = DateTime.UtcNow;
                            
                            ItemDequeued(utcNow);
                            
                            UTCTimeWhenActionRan = utcNow;

                            // Elapsed covers only the awaited action, not the reading of items.
                            var elapsedMilliseconds = _stopWatch.Elapsed.TotalMilliseconds;

                            AddRuntime(elapsedMilliseconds);
                            item = default; // move on.
                        }
                    }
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
        // Empties only what is queued now, without running the action; later writes are processed
        // normally.
        if (_channel.Reader.Count > 0)
        {
            while (_channel.Reader.TryRead(out T? _))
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

        // Later writes fail, but items already in the channel can still be read.
        _channel.Writer.TryComplete();
        
        AsyncActionToRun = null;

        base.Dispose();
    }
}

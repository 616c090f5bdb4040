/*
 * Runs the action inline, on the caller's task, inside Enqueue, with no channel or queue in
 * between. The constructor never calls StartProcessing, so ProcessItems does nothing, and
 * DiscardContentsOnce has nothing to drain. The only state kept is the completed flag, the dequeue
 * statistics and the time the action last ran.
 */
using System.Threading.Channels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities.Buffers;

/// <summary>
/// Used for choke points
/// </summary>
/// <typeparam name="T"></typeparam>
public class SWStraightThroughBuffer<T> : SWSingleActionBuffer<T>
{
    internal static SWStraightThroughBuffer<T> OnlyTheBufferManagerShouldUseThisMethodToCreateBuffers(ILogger logger, IBufferManager bufferManager, Func<T, Task> asyncActionToRunOnAllItems, string name,
        Func<T, bool>? filterOutBeforeEnqueue)
    {
        return new SWStraightThroughBuffer<T>(logger, bufferManager, asyncActionToRunOnAllItems, name, filterOutBeforeEnqueue);
    }

    private SWStraightThroughBuffer(ILogger logger, IBufferManager bufferManager, Func<T, Task> asyncActionToRunOnAllItems, string name, Func<T, bool>? filterOutBeforeEnqueue) : base(logger, bufferManager)
    {
        AsyncActionToRun = asyncActionToRunOnAllItems;
        _filterOutBeforeEnqueue = filterOutBeforeEnqueue;
        Name = name;
        
        // Accepts a null action, and only leaves out the All flag when it is null.
        if (asyncActionToRunOnAllItems != null)
            BufferConfiguration.Add(BufferConfig.All);
        
        SetConfigDisplayString("");
    }

    // We don't actually have a buffer in this one, so the length is always zero.
    public override int Length
    {
        get
        {
            return 0;
        }
    }
    
    public override async Task Enqueue(T item)
    {
        if (_completed)
            return;
        
        if (_filterOutBeforeEnqueue != null && _filterOutBeforeEnqueue(item)) 
            return; // Discard the item because the filter says no.
        
        // Exceptions from the action reach the caller of Enqueue, unlike the channel buffers,
        // which catch and log them. No stopwatch runs here, so no runtime is recorded for this
        // buffer.
        await AsyncActionToRun(item);
        
        var utcNow = DateTime.UtcNow;
        
        // Recorded only after the action completes, so a failed action is not counted.
        ItemDequeued(utcNow);
        
        UTCTimeWhenActionRan = utcNow;
    }
    
    protected override Task ProcessItems(Channel<T> channel)
    {
        return Task.CompletedTask;
    }
    public override void DiscardContentsOnce()
    {
         // no-op
    }
    
    internal override void Dispose()
    {
        // Only sets the completed flag, so later Enqueue calls return at once without running the
        // action.
        if (_completed)
            return;
        
        _completed = true;
        
        base.Dispose();
    }
}

using System;
using System.Diagnostics;
using System.Threading.Channels;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities.Buffers;

public abstract class SWBuffer<T> : SWBufferBase
{
    protected bool _completed;
    protected Func<T, bool> _filterOutBeforeEnqueue;

    protected SWBuffer(ILogger logger, IBufferManager bufferManager) : base(logger, bufferManager)
    {
        _stopWatch = new Stopwatch();
    }

    protected Stopwatch _stopWatch;    


    public abstract Task Enqueue(T item);

    public bool IsDisposed => _completed;

    /// <summary>
    /// Runs the buffer's action on one item at once, outside the queue; buffers without a single
    /// action queue it instead.
    /// </summary>
    public Task PassValueToCallback(T item) =>
        this is SWSingleActionBuffer<T> { AsyncActionToRun: { } action } ? action(item) : Enqueue(item);

    /// <summary>
    /// Waits until everything queued has been taken off the queue, or the buffer is disposed.
    /// </summary>
    public async Task EnsureVIsDrained()
    {
        while (!_completed && Length > 0)
            await Task.Delay(10).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts one background reader per call. It runs until the channel's writer completes and the
    /// channel is drained. Any exception ends processing for good after logging, and failures while
    /// logging are swallowed.
    /// </summary>
    protected void StartProcessing(Channel<T> channel)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                while (await channel.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    // ProcessItems has to consume what it can read. If it returns without reading,
                    // WaitToReadAsync completes at once and the loop spins.
                    await ProcessItems(channel);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error("SWBuffer " + this.GetType().Name + " caught an exception on the thread that does its processing. ex.ToString(): " + ex?.ToString(), "StartProcessing");
                }
                catch (Exception)
                {

                }
            }
        });
    }

    protected abstract Task ProcessItems(Channel<T> channel);

    internal override void Dispose()
    {
        _filterOutBeforeEnqueue = null;
    }
}

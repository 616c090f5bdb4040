/*
 * Adds to the buffer one settable async action that PassValueToCallback can run directly,
 * bypassing the queue.
 */
using System;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities.Buffers;

public abstract class SWSingleActionBuffer<T> : SWBuffer<T>
{
    public Func<T, Task> AsyncActionToRun { get; protected set; }

    protected SWSingleActionBuffer(ILogger logger, IBufferManager bufferManager) : base(logger, bufferManager)
    {
    }
}

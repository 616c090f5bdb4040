using Microsoft.Extensions.Logging;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.Database.Types;

/// <summary>
/// Creates <see cref="TracedSemaphoreSlim"/> instances for the services in this
/// assembly.
/// </summary>
public static class SemaphoreFactory
{
    /// <summary>
    /// Creates a semaphore that captures stack traces, without a logger.
    /// </summary>
    public static TracedSemaphoreSlim CreateSemaphoreSlim(
        int initialCount,
        int maxCount,
        ILoggerFactory factory,
        string name,
        IDispatcher? dispatcher = null,
        TimeSpan? slowWaitThreshold = null )
        => new( initialCount, maxCount, name, captureStackTraces: true );
}

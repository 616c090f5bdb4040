using System;
using System.Threading;
using System.Threading.Tasks;

namespace BriveZa.DevTools;

/// <summary>
/// Raises exceptions that nothing catches, each by its own route, for the Exception Testing dev
/// tool: so the program's handlers for unobserved and unhandled exceptions can be watched.
/// </summary>
public static class ExceptionTestingHelper
{
    /// <summary>
    /// The exception leaves an async void method and goes to the synchronization context.
    /// </summary>
    public static void ThrowUnhandledExceptionFromAsyncVoid() => ThrowAsync();

    private static async void ThrowAsync()
    {
        await Task.Yield();
        throw new InvalidOperationException("Unhandled exception thrown from an async void method.");
    }

    /// <summary>
    /// The exception is thrown on a thread-pool thread by a System.Threading.Timer callback.
    /// </summary>
    public static void ThrowUnhandledExceptionInThreadingTimer()
    {
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            timer?.Dispose();
            throw new InvalidOperationException("Unhandled exception thrown in a System.Threading.Timer callback.");
        }, null, 0, Timeout.Infinite);
    }

    /// <summary>
    /// The exception faults a task nobody awaits; it surfaces as an unobserved task exception
    /// once the task is collected.
    /// </summary>
    public static void ThrowUnhandledExceptionInTask() =>
        Task.Run(() => throw new InvalidOperationException("Unhandled exception thrown in Task.Run."));
}

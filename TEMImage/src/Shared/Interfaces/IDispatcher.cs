using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace TEMImage.Shared.Interfaces;

/// <summary>Runs work on the UI thread or in the background.</summary>
public interface IDispatcher
{
    /// <summary>
    /// Queues the action without waiting for it.
    /// </summary>
    void Post(Action action, DispatcherPriority priority = default);
    T Invoke<T>(Func<T> action, DispatcherPriority priority = default);
    Task<T> InvokeAsync<T>(Func<Task<T>> action, DispatcherPriority priority = default);
    Task InvokeAsync(Action action, DispatcherPriority priority = default);
    Task<T> InvokeAsync<T>(Func<T> action, DispatcherPriority priority = default);
    Task InvokeAsync(Func<Task> action, DispatcherPriority priority = default);
    /// <summary>
    /// True when the caller is already on the UI thread.
    /// </summary>
    bool CheckAccess();
    Task PostAsync(Func<Task> action, DispatcherPriority priority = default);
    /// <summary>
    /// The two RunInBackground overloads run the work off the UI thread and take a cancellation
    /// token.
    /// </summary>
    Task<T> RunInBackground<T>(Func<Task<T>> work, CancellationToken ct = default);
    Task RunInBackground(Func<Task> work, CancellationToken ct = default);
}

/*
 * Forwards UI-thread requests to Avalonia's Dispatcher.UIThread, so code that depends on
 * IDispatcher can post, invoke synchronously or await work on the UI thread without referencing
 * Avalonia. Invoke blocks the caller until the delegate returns. PostAsync behaves like
 * InvokeAsync, and its task completes when the delegate's task does. The two RunInBackground
 * overloads skip the dispatcher entirely and run the work on the thread pool.
 */
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

namespace TEMImage.Shared.Services.AvaloniaServices;

public class AvaloniaDispatcher : IDispatcher
{
    public void Post(Action action, DispatcherPriority priority = default) =>
        Dispatcher.UIThread.Post(action, priority);

    public T Invoke<T>(Func<T> action, DispatcherPriority priority = default) =>
        Dispatcher.UIThread.Invoke(action, priority);

    public Task<T> InvokeAsync<T>(Func<Task<T>> action, DispatcherPriority priority = default) =>
        Dispatcher.UIThread.InvokeAsync(action, priority);

    /// <summary>
    /// DispatcherOperation is not itself a Task, so GetTask adapts it for callers that await
    /// completion.
    /// </summary>
    public Task InvokeAsync(Action action, DispatcherPriority priority = default) =>
        Dispatcher.UIThread.InvokeAsync(action, priority).GetTask();

    public Task<T> InvokeAsync<T>(Func<T> action, DispatcherPriority priority = default) =>
        Dispatcher.UIThread.InvokeAsync(action, priority).GetTask();

    public Task InvokeAsync(Func<Task> action, DispatcherPriority priority = default) =>
        Dispatcher.UIThread.InvokeAsync(action, priority);

    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public Task PostAsync(Func<Task> action, DispatcherPriority priority = default) =>
        Dispatcher.UIThread.InvokeAsync(action, priority);

    /// <summary>
    /// The token only cancels a run that has not started yet; running work must observe it itself.
    /// </summary>
    public Task<T> RunInBackground<T>(Func<Task<T>> work, CancellationToken ct = default) =>
        Task.Run(work, ct);

    public Task RunInBackground(Func<Task> work, CancellationToken ct = default) =>
        Task.Run(work, ct);
}

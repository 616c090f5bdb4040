/*
 * Abstracts the UI thread. It can check access, post actions with an optional priority, invoke a
 * function and await its result, run queued jobs, and create timers that raise Tick at their
 * Interval.
 */
using System;
using System.Threading.Tasks;

namespace MITEVEX.Core.ViewModels.Services.Platform;

public enum UiDispatcherPriority
{
    Background
}

public interface IUiDispatcher
{
    bool CheckAccess();
    void Post(Action action);
    void Post(Action action, UiDispatcherPriority priority);
    Task<T> InvokeAsync<T>(Func<T> callback);
    void RunJobs();
    IUiTimer CreateTimer();
}

public interface IUiTimer
{
    event EventHandler? Tick;
    TimeSpan Interval { get; set; }
    bool IsEnabled { get; }
    void Start();
    void Stop();
}

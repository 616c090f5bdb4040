/*
 * Shared paging constants and the scheduler that delivers notifications.
 */
using System;
using System.Reactive.Concurrency;
using ReactiveUI;

namespace VirtualGrid.Avalonia.ViewModels;

public static class DataGridDefaults
{
    private static IScheduler _notificationScheduler;
    public const int PageSize = 60;
    public const int MaxTrackedPages = 3;
    public static IScheduler NotificationScheduler
    {
        // Falls back to ReactiveUI's main-thread scheduler, then to immediate execution, until a
        // non-null scheduler is assigned.
        get => _notificationScheduler ?? RxApp.MainThreadScheduler ?? Scheduler.Immediate;
        set => _notificationScheduler = value ?? throw new ArgumentNullException(nameof(value));
    }
}

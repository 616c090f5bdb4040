using System.Reactive.Concurrency;

namespace ReactiveUI
{
    /// <summary>
    /// Both properties forward to RxSchedulers, so setting them here changes the schedulers
    /// RxSchedulers returns everywhere.
    /// </summary>
    public static class RxApp
    {
        public static IScheduler MainThreadScheduler
        {
            get => global::ReactiveUI.Reactive.RxSchedulers.MainThreadScheduler;
            set => global::ReactiveUI.Reactive.RxSchedulers.MainThreadScheduler = value;
        }

        public static IScheduler TaskpoolScheduler
        {
            get => global::ReactiveUI.Reactive.RxSchedulers.TaskpoolScheduler;
            set => global::ReactiveUI.Reactive.RxSchedulers.TaskpoolScheduler = value;
        }
    }
}

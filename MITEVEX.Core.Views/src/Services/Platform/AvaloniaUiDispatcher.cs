using Avalonia.Threading;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.Views.Services.Platform;

/// <summary>
/// The view models' UI dispatcher on Avalonia's UI thread.
/// </summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    public void Post(Action action, UiDispatcherPriority priority) =>
        Dispatcher.UIThread.Post(action, priority == UiDispatcherPriority.Background ? DispatcherPriority.Background : DispatcherPriority.Normal);

    public Task<T> InvokeAsync<T>(Func<T> callback) => Dispatcher.UIThread.InvokeAsync(callback).GetTask();

    public void RunJobs() => Dispatcher.UIThread.RunJobs();

    public IUiTimer CreateTimer() => new Timer();

    private sealed class Timer : IUiTimer
    {
        private readonly DispatcherTimer _timer = new();

        public event EventHandler? Tick
        {
            add => _timer.Tick += value;
            remove => _timer.Tick -= value;
        }

        public TimeSpan Interval
        {
            get => _timer.Interval;
            set => _timer.Interval = value;
        }

        public bool IsEnabled => _timer.IsEnabled;

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();
    }
}

/*
 * Runs one background restoration of dashboard state after the layout is initialised, and lets it
 * be stopped. DashboardRestorationLifetime starts the restore under its own cancellation source,
 * and StopAsync cancels it and waits for it. DashboardStartupInitialization awaits the layout
 * initialiser before it calls Start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Dashboards
{
    internal sealed class DashboardRestorationLifetime
    {
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cancellation = new();
        private Task _restorationTask = Task.CompletedTask;
        private Task? _stopTask;
        private bool _started;

        internal void Start(Func<CancellationToken, Task> restoreState)
        {
            lock (_gate)
            {
                // A second Start throws. A Start that comes after StopAsync counts as started but
                // runs nothing.
                if (_started)
                    throw new InvalidOperationException("Dashboard restoration has already started.");

                _started = true;
                if (_stopTask is not null)
                    return;

                _restorationTask = RunRestorationAsync(restoreState, _cancellation.Token);
            }
        }

        internal Task StopAsync()
        {
            lock (_gate)
            {
                // Every call returns one shared task, which waits for the restoration task that
                // existed at the first call.
                return _stopTask ??= StopCoreAsync(_restorationTask);
            }
        }

        private static async Task RunRestorationAsync(
            Func<CancellationToken, Task> restoreState,
            CancellationToken cancellationToken)
        {
            try
            {
                // Yielding lets Start return and release its lock before the restore body runs.
                await Task.Yield();
                cancellationToken.ThrowIfCancellationRequested();
                // Only a cancellation caused by this token is swallowed below; any other failure
                // reaches whoever awaits StopAsync.
                await restoreState(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        private async Task StopCoreAsync(Task restorationTask)
        {
            _cancellation.Cancel();
            try
            {
                await restorationTask.ConfigureAwait(false);
            }
            finally
            {
                // The source is disposed only after the restoration has ended, even if it failed.
                _cancellation.Dispose();
            }
        }
    }

    internal static class DashboardStartupInitialization
    {
        internal static async Task InitializeLayoutBeforeRestoringStateAsync(
            DashboardRestorationLifetime restorationLifetime,
            Func<Task> initializeLayout,
            Func<CancellationToken, Task>? restoreState)
        {
            await initializeLayout();
            if (restoreState is not null)
                restorationLifetime.Start(restoreState);
        }
    }
}

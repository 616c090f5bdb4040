/*
 * Shows one window of type TView at a time per service instance, resolved from the service
 * provider. When the window's view model implements IUpdateWithInfo, an info object is pushed into
 * it. _currentView is the shared state. The modeless ShowDialog reuses and re-activates an
 * existing window. The async overloads clear it when the modal closes. TryClose, TryUpdate and
 * TryShowExisting act on whichever window is current. Whether that window is shared between
 * callers depends on whether RegisterDialog made this service a singleton.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.WIndowSizing;

namespace TEMImage.Shared.Extensions
{
    public class DialogService<TInfo, TView> : IDialog<TInfo> where TView : Window
    {
        private IServiceProvider _serviceProvider;
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Null while no window is open; it is set before the window is shown and cleared on close.
        /// </summary>
        private TView? _currentView;

        public DialogService(IServiceProvider serviceProvider, IDispatcher dispatcher)
        {
            _serviceProvider = serviceProvider;
            _dispatcher = dispatcher;
        }

        public void ShowDialog(Window owner, TInfo info = default!)
        {
            if (_currentView != null)
            {
                // If the window is hidden, the info reaches UpdateInfo a second time through
                // ApplyInfo below.
                if (info != null && _currentView.DataContext is IUpdateWithInfo update)
                {
                    update.UpdateInfo(info);
                }

                if (!_currentView.IsVisible)
                {
                    ApplyInfo(_currentView, info);
                    ConstrainIfSupported(_currentView, owner);
                    _currentView.Show(owner);
                }

                _currentView.Activate();
                return;
            }

            var view = _serviceProvider.GetRequiredService<TView>();
            _currentView = view;
            // Only this modeless path clears _currentView through Closed; the async paths clear it
            // in their finally blocks.
            view.Closed += (_, _) => _currentView = null;
            ApplyInfo(view, info);
            ConstrainIfSupported(view, owner);
            view.Show(owner);
        }

        public async Task ShowDialogAsync(Window owner, TInfo info = default!)
        {
            if (_currentView != null)
            {
                if (info != null && _currentView.DataContext is IUpdateWithInfo update)
                {
                    update.UpdateInfo(info);
                }

                if (!_currentView.IsVisible)
                {
                    ApplyInfo(_currentView, info);
                    ConstrainIfSupported(_currentView, owner);
                    _currentView.Show(owner);
                }

                _currentView.Activate();
                return;
            }

            var view = _serviceProvider.GetRequiredService<TView>();
            _currentView = view;

            try
            {
                ApplyInfo(view, info);
                ConstrainIfSupported(view, owner);
                // Awaits until the modal closes; finally clears _currentView even if showing
                // throws.
                await view.ShowDialog(owner);
            }
            finally
            {
                _currentView = null;
            }
        }

        public TResult ShowDialog<TResult>(Window owner, TInfo info = default!)
        {
            // This method is problematic, because it has to be blocking for it to have a result.
            var task = ShowDialogAsync<TResult>(owner, info);
            // When called on the UI thread before the dialog has finished, a nested dispatcher
            // loop keeps the UI running while this call waits for the result.
            if (!task.IsCompleted && Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                using var frame = new CancellationTokenSource();
                task.ContinueWith(_ => frame.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());
                // The continuation runs on the UI context and cancels the token, which ends the
                // nested loop once the dialog task completes.
                Avalonia.Threading.Dispatcher.UIThread.MainLoop(frame.Token);
            }
            // GetResult rethrows the task's own exception rather than an AggregateException.
            return task.GetAwaiter().GetResult();
        }

        public async Task<TResult> ShowDialogAsync<TResult>(Window owner, TInfo info = default!)
        {
            if (_currentView != null)
            {
                // Unlike the other show methods, this one treats an already open window as an
                // error instead of reusing it.
                throw new InvalidOperationException("Dialog already shown");
            }

            var view = _serviceProvider.GetRequiredService<TView>();
            _currentView = view;
            try
            {
                ApplyInfo(view, info);
                ConstrainIfSupported(view, owner);
                return await view.ShowDialog<TResult>(owner);
            }
            finally
            {
                _currentView = null;
            }
        }

        public bool TryClose()
        {
            if (_currentView is null)
            {
                return false;
            }

            var view = _currentView;

            // The close is posted, so true means a close was queued, not that the window has
            // closed. _currentView is cleared later by the Closed handler or a finally block.
            _dispatcher.Post(() =>
            {
                view.Close();
            });

            return true;
        }

        private static void ConstrainIfSupported(Window view, Window owner)
        {
            // Runs before Show so the window can place itself on its owner's screen.
            if (view is IPreShowScreenConstrainable constrainable)
                constrainable.ConstrainToOwnerScreen(owner);
        }

        private static void ApplyInfo(Window view, TInfo info)
        {
            // A null info, which is also the default argument, leaves the view model untouched.
            if (info != null && view.DataContext is IUpdateWithInfo update)
            {
                update.UpdateInfo(info!);
            }
        }

        public bool TryUpdate(TInfo info)
        {
            // Returns false when no window is open, when info is null, or when the view model does
            // not accept updates.
            if (_currentView != null && info != null)
            {
                if (_currentView.DataContext is IUpdateWithInfo update)
                {
                    update.UpdateInfo(info);
                    return true;
                }
            }
            return false;
        }

        public bool TryShowExisting(Window owner)
        {
            if (_currentView == null)
            {
                return false;
            }

            if (!_currentView.IsVisible)
            {
                // The window is shown without an owner here, and the owner argument is not used.
                _currentView.Show();
            }

            if (_currentView.WindowState == WindowState.Minimized)
            {
                _currentView.WindowState = WindowState.Normal;
            }

            _currentView.Activate();
            return true;
        }
    }
}

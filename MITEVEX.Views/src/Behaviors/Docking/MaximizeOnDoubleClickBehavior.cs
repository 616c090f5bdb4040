/*
 * Toggles the hosting window between normal and maximized when the attached control is
 * double-tapped.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MITEVEX.Core.Views.Behaviors;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using VirtualGrid.Avalonia.Behaviors;

namespace MITEVEX.Views.Behaviors.Docking
{
    public class MaximizeOnDoubleClickBehavior : LegacyDisposingBehavior<Control>
    {
        protected override void OnAttached(CompositeDisposable disposables)
        {
            var control = AssociatedObject;
            if (control == null)
                return;

            // The handler's subscription is added to the disposables set passed in, so its
            // lifetime follows that set. Direct and Bubble let double-taps on the control and on
            // its children reach it.
            control.AddDisposableHandler(
                    Gestures.DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble)
                .DisposeWith(disposables);
        }

        private void OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            // If the control's top level isn't a Window, or the control isn't in a tree, nothing
            // happens.
            if (TopLevel.GetTopLevel(AssociatedObject) is Window window)
            {
                // Only Normal and Maximized swap; a minimized or full-screen window keeps its
                // state.
                window.WindowState = window.WindowState switch
                {
                    WindowState.Normal => WindowState.Maximized,
                    WindowState.Maximized => WindowState.Normal,
                    _ => window.WindowState
                };
            }
        }
    }
}

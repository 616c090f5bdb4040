/*
 * Tells the ServersViewModel behind a ServersView whether the view can be seen, through
 * SetMonitoringVisible. When attached to the visual tree, it subscribes to the host window's
 * visibility and state changes and to DataContext swaps, then pushes the current state at once.
 * Disposal removes both handlers and reports false.
 */
using System;
using System.Reactive.Disposables.Fluent;

using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

using MITEVEX.Core.Views.Behaviors;
using MITEVEX.ViewModels.ViewModels.Servers;
using VirtualGrid.Avalonia.Behaviors;

namespace MITEVEX.Views.Views.Servers.Behaviors;

public class ServersMonitoringBehavior : LegacyAttachedToVisualTreeBehavior<ServersView>
{
    protected override void OnAttachedToVisualTree(global::System.Reactive.Disposables.CompositeDisposable disposables)
    {
        var view = this.AssociatedObject;
        if (view is null)
            return;

        // The root is read once at attach. If it is not a Window, visibility is always reported as
        // false.
        var window = view.GetVisualRoot() as Window;
        var model = view.DataContext as ServersViewModel;

        void UpdateVisibility()
        {
            // True only when the window is shown and not minimized; a maximized window counts as
            // visible.
            model?.SetMonitoringVisible(window is { IsVisible: true, WindowState: not WindowState.Minimized });
        }

        void OnPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property == Visual.IsVisibleProperty || args.Property == Window.WindowStateProperty)
                UpdateVisibility();
        }

        void OnDataContextChanged(object? sender, EventArgs args)
        {
            // The old model is switched off before the new one is taken, so a replaced model is
            // not left monitoring.
            model?.SetMonitoringVisible(false);
            model = view.DataContext as ServersViewModel;
            UpdateVisibility();
        }

        view.DataContextChanged += OnDataContextChanged;
        if (window != null)
            window.PropertyChanged += OnPropertyChanged;

        global::System.Reactive.Disposables.Disposable.Create(() =>
            {
                view.DataContextChanged -= OnDataContextChanged;
                if (window != null)
                    window.PropertyChanged -= OnPropertyChanged;
                model?.SetMonitoringVisible(false);
            })
            .DisposeWith(disposables);

        UpdateVisibility();
    }
}

/*
 * Shows the PlottingView of a PlottingSectionDock data context. The view moves to whichever host
 * last attached, and the earlier host gives it up.
 */
using System;
using Avalonia.Controls;
using System.Runtime.CompilerServices;

namespace TEMImage.Shared.UI.Docking;

public sealed class PlottingSectionDockViewHost : ContentControl
{
    /// <summary>
    /// Keyed weakly by view, so an entry goes away once its view is collected; each entry remembers
    /// the host that last took the view.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, HostRegistration> Registrations = new();

    public PlottingSectionDockViewHost()
    {
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        AttachPlottingView();
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        AttachPlottingView();
    }

    private void AttachPlottingView()
    {
        if (DataContext is not PlottingSectionDock dock)
            return;

        var plottingView = dock.PlottingView;
        var registration = Registrations.GetOrCreateValue(plottingView);

        // A control can have only one visual parent, so the previous host releases the view first.
        // A host whose content has already changed is left alone.
        if (registration.Host?.TryGetTarget(out var oldHost) == true &&
            !ReferenceEquals(oldHost, this) &&
            ReferenceEquals(oldHost.Content, plottingView))
        {
            oldHost.Content = null;
        }

        if (!ReferenceEquals(Content, plottingView))
            Content = plottingView;

        // Held weakly so the registration does not keep a discarded host alive.
        registration.Host = new System.WeakReference<ContentControl>(this);
    }

    private sealed class HostRegistration
    {
        public System.WeakReference<ContentControl>? Host { get; set; }
    }
}

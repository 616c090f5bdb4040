/*
 * Keeps a single map control, taken from a CustomMapDock data context, in whichever host most
 * recently attached or received that context. When another host still holds the control, the new
 * host renders it to a bitmap, detaches it from the old host and adopts it. The bitmap is shown on
 * top until the control's first layout pass plus a short delay. A static weak table maps each
 * control to the host that last took it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Runtime.CompilerServices;
using TEMImage.Shared.UI.Docking;

namespace TEMImage.Features.Map.Presentation.Views;

/// <summary>
/// A dock view host that moves one shared map control between hosts, showing a
/// snapshot of the map while it is handed over.
/// </summary>
public sealed class MapDockViewHost : Grid
{
    /// <summary>
    /// Weak keys and a weak host reference let both the map control and old hosts be collected; the
    /// table only records which host last took each control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, HostRegistration> Registrations = new();

    private readonly ContentControl _contentHost;
    private readonly Image _handoffImage;

    private RenderTargetBitmap? _handoffSnapshot;
    private Control? _awaitingFirstLayout;

    public object? Content => _contentHost.Content;

    public MapDockViewHost()
    {
        _contentHost = new ContentControl();
        _handoffImage = new Image
        {
            IsVisible = false,
            IsHitTestVisible = false,
            Stretch = Stretch.Fill
        };

        Children.Add(_contentHost);
        // Added after the content host, so the snapshot is drawn over the map; hit testing is off
        // so input still reaches the map beneath it.
        Children.Add(_handoffImage);

        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    private void OnDataContextChanged(object? sender, EventArgs e) => AttachMapView();

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e) => AttachMapView();

    private void AttachMapView()
    {
        if (DataContext is not CustomMapDock mapDock)
            return;

        var mapView = mapDock.MapView;
        var registration = Registrations.GetOrCreateValue(mapView);
        var movedFromOtherHost = false;

        // The snapshot is rendered while the control still sits in the old host, and the old host
        // releases it before SetContent, since a control can have only one visual parent. The
        // content check skips an old host that has already let the control go.
        if (registration.Host?.TryGetTarget(out var previousHost) == true &&
            !ReferenceEquals(previousHost, this) &&
            ReferenceEquals(previousHost.Content, mapView))
        {
            movedFromOtherHost = CaptureHandoffSnapshot(mapView);
            previousHost.SetContent(null);
        }

        if (!ReferenceEquals(_contentHost.Content, mapView))
            SetContent(mapView);

        if (movedFromOtherHost)
            AwaitFirstLayout(mapView);

        // Recorded even when no move happened, so the next host to attach can find this one.
        registration.Host = new WeakReference<MapDockViewHost>(this);
    }

    private void SetContent(object? content) => _contentHost.Content = content;

    private bool CaptureHandoffSnapshot(Control mapView)
    {
        var bounds = mapView.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return false;

        try
        {
            // Sizes round up and are at least one pixel, e.g. bounds of 300.4 by 200 give 301 by
            // 200; Stretch.Fill then scales the image to this host.
            var snapshot = new RenderTargetBitmap(new PixelSize(
                Math.Max(1, (int)Math.Ceiling(bounds.Width)),
                Math.Max(1, (int)Math.Ceiling(bounds.Height))));

            snapshot.Render(mapView);
            ClearHandoffSnapshot();
            _handoffSnapshot = snapshot;
            _handoffImage.Source = snapshot;
            _handoffImage.IsVisible = true;
            return true;
        }
        catch (InvalidOperationException)
        {
            // A render failure leaves any current overlay untouched, and the move goes ahead
            // without a snapshot.
            return false;
        }
    }

    private void AwaitFirstLayout(Control mapView)
    {
        // Only one control is watched at a time; dropping a pending watch keeps its handler from
        // firing later.
        if (_awaitingFirstLayout is not null)
            _awaitingFirstLayout.LayoutUpdated -= OnMapViewLayoutUpdated;

        _awaitingFirstLayout = mapView;
        mapView.LayoutUpdated += OnMapViewLayoutUpdated;
    }

    private void OnMapViewLayoutUpdated(object? sender, EventArgs e)
    {
        // Ignores events from a control that is no longer awaited.
        if (sender is not Control mapView || !ReferenceEquals(mapView, _awaitingFirstLayout))
            return;

        mapView.LayoutUpdated -= OnMapViewLayoutUpdated;
        _awaitingFirstLayout = null;
        // The overlay is kept 150 ms past the first layout pass, then removed and its bitmap
        // disposed.
        DispatcherTimer.RunOnce(
            ClearHandoffSnapshot,
            TimeSpan.FromMilliseconds(150),
            DispatcherPriority.Default);
    }

    private void ClearHandoffSnapshot()
    {
        _handoffImage.Source = null;
        _handoffImage.IsVisible = false;
        _handoffSnapshot?.Dispose();
        _handoffSnapshot = null;
    }

    private sealed class HostRegistration
    {
        public WeakReference<MapDockViewHost>? Host { get; set; }
    }
}

/*
 * Keeps an Avalonia ellipse marker over a Mapsui map control at the world coordinate given to
 * UpdateWorld. While a position is set and the overlay is not suspended, a render-priority
 * DispatcherTimer re-projects it through the current viewport about every 16 ms, so the marker
 * follows panning and zooming; the transform is written only when the offset changes. Suspend
 * hides the marker and stops the timer but keeps the position for Resume, while Clear forgets it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Mapsui.Extensions;
using Mapsui.Manipulations;
using Mapsui.UI.Avalonia;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace TEMImage.Features.Map.Presentation.Infrastructure;

internal sealed class LiveGpsMapOverlay
{
    // 60 Hz gives visibly smooth local motion while remaining negligible for one marker.
    private static readonly TimeSpan TrackingInterval = TimeSpan.FromMilliseconds(16);
    private readonly MapControl _mapControl;
    private readonly Canvas _overlayCanvas;
    private readonly Ellipse _marker;
    private readonly TranslateTransform _markerTransform = new();
    /// <summary>
    /// Non-null only while tracking; StartTracking treats it as the running flag.
    /// </summary>
    private DispatcherTimer? _trackingTimer;
    private double? _worldX;
    private double? _worldY;
    private double _lastOffsetX;
    private double _lastOffsetY;
    /// <summary>
    /// False until an offset is applied, so the first position is written even if it equals the
    /// stored zero offsets.
    /// </summary>
    private bool _hasRenderedOffset;
    private bool _isSuspended;

    public LiveGpsMapOverlay(MapControl mapControl, Canvas overlayCanvas, Ellipse marker)
    {
        _mapControl = mapControl ?? throw new ArgumentNullException(nameof(mapControl));
        _overlayCanvas = overlayCanvas ?? throw new ArgumentNullException(nameof(overlayCanvas));
        _marker = marker ?? throw new ArgumentNullException(nameof(marker));
        // The marker is moved through its render transform and starts hidden until a valid offset
        // exists.
        _marker.RenderTransform = _markerTransform;
        _marker.IsVisible = false;
    }

    public void UpdateWorld(double worldX, double worldY)
    {
        // Non-finite coordinates forget the position rather than keep a stale one.
        if (double.IsNaN(worldX) || double.IsInfinity(worldX) || double.IsNaN(worldY) || double.IsInfinity(worldY))
        {
            Clear();
            return;
        }

        _worldX = worldX;
        _worldY = worldY;
        // While suspended the position is stored but not drawn; Resume draws it.
        if (_isSuspended)
            return;

        UpdateMarkerPosition();
        StartTracking();
    }

    public void Clear()
    {
        StopTracking();
        _worldX = null;
        _worldY = null;
        _hasRenderedOffset = false;
        _marker.IsVisible = false;
    }

    public void Suspend()
    {
        _isSuspended = true;
        StopTracking();
        _marker.IsVisible = false;
    }

    public void Resume()
    {
        _isSuspended = false;
        if (!_worldX.HasValue || !_worldY.HasValue)
            return;

        UpdateMarkerPosition();
        StartTracking();
    }

    private void StartTracking()
    {
        // At most one timer runs, and none while suspended.
        if (_trackingTimer is not null || _isSuspended)
            return;

        _trackingTimer = new DispatcherTimer(
            TrackingInterval,
            DispatcherPriority.Render,
            OnTrackingTick);
        _trackingTimer.Start();
    }

    private void StopTracking()
    {
        _trackingTimer?.Stop();
        _trackingTimer = null;
    }

    private void OnTrackingTick(object? sender, EventArgs e)
    {
        // The timer stops itself once the overlay is suspended or the position cleared.
        if (_isSuspended ||
            !_worldX.HasValue || !_worldY.HasValue)
        {
            StopTracking();
            return;
        }

        UpdateMarkerPosition();
    }

    private void UpdateMarkerPosition()
    {
        // The marker shows only when both controls have positive finite size, a viewport exists
        // and the offset is finite; otherwise it is hidden.
        if (_worldX.HasValue && _worldY.HasValue &&
            HasValidBounds(_mapControl.Bounds.Width, _mapControl.Bounds.Height) &&
            HasValidBounds(_overlayCanvas.Bounds.Width, _overlayCanvas.Bounds.Height) &&
            _mapControl.Map?.Navigator?.Viewport is { } viewport &&
            TryCalculateMarkerOffset(
                viewport,
                _worldX.Value,
                _worldY.Value,
                _marker.Width,
                _marker.Height,
                out var offset))
        {
            // Skips rewriting the transform when the offset is unchanged.
            if (!_hasRenderedOffset || _lastOffsetX != offset.X || _lastOffsetY != offset.Y)
            {
                _markerTransform.X = offset.X;
                _markerTransform.Y = offset.Y;
                _lastOffsetX = offset.X;
                _lastOffsetY = offset.Y;
                _hasRenderedOffset = true;
            }

            _marker.IsVisible = true;
            return;
        }

        _marker.IsVisible = false;
    }

    /// <summary>
    /// Calculates the offset from a map coordinate to the marker's top-left corner.
    /// </summary>
    internal static bool TryCalculateMarkerOffset(
        Mapsui.Viewport viewport, double worldX, double worldY,
        double markerWidth, double markerHeight, out (double X, double Y) offset)
    {
        offset = default;
        // Rejects non-finite inputs, non-positive sizes and a zero or negative resolution before
        // projecting.
        if (double.IsNaN(worldX) || double.IsInfinity(worldX) ||
            double.IsNaN(worldY) || double.IsInfinity(worldY) ||
            !HasValidBounds(markerWidth, markerHeight) ||
            double.IsNaN(viewport.CenterX) || double.IsInfinity(viewport.CenterX) ||
            double.IsNaN(viewport.CenterY) || double.IsInfinity(viewport.CenterY) ||
            double.IsNaN(viewport.Resolution) || double.IsInfinity(viewport.Resolution) ||
            viewport.Resolution <= 0 ||
            !HasValidBounds(viewport.Width, viewport.Height))
            return false;

        // Centres the marker: a point at screen (300, 200) with a 20 by 20 marker gives top-left
        // offset (290, 190).
        var screen = viewport.WorldToScreen(worldX, worldY);
        var x = screen.X - (markerWidth / 2d);
        var y = screen.Y - (markerHeight / 2d);
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
            return false;

        offset = (x, y);
        return true;
    }

    private static bool HasValidBounds(double width, double height)
        => !double.IsNaN(width) && !double.IsInfinity(width) &&
            !double.IsNaN(height) && !double.IsInfinity(height) &&
            width > 0 && height > 0;
}

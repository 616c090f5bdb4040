/*
 * Wires a live GPS overlay, built over the map control, its canvas and marker, into MapWire for
 * this map, then pauses it while the view is off the visual tree and resumes it when attached.
 */
using Avalonia;
using Avalonia.Controls;
using TEMImage.Features.Map.Presentation.Infrastructure;

namespace TEMImage.Features.Map.Presentation.Views;

public partial class MapDisplayView : UserControl
{
    private readonly LiveGpsMapOverlay _liveGpsOverlay;

    public MapDisplayView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which assigns the named controls passed here.
        _liveGpsOverlay = new LiveGpsMapOverlay(MapCtl, LiveGpsOverlayCanvas, LiveGpsMarker);
        MapWire.SetLiveGpsOverlay(MapCtl, _liveGpsOverlay);
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e) => _liveGpsOverlay.Resume();

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e) => _liveGpsOverlay.Suspend();
}

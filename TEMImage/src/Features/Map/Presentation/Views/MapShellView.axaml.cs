/*
 * Keeps the map's bottom overlay laid out and sizes its color scale to the space left over. Size
 * changes of the view, the color scale slot and the host, plus each layout pass, lead into one
 * coalesced recalculation posted on the UI thread at background priority. That recalculation
 * decides whether layer navigation and the color scale sit side by side or stacked. It rearranges
 * the overlay grid only when that choice changes and publishes the remaining width through
 * MapColorScaleWidth. Subscriptions are made on attach and released on detach.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Reactive;
using TEMImage.Features.Map.Presentation.Infrastructure;

namespace TEMImage.Features.Map.Presentation.Views;

public partial class MapShellView : UserControl
{
    /// <summary>
    /// Bindable width for the color scale; the constructor sets it to the max-width resource, which
    /// holds until the first recalculation replaces it.
    /// </summary>
    public static readonly StyledProperty<double> MapColorScaleWidthProperty =
        AvaloniaProperty.Register<MapShellView, double>(
            nameof(MapColorScaleWidth),
            0d);

    private IDisposable? _boundsSubscription;
    private IDisposable? _slotBoundsSubscription;
    private IDisposable? _hostBoundsSubscription;
    /// <summary>
    /// True while a recalculation is posted but not yet run, so a burst of bounds and layout events
    /// yields one pass.
    /// </summary>
    private bool _recalcQueued;
    /// <summary>
    /// Null until a layout has been applied, so the first call always arranges the grid.
    /// </summary>
    private bool? _isOverlayStacked;

    public MapShellView()
    {
        InitializeComponent();
        MapColorScaleWidth = GetDoubleResource("ColorScale.Map.MaxWidth");

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    static MapShellView()
    {
        MapContextMenu.EnsureRegistered();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The recalculation itself moves and resizes these elements, so these handlers fire again;
        // the queue flag keeps at most one pass pending.
        _boundsSubscription = this.GetObservable(BoundsProperty).Subscribe(
            new AnonymousObserver<Rect>(_ => RequestRecalc()));
        _slotBoundsSubscription = MapColorScaleSlot.GetObservable(BoundsProperty).Subscribe(
            new AnonymousObserver<Rect>(_ => RequestRecalc()));
        _hostBoundsSubscription = MapColorScaleHost.GetObservable(BoundsProperty).Subscribe(
            new AnonymousObserver<Rect>(_ => RequestRecalc()));
        LayoutUpdated += OnLayoutUpdated;
        RequestRecalc();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Released here so a detached view stops reacting; attaching again subscribes anew.
        _boundsSubscription?.Dispose();
        _slotBoundsSubscription?.Dispose();
        _hostBoundsSubscription?.Dispose();
        _boundsSubscription = null;
        _slotBoundsSubscription = null;
        _hostBoundsSubscription = null;
        LayoutUpdated -= OnLayoutUpdated;
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        RequestRecalc();
    }

    private void RequestRecalc()
    {
        if (_recalcQueued)
        {
            return;
        }

        _recalcQueued = true;
        // Background priority lets pending layout settle before widths are read. The flag is
        // cleared before recalculating, so changes made during the pass can queue another one.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
                _recalcQueued = false;
                RecalcColorScaleWidth();
            },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void RecalcColorScaleWidth()
    {
        var contentWidth = MapBottomOverlay.Bounds.Width;
        // The overlay has not been measured yet; the current width is kept until a later event.
        if (contentWidth <= 0)
        {
            return;
        }

        var maxWidth = GetDoubleResource("ColorScale.Map.MaxWidth");
        var gap = GetDoubleResource("Space.Large");
        var slotGap = GetDoubleResource("Space.Small");
        var navigationVisible = LayerNavigationHost.IsVisible;
        var navigationWidth = navigationVisible
            ? GetLayoutWidth(LayerNavigationHost)
            : 0;

        // Stack when navigation, gap, max scale width and slot gap don't fit in one row. Example:
        // navigation 250, gap 16, max 320, slot gap 8 need 594; content 600 stays side by side,
        // content 590 stacks.
        var stacked = navigationVisible
                      && contentWidth < navigationWidth + gap + maxWidth + slotGap;
        ApplyOverlayLayout(stacked, gap);

        // Side by side, the scale gets what remains after navigation and gap; stacked or without
        // navigation it gets the whole row. Host padding is then removed and the result clamped at
        // 0.
        var availableColorScaleWidth = stacked || !navigationVisible
            ? contentWidth
            : contentWidth - navigationWidth - gap;
        var hostPadding = MapColorScaleHost.Padding;
        availableColorScaleWidth -= hostPadding.Left + hostPadding.Right;
        if (availableColorScaleWidth < 0)
        {
            availableColorScaleWidth = 0;
        }

        MapColorScaleWidth = availableColorScaleWidth;
    }

    private void ApplyOverlayLayout(bool stacked, double groupGap)
    {
        // Returning when nothing changed stops every layout pass from rewriting the grid
        // definitions.
        if (_isOverlayStacked == stacked)
        {
            return;
        }

        _isOverlayStacked = stacked;
        if (stacked)
        {
            // Stacked: navigation on row 0 with the gap below it, the scale slot on row 1 of a
            // single column.
            MapBottomOverlay.RowDefinitions = new RowDefinitions("Auto,Auto");
            MapBottomOverlay.ColumnDefinitions = new ColumnDefinitions("*");
            Grid.SetRow(LayerNavigationHost, 0);
            Grid.SetColumn(LayerNavigationHost, 0);
            Grid.SetColumnSpan(LayerNavigationHost, 1);
            LayerNavigationHost.HorizontalAlignment = HorizontalAlignment.Left;
            LayerNavigationHost.Margin = new Thickness(0, 0, 0, groupGap);

            Grid.SetRow(MapColorScaleSlot, 1);
            Grid.SetColumn(MapColorScaleSlot, 0);
            Grid.SetColumnSpan(MapColorScaleSlot, 1);
            return;
        }

        // Side by side: navigation in an auto-width column with the gap on its right, the scale
        // slot in the star column.
        MapBottomOverlay.RowDefinitions = new RowDefinitions("Auto");
        MapBottomOverlay.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        Grid.SetRow(LayerNavigationHost, 0);
        Grid.SetColumn(LayerNavigationHost, 0);
        Grid.SetColumnSpan(LayerNavigationHost, 1);
        LayerNavigationHost.HorizontalAlignment = HorizontalAlignment.Left;
        LayerNavigationHost.Margin = new Thickness(0, 0, groupGap, 0);

        Grid.SetRow(MapColorScaleSlot, 0);
        Grid.SetColumn(MapColorScaleSlot, 1);
        Grid.SetColumnSpan(MapColorScaleSlot, 1);
    }

    private static double GetLayoutWidth(Control control)
    {
        // Bounds is zero before the first arrange, so the width is measured with unlimited space
        // instead.
        if (control.Bounds.Width > 0)
        {
            return control.Bounds.Width;
        }

        return MeasureWidthWithoutMargin(control);
    }

    private static double MeasureWidthWithoutMargin(Control control)
    {
        control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var margin = control.Margin;
        // DesiredSize includes the margin while Bounds does not, so the margin is subtracted to
        // keep both sources comparable.
        return Math.Max(0, control.DesiredSize.Width - margin.Left - margin.Right);
    }

    private double GetDoubleResource(string resourceKey)
    {
        // The cast throws when the key is absent or its value is not a boxed double.
        return (double)Application.Current!.FindResource(resourceKey)!;
    }

    public double MapColorScaleWidth
    {
        get => GetValue(MapColorScaleWidthProperty);
        set => SetValue(MapColorScaleWidthProperty, value);
    }
}

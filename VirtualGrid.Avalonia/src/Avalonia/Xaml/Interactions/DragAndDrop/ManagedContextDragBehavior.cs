/*
 * Tunnel-routed pointer handlers on the control drive the drag. A left press records _pressPoint.
 * A move past either threshold captures the pointer, starts the shared ManagedDragDropService drag
 * with DataFormat and Context, and opens a popup preview. Later moves shift the preview and update
 * the service. Release closes the preview, asks ManagedContextDropBehavior.DropAt to drop, then
 * ends the service drag. Capture loss or detaching cancels the drag without a drop. A non-null
 * _preview marks that this instance owns the drag in progress.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace Avalonia.Xaml.Interactions.DragAndDrop;

/// <summary>
/// Starts a managed drag of <see cref="Context"/> once the pointer moves past the thresholds with
/// the left button down, shows the preview under the pointer, and on release hands the drop to the
/// <see cref="ManagedContextDropBehavior"/> under the pointer.
/// </summary>
public class ManagedContextDragBehavior : StyledElementBehavior<Control>
{
    public static readonly StyledProperty<object?> ContextProperty =
        AvaloniaProperty.Register<ManagedContextDragBehavior, object?>(nameof(Context));

    /// <summary>
    /// This is the key under which the drop side puts Context into the DataObject that it hands to
    /// drop handlers.
    /// </summary>
    public static readonly StyledProperty<string> DataFormatProperty =
        AvaloniaProperty.Register<ManagedContextDragBehavior, string>(nameof(DataFormat), "Context");

    public static readonly StyledProperty<double> HorizontalDragThresholdProperty =
        AvaloniaProperty.Register<ManagedContextDragBehavior, double>(nameof(HorizontalDragThreshold), 3);

    public static readonly StyledProperty<double> VerticalDragThresholdProperty =
        AvaloniaProperty.Register<ManagedContextDragBehavior, double>(nameof(VerticalDragThreshold), 3);

    public static readonly StyledProperty<IDataTemplate?> PreviewTemplateProperty =
        AvaloniaProperty.Register<ManagedContextDragBehavior, IDataTemplate?>(nameof(PreviewTemplate));

    public static readonly StyledProperty<double> PreviewOpacityProperty =
        AvaloniaProperty.Register<ManagedContextDragBehavior, double>(nameof(PreviewOpacity), 1);

    /// <summary>
    /// This is null unless a left press was recorded while the behavior was enabled. It is cleared
    /// on release and on cancel.
    /// </summary>
    private Point? _pressPoint;
    /// <summary>
    /// This is non-null exactly while this instance shows a preview for a drag that it started.
    /// </summary>
    private Popup? _preview;

    public object? Context
    {
        get => GetValue(ContextProperty);
        set => SetValue(ContextProperty, value);
    }

    public string DataFormat
    {
        get => GetValue(DataFormatProperty);
        set => SetValue(DataFormatProperty, value);
    }

    public double HorizontalDragThreshold
    {
        get => GetValue(HorizontalDragThresholdProperty);
        set => SetValue(HorizontalDragThresholdProperty, value);
    }

    public double VerticalDragThreshold
    {
        get => GetValue(VerticalDragThresholdProperty);
        set => SetValue(VerticalDragThresholdProperty, value);
    }

    public IDataTemplate? PreviewTemplate
    {
        get => GetValue(PreviewTemplateProperty);
        set => SetValue(PreviewTemplateProperty, value);
    }

    public double PreviewOpacity
    {
        get => GetValue(PreviewOpacityProperty);
        set => SetValue(PreviewOpacityProperty, value);
    }

    protected override void OnAttachedToVisualTree()
    {
        base.OnAttachedToVisualTree();
        // Tunnel routing lets the associated control see these events before its descendants
        // handle them.
        AssociatedObject?.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        AssociatedObject?.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel);
        AssociatedObject?.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);
        AssociatedObject?.AddHandler(InputElement.PointerCaptureLostEvent, OnCaptureLost, RoutingStrategies.Tunnel);
    }

    protected override void OnDetachedFromVisualTree()
    {
        base.OnDetachedFromVisualTree();
        AssociatedObject?.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        AssociatedObject?.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        AssociatedObject?.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        AssociatedObject?.RemoveHandler(InputElement.PointerCaptureLostEvent, OnCaptureLost);
        // Cancelling here keeps a detached control from leaving the shared service dragging with
        // its preview open.
        Cancel();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The position is relative to the control, which is the same frame that OnPointerMoved
        // uses for the threshold delta.
        if (IsEnabled && AssociatedObject is { } control && e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            _pressPoint = e.GetPosition(control);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (AssociatedObject is not { } control || TopLevel.GetTopLevel(control) is not { } topLevel)
            return;

        var service = ManagedDragDropService.Instance;
        // The service is shared, so no new drag starts while any drag is already in progress.
        if (_pressPoint is { } press && !service.IsDragging)
        {
            var delta = e.GetPosition(control) - press;
            // The drag starts once either axis reaches its threshold. With the default thresholds
            // of 3, a delta of (2, 2) waits, while (3, 0) starts the drag.
            if (Math.Abs(delta.X) < HorizontalDragThreshold && Math.Abs(delta.Y) < VerticalDragThreshold)
                return;

            // Capturing the pointer sends later moves and the release to this control even when
            // the pointer leaves its bounds.
            e.Pointer.Capture(control);
            // Positions are given relative to the top level, because the service and DropAt both
            // work in that frame.
            service.Begin(topLevel, DataFormat, Context, e.GetPosition(topLevel));
            ShowPreview(control, e.GetPosition(topLevel));
            e.Handled = true;
            return;
        }

        // Only the instance that owns the preview follows the drag. Because IsDragging is now
        // true, the start branch above is skipped even though _pressPoint is still set.
        if (_preview is not null && service.IsDragging)
        {
            var position = e.GetPosition(topLevel);
            MovePreview(position);
            service.Move(position);
            e.Handled = true;
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release without a drag, that is a plain click, only clears the pending press.
        _pressPoint = null;
        if (_preview is null || AssociatedObject is not { } control || TopLevel.GetTopLevel(control) is not { } topLevel)
            return;

        var position = e.GetPosition(topLevel);
        e.Pointer.Capture(null);
        ClosePreview();
        // The drop runs before End, because End clears the Payload and DataFormat that the drop
        // handlers read.
        ManagedContextDropBehavior.DropAt(topLevel, position, e.KeyModifiers);
        ManagedDragDropService.Instance.End();
        e.Handled = true;
    }

    private void OnCaptureLost(object? sender, PointerCaptureLostEventArgs e) => Cancel();

    /// <summary>
    /// With no preview, this only clears the pending press. Otherwise it ends the drag without any
    /// drop.
    /// </summary>
    private void Cancel()
    {
        _pressPoint = null;
        if (_preview is null)
            return;

        ClosePreview();
        ManagedDragDropService.Instance.End();
    }

    private void ShowPreview(Control control, Point position)
    {
        // Without a template, a ContentControl shows Context through the usual content lookup.
        var content = PreviewTemplate?.Build(Context) ?? new ContentControl { Content = Context };
        content.DataContext = Context;
        content.Opacity = PreviewOpacity;
        // Taking the preview out of hit testing keeps it from receiving pointer input while it
        // sits under the pointer.
        content.IsHitTestVisible = false;
        // The popup is anchored at the top-left of the top level and grows toward the
        // bottom-right, so its offsets act as client coordinates.
        _preview = new Popup
        {
            Child = content,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementAnchor = PopupAnchor.TopLeft,
            PlacementGravity = PopupGravity.BottomRight,
            IsHitTestVisible = false,
            PlacementTarget = TopLevel.GetTopLevel(control),
        };
        ((ISetLogicalParent)_preview).SetParent(control);
        // The offsets are set before Open, so the popup first appears at the pointer.
        MovePreview(position);
        _preview.Open();
    }

    private void MovePreview(Point position)
    {
        if (_preview is null)
            return;

        // The preview sits 8 units right of and below the pointer. A pointer at (100, 50) gives
        // offsets (108, 58).
        _preview.HorizontalOffset = position.X + 8;
        _preview.VerticalOffset = position.Y + 8;
    }

    private void ClosePreview()
    {
        if (_preview is null)
            return;

        // After closing, the logical parent set in ShowPreview is removed and the field is
        // cleared, which ends this instance's ownership of the drag.
        _preview.Close();
        ((ISetLogicalParent)_preview).SetParent(null);
        _preview = null;
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace MITEVEX.Views.Controls;

/// <summary>
/// A split view whose open inline pane can be resized by dragging its inner edge, within
/// OpenPaneMinLength and OpenPaneMaxLength.
/// </summary>
public class SplitView : Avalonia.Controls.SplitView
{
    public static readonly StyledProperty<bool> CanResizeInlineOpenProperty =
        AvaloniaProperty.Register<SplitView, bool>(nameof(CanResizeInlineOpen));

    public static readonly StyledProperty<double> OpenPaneMinLengthProperty =
        AvaloniaProperty.Register<SplitView, double>(nameof(OpenPaneMinLength));

    public static readonly StyledProperty<double> OpenPaneMaxLengthProperty =
        AvaloniaProperty.Register<SplitView, double>(nameof(OpenPaneMaxLength), double.PositiveInfinity);

    /// <summary>How close to the pane edge, in pixels, a press starts a resize.</summary>
    public const double ResizeGripLength = 5;

    private bool _resizing;

    /// <summary>
    /// Reuses the base split view's theme, since no style is keyed to this subclass type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.SplitView);

    public bool CanResizeInlineOpen
    {
        get => GetValue(CanResizeInlineOpenProperty);
        set => SetValue(CanResizeInlineOpenProperty, value);
    }

    public double OpenPaneMinLength
    {
        get => GetValue(OpenPaneMinLengthProperty);
        set => SetValue(OpenPaneMinLengthProperty, value);
    }

    public double OpenPaneMaxLength
    {
        get => GetValue(OpenPaneMaxLengthProperty);
        set => SetValue(OpenPaneMaxLengthProperty, value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A press starts a resize only near the pane's edge. With an open pane length of 200,
        // presses that map to lengths 195 through 205 grab it.
        if (!IsResizable() || Math.Abs(PaneLengthAt(e.GetPosition(this)) - OpenPaneLength) > ResizeGripLength)
            return;

        _resizing = true;
        // Capture keeps move and release events coming here when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_resizing)
            OpenPaneLength = ClampPaneLength(PaneLengthAt(e.GetPosition(this)));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_resizing)
            return;

        _resizing = false;
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Max is applied last, so the minimum wins if it exceeds the maximum. With min 100 and max
    /// 300, 50 becomes 100 and 400 becomes 300.
    /// </summary>
    internal double ClampPaneLength(double length) =>
        Math.Max(OpenPaneMinLength, Math.Min(OpenPaneMaxLength, length));

    /// <summary>
    /// Overlay display modes never resize, even when resizing is enabled.
    /// </summary>
    private bool IsResizable() =>
        CanResizeInlineOpen && IsPaneOpen &&
        DisplayMode is SplitViewDisplayMode.Inline or SplitViewDisplayMode.CompactInline;

    /// <summary>
    /// The pane length that puts the pane's inner edge at the given point.
    /// </summary>
    private double PaneLengthAt(Point point) => PanePlacement switch
    {
        SplitViewPanePlacement.Right => Bounds.Width - point.X,
        SplitViewPanePlacement.Top => point.Y,
        SplitViewPanePlacement.Bottom => Bounds.Height - point.Y,
        _ => point.X
    };
}

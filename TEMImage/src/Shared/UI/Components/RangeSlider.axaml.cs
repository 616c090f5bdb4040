/*
 * A two-thumb range slider that turns pointer positions on a Canvas track into rounded values and
 * moves its parts whenever the values, limits or track size change. A left-button press on the
 * track picks the nearer thumb and captures the pointer. Moves then drag that thumb until release
 * or capture loss clears the shared _active field. UpdateFromPointer and UpdateVisual use the same
 * mapping: usable width is track width minus one thumb, so a thumb's left edge sits at ratio times
 * usable width.
 */
using System;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Media;

namespace TEMImage.Shared.UI.Components;

/// <summary>
/// A two-handle slider for picking a [LowerValue, UpperValue] range inside
/// [Minimum, Maximum]. Built from a Canvas track holding a track line, a
/// selected-range bar and two thumb Borders, all styled from theme resources.
/// </summary>
public partial class RangeSlider : UserControl
{
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(Minimum), 0);

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(Maximum), 1);

    /// <summary>
    /// Bound two-way by default, so values set by dragging flow back to the bound source.
    /// </summary>
    public static readonly StyledProperty<double> LowerValueProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(LowerValue), 0, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> UpperValueProperty =
        AvaloniaProperty.Register<RangeSlider, double>(nameof(UpperValue), 1, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double LowerValue
    {
        get => GetValue(LowerValueProperty);
        set => SetValue(LowerValueProperty, value);
    }

    public double UpperValue
    {
        get => GetValue(UpperValueProperty);
        set => SetValue(UpperValueProperty, value);
    }

    /// <summary>
    /// One thumb width is taken off the track width so both thumbs stay fully inside the track at
    /// either end.
    /// </summary>
    private const double ThumbSize = 18.0;
    private const double LineThickness = 4.0;

    /// <summary>
    /// Every change to a value or limit triggers a redraw, including the changes made while
    /// dragging.
    /// </summary>
    static RangeSlider()
    {
        LowerValueProperty.Changed.AddClassHandler<RangeSlider>((s, _) => s.UpdateVisual());
        UpperValueProperty.Changed.AddClassHandler<RangeSlider>((s, _) => s.UpdateVisual());
        MinimumProperty.Changed.AddClassHandler<RangeSlider>((s, _) => s.UpdateVisual());
        MaximumProperty.Changed.AddClassHandler<RangeSlider>((s, _) => s.UpdateVisual());
    }

    public RangeSlider()
    {
        InitializeComponent();
        PartTrack.PointerPressed += OnTrackPointerPressed;
        PartTrack.PointerMoved += OnTrackPointerMoved;
        PartTrack.PointerReleased += OnTrackPointerReleased;
        PartTrack.PointerCaptureLost += (_, _) => _active = ActiveThumb.None;
        // Positions depend on the track's width and height, so a resize must redraw. Before layout
        // the width is 0 and UpdateVisual does nothing.
        PartTrack.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty) UpdateVisual();
        };
        Loaded += (_, _) => UpdateVisual();
    }

    /// <summary>
    /// Tells which thumb a drag moves. None makes pointer moves do nothing.
    /// </summary>
    private ActiveThumb _active;

    private void OnTrackPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(PartTrack).Properties.IsLeftButtonPressed) return;
        // Capture keeps move and release events coming to the track after the pointer leaves it.
        e.Pointer.Capture(PartTrack);
        UpdateFromPointer(e, chooseNearestThumb: true);
    }

    private void OnTrackPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_active == ActiveThumb.None) return;
        UpdateFromPointer(e, chooseNearestThumb: false);
    }

    private void OnTrackPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _active = ActiveThumb.None;
        e.Pointer.Capture(null);
    }

    private void UpdateFromPointer(PointerEventArgs e, bool chooseNearestThumb)
    {
        double width = UsableWidth();
        // Taking off half a thumb centres the thumb on the pointer. For example, with track width
        // 218 (usable 200), Minimum 0 and Maximum 100, a pointer at 109 gives x 100, ratio 0.5 and
        // value 50. Values are always rounded to whole numbers.
        double x = e.GetPosition(PartTrack).X - ThumbSize / 2;
        double ratio = width > 0 ? Math.Clamp(x / width, 0, 1) : 0;
        double value = Math.Round(Minimum + ratio * (Maximum - Minimum));

        if (chooseNearestThumb)
        {
            double dLow = Math.Abs(value - LowerValue);
            double dHigh = Math.Abs(value - UpperValue);
            if (dLow < dHigh) _active = ActiveThumb.Lower;
            else if (dHigh < dLow) _active = ActiveThumb.Upper;
            else _active = value < UpperValue ? ActiveThumb.Lower : ActiveThumb.Upper;
        }

        // Each thumb is clamped against the other, so LowerValue never passes UpperValue through
        // dragging.
        if (_active == ActiveThumb.Lower)
            LowerValue = Math.Clamp(value, Minimum, UpperValue);
        else if (_active == ActiveThumb.Upper)
            UpperValue = Math.Clamp(value, LowerValue, Maximum);
    }

    private double UsableWidth() => Math.Max(0, PartTrack.Bounds.Width - ThumbSize);

    private double ValueToRatio(double value)
    {
        var range = Maximum - Minimum;
        // The negated test also catches NaN and Maximum at or below Minimum, which puts every
        // value at ratio 0.
        if (!(range > 0)) return 0;
        return Math.Clamp((value - Minimum) / range, 0, 1);
    }

    private void UpdateVisual()
    {
        double width = PartTrack.Bounds.Width;
        if (width <= 0) return;
        double usable = Math.Max(0, width - ThumbSize);
        double lowerX = ValueToRatio(LowerValue) * usable;
        double upperX = ValueToRatio(UpperValue) * usable;

        double centerY = PartTrack.Bounds.Height / 2;
        double trackLeft = ThumbSize / 2;
        double lineTop = centerY - LineThickness / 2;

        Canvas.SetLeft(PartTrackLine, trackLeft);
        Canvas.SetTop(PartTrackLine, lineTop);
        PartTrackLine.Width = usable;

        Canvas.SetLeft(PartSelectedRange, trackLeft + lowerX);
        Canvas.SetTop(PartSelectedRange, lineTop);
        // The width is clamped at 0 for the case where UpperValue was set below LowerValue from
        // outside.
        PartSelectedRange.Width = Math.Max(0, upperX - lowerX);

        Canvas.SetLeft(PartLowerThumb, lowerX);
        Canvas.SetTop(PartLowerThumb, centerY - ThumbSize / 2);
        Canvas.SetLeft(PartUpperThumb, upperX);
        Canvas.SetTop(PartUpperThumb, centerY - ThumbSize / 2);
    }

    private enum ActiveThumb { None, Lower, Upper }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace VirtualGrid.Avalonia.Controls;

/// <summary>
/// One item of an <see cref="Accordion"/>: a header that expands and collapses the content, and
/// below it the splitter (PART_Splitter) the user drags to resize the item.
/// </summary>
public class AccordionItem : HeaderedContentControl
{
    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<AccordionItem, bool>(nameof(IsExpanded), true, defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<bool> CanExpandProperty =
        AvaloniaProperty.Register<AccordionItem, bool>(nameof(CanExpand), true);

    public static readonly StyledProperty<bool> CanResizeProperty =
        AvaloniaProperty.Register<AccordionItem, bool>(nameof(CanResize), true);

    public static readonly StyledProperty<bool> IsSplitterVisibleProperty =
        AvaloniaProperty.Register<AccordionItem, bool>(nameof(IsSplitterVisible));

    public static readonly StyledProperty<double> SplitterThicknessProperty =
        AvaloniaProperty.Register<AccordionItem, double>(nameof(SplitterThickness), 4);

    private Control? _splitter;

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public bool CanExpand
    {
        get => GetValue(CanExpandProperty);
        set => SetValue(CanExpandProperty, value);
    }

    public bool CanResize
    {
        get => GetValue(CanResizeProperty);
        set => SetValue(CanResizeProperty, value);
    }

    public bool IsSplitterVisible
    {
        get => GetValue(IsSplitterVisibleProperty);
        set => SetValue(IsSplitterVisibleProperty, value);
    }

    public double SplitterThickness
    {
        get => GetValue(SplitterThicknessProperty);
        set => SetValue(SplitterThicknessProperty, value);
    }

    /// <summary>
    /// Raised when the user presses this item's splitter.
    /// </summary>
    public event Action<AccordionItem, PointerPressedEventArgs>? SplitterPointerPressed;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        if (_splitter is not null)
            _splitter.PointerPressed -= OnSplitterPointerPressed;

        base.OnApplyTemplate(e);
        _splitter = e.NameScope.Find<Control>("PART_Splitter");
        if (_splitter is not null)
            _splitter.PointerPressed += OnSplitterPointerPressed;

        if (e.NameScope.Find<Button>("PART_Header") is { } header)
            header.Click += (_, _) =>
            {
                if (CanExpand)
                    IsExpanded = !IsExpanded;
            };
    }

    private void OnSplitterPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        SplitterPointerPressed?.Invoke(this, e);
        e.Handled = true;
    }
}

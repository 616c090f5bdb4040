/*
 * Code-behind for a header control that exposes three styled properties for XAML binding: header
 * text, which defaults to an empty string, an optional clear command, and a flag for showing the
 * clear option. The constructor only loads the control's markup through InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using System.Windows.Input;

namespace VirtualGrid.Avalonia.Controls;

public partial class FilterHeaderControl : UserControl
{
    public static readonly StyledProperty<string> HeaderTextProperty =
        AvaloniaProperty.Register<FilterHeaderControl, string>(nameof(HeaderText), string.Empty);

    public static readonly StyledProperty<ICommand?> ClearCommandProperty =
        AvaloniaProperty.Register<FilterHeaderControl, ICommand?>(nameof(ClearCommand));

    /// <summary>
    /// No default is given, so ShowClear starts as false, and nothing here ties it to whether
    /// ClearCommand is set.
    /// </summary>
    public static readonly StyledProperty<bool> ShowClearProperty =
        AvaloniaProperty.Register<FilterHeaderControl, bool>(nameof(ShowClear));

    public FilterHeaderControl()
    {
        InitializeComponent();
    }

    public string HeaderText
    {
        get => GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    public ICommand? ClearCommand
    {
        get => GetValue(ClearCommandProperty);
        set => SetValue(ClearCommandProperty, value);
    }

    public bool ShowClear
    {
        get => GetValue(ShowClearProperty);
        set => SetValue(ShowClearProperty, value);
    }

}

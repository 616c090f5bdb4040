/*
 * A reusable header control exposing three styled properties (caption text, a clear command and a
 * show-clear flag) that a parent can set or bind. Each CLR property only reads or writes its
 * registered Avalonia property.
 */
using Avalonia;
using Avalonia.Controls;
using System.Windows.Input;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters.Controls;

public partial class FilterHeaderControl : UserControl
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public static readonly StyledProperty<string> HeaderTextProperty =
        AvaloniaProperty.Register<FilterHeaderControl, string>(nameof(HeaderText), string.Empty);

    /// <summary>
    /// No default is given, so it stays null until assigned.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ClearCommandProperty =
        AvaloniaProperty.Register<FilterHeaderControl, ICommand?>(nameof(ClearCommand));

    /// <summary>
    /// Defaults to false until set.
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

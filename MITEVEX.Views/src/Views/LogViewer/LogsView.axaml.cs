/*
 * An Avalonia user control whose only added state is a styled boolean, so markup, bindings and
 * styles can set IsBoundOnTheRight.
 */
using Avalonia;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.LogViewer;

public partial class LogsView : UserControl
{
    /// <summary>
    /// It is registered without a default value, so it starts false.
    /// </summary>
    public static readonly StyledProperty<bool> IsBoundOnTheRightProperty =
        AvaloniaProperty.Register<LogsView, bool>(nameof(IsBoundOnTheRight));

    public LogsView() => InitializeComponent(true);

    public bool IsBoundOnTheRight
    {
        get => GetValue(IsBoundOnTheRightProperty);
        set => SetValue(IsBoundOnTheRightProperty, value);
    }
}

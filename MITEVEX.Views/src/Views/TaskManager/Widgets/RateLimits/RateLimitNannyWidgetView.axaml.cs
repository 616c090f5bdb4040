/*
 * Avalonia user control with no code-behind logic; the constructor just loads its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;

public partial class RateLimitNannyWidgetView : UserControl
{
    public RateLimitNannyWidgetView()
    {
        InitializeComponent();
    }
}

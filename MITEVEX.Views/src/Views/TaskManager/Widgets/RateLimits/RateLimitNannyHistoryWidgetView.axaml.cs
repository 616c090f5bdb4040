/*
 * Avalonia user control whose visual content comes entirely from its paired markup, loaded at
 * construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;

public partial class RateLimitNannyHistoryWidgetView : UserControl
{
    public RateLimitNannyHistoryWidgetView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control; constructing it loads the layout defined in its paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;

public partial class RateLimitNannyView : UserControl
{
    public RateLimitNannyView()
    {
        InitializeComponent();
    }
}

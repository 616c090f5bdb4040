/*
 * Avalonia user control with no logic of its own; the constructor only loads its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;

public partial class RateLimitNannyHistoryView : UserControl
{
    public RateLimitNannyHistoryView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor only loads its paired AXAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;

public partial class RateLimitChartView : UserControl
{
    public RateLimitChartView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control; its constructor just loads the XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.RiskMetrics;

public partial class RiskMetricsGridView : UserControl
{
    public RiskMetricsGridView()
    {
        this.InitializeComponent();
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MITEVEX.Views.Widgets;

public partial class NotionalRiskMetricView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NotionalRiskMetricView"/> class.
    /// </summary>
    public NotionalRiskMetricView()
    {
        // Loads the compiled AXAML layout; without it the view shows nothing.
        InitializeComponent();
    }
}

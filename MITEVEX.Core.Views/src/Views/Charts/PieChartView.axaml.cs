using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Charts;

public partial class PieChartView : UserControl
{
    public PieChartView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}

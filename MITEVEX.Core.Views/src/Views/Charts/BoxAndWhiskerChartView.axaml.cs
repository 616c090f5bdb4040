using Avalonia.Controls;

namespace MITEVEX.Core.Views.Views.Charts;

public partial class BoxAndWhiskerChartView : UserControl
{
    public BoxAndWhiskerChartView()
    {
        // Loads the markup; named controls are unset until this has run.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Charting;

public partial class AlgoSwCartesianChartLegendView : UserControl
{
    public AlgoSwCartesianChartLegendView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}

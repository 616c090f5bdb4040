using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Charting;

public partial class AlgoMainChartView : UserControl
{
    public AlgoMainChartView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}

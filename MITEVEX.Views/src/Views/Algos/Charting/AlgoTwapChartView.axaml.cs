using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Charting;

public partial class AlgoTwapChartView : UserControl
{
    public AlgoTwapChartView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}

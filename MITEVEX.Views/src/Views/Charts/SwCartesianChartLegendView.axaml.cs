/*
 * Code-behind for a user control; its constructor loads the layout declared in the paired XAML
 * markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Charts;

public partial class SwCartesianChartLegendView : UserControl
{
    public SwCartesianChartLegendView()
    {
        InitializeComponent();
    }
}

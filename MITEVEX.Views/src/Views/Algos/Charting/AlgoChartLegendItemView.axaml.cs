/*
 * Avalonia user control for a chart legend item, whose layout comes entirely from its markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace MITEVEX.Views.Views.Algos.Charting;

/// <summary>
/// Interaction logic for AlgoChartLegendItemView.axaml
/// </summary>
public partial class AlgoChartLegendItemView : UserControl
{
    public AlgoChartLegendItemView()
    {
        // Loads the markup's visual tree; without this call the control shows nothing.
        InitializeComponent();
    }
}

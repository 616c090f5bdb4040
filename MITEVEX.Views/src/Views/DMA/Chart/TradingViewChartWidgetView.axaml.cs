/*
 * Code-behind for a chart widget view that only loads its Avalonia markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.Chart;

public partial class TradingViewChartWidgetView : UserControl
{
	public TradingViewChartWidgetView()
	{
		InitializeComponent();
	}
}

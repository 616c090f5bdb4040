using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.RecentTrades;

public partial class RecentTradesWidgetView : UserControl
{
    public RecentTradesWidgetView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}

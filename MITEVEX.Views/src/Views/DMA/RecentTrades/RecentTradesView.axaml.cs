using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.RecentTrades;

public partial class RecentTradesView : UserControl
{
    public RecentTradesView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}

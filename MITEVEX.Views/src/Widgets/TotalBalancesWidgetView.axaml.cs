using Avalonia.Controls;

namespace MITEVEX.Views.Widgets;

public partial class TotalBalancesWidgetView : UserControl
{
    public TotalBalancesWidgetView()
    {
        InitializeComponent();
    }
}

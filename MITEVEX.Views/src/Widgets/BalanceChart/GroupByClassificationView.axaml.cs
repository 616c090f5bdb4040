using Avalonia.Controls;

namespace MITEVEX.Views.Widgets.BalanceChart;

public partial class GroupByClassificationView : UserControl
{
    public GroupByClassificationView()
    {
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orders;

/// <summary>
/// The completed-orders widget: the orders grid with an empty-state placeholder.
/// </summary>
public partial class CompletedOrdersWidgetView : UserControl
{
    public CompletedOrdersWidgetView()
    {
        // Builds the grid with an empty-state overlay; DataContext must be
        // CompletedOrdersWidgetViewModel.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orders;

/// <summary>
/// Header strip of the completed-orders widget: two bound sub-views laid out horizontally.
/// </summary>
public partial class CompletedOrdersWidgetHeaderView : UserControl
{
    public CompletedOrdersWidgetHeaderView()
    {
        // Loads the markup, whose compiled bindings expect a CompletedOrdersWidgetViewModel as
        // DataContext.
        InitializeComponent();
    }
}

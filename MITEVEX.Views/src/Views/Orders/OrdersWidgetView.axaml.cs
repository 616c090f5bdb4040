/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orders;

public partial class OrdersWidgetView : UserControl
{
    public OrdersWidgetView()
    {
        InitializeComponent();
    }
}

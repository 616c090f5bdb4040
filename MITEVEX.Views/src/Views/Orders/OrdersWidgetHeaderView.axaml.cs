/*
 * Code-behind for the orders widget header control; the constructor loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Orders;

public partial class OrdersWidgetHeaderView : UserControl
{
    public OrdersWidgetHeaderView()
    {
        InitializeComponent(true);
    }
}

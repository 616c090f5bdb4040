/*
 * Code-behind for the orders table header control; the constructor loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Orders;

public partial class OrdersTableHeaderView : UserControl
{
    public OrdersTableHeaderView()
    {
        InitializeComponent(true);
    }
}

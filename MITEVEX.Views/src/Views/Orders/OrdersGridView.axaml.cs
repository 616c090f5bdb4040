/*
 * Code-behind for the orders grid user control; its constructor only builds the control from its
 * XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Views.Behaviors;
using VirtualGrid.Avalonia.Views.DataGrid;

namespace MITEVEX.Views.Views.Orders;

public partial class OrdersGridView : UserControl
{
    public OrdersGridView()
    {
        InitializeComponent();
    }
}

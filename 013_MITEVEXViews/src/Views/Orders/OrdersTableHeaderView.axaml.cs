using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Core.ViewModels.Utilities.Extensions;
using MITEVEX.Models.Orders;

namespace MITEVEX.Views.Views.Orders;

public partial class OrdersTableHeaderView : UserControl
{
    public OrdersTableHeaderView()
    {
        InitializeComponent(true);
    }
}

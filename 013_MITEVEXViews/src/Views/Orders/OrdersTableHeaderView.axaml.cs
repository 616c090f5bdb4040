using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Core.ViewModels.Utilities.Extensions;
using MITEVEX.Models.Orders;

namespace MITEVEX.Views.Views.Orders;

public class OrdersTableHeaderView : UserControl
{
    public OrdersTableHeaderView()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// False skips the XAML, leaving no checkboxes or clear button.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

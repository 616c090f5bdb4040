using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Orders;

public class OrdersWidgetHeaderView : UserControl
{
    public OrdersWidgetHeaderView()
    {
        InitializeComponent(true);
    }
    
    /// <summary>
    /// False skips the XAML, so neither title nor status appears.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

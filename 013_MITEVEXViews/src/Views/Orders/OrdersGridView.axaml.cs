using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.ViewModels.Windows;
using VirtualGrid.Avalonia.Views.DataGrid;

namespace MITEVEX.Views.Views.Orders;

public class OrdersGridView : UserControl
{
    public OrdersGridView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// False skips the XAML, so neither the grid nor the file dialog behavior is created.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

/*
 * Avalonia user control whose code-behind does nothing beyond loading the layout declared in its
 * paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Views.Controls;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.Views.Views.Orderbook.Controls;
using VirtualGrid.Avalonia.Controls;
using Button = Avalonia.Controls.Button;

namespace MITEVEX.Views.Views.Orderbook;

public partial class OrderbookItemView : UserControl
{
    public OrderbookItemView()
    {
        // Builds the child controls from the paired XAML; without this call the view would show no
        // content.
        InitializeComponent();
    }
}

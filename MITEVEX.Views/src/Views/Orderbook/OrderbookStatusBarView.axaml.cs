/*
 * Code-behind for an Avalonia user control whose content comes from its XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Orderbook
{
    public partial class OrderbookStatusBarView : UserControl
    {
        public OrderbookStatusBarView()
        {
            // Builds the XAML-defined content; without this the control stays empty.
            this.InitializeComponent();
        }
    }
}

/*
 * Avalonia user control whose constructor only builds the control from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Views.Orderbook;

namespace MITEVEX.Views.Views.Orderbook
{
    public partial class OrderbookWidgetView : UserControl
    {
        public OrderbookWidgetView()
        {
            // Run this first, before any code touches the child controls.
            InitializeComponent();
        }
    }
}

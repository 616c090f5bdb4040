/*
 * Avalonia user control whose code-behind does nothing except load its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Views.Views.Orderbook.Layouts;
using Avalonia.Markup.Xaml.Styling;

namespace MITEVEX.Views.Views.Orderbook
{
    public partial class OrderbookView : UserControl
    {
        public OrderbookView()
        {
            // Builds the child controls from the markup, so named children can be used only after
            // this call.
            InitializeComponent();
        }
    }
}

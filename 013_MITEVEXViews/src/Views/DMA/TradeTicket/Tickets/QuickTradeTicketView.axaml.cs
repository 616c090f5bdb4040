using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets
{
    public class QuickTradeTicketView : UserControl
    {
        public QuickTradeTicketView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the markup, so no XAML-defined content is built.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}

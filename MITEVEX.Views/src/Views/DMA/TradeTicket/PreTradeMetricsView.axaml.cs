/*
 * Avalonia user control whose constructor just loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket
{
    public partial class PreTradeMetricsView : UserControl
    {
        public PreTradeMetricsView()
        {
            InitializeComponent();
        }
    }
}

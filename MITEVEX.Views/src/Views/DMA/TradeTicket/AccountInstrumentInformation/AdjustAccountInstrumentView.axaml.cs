/*
 * Avalonia user control whose layout comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.AccountInstrumentInformation
{
    public partial class AdjustAccountInstrumentView : UserControl
    {
        public AdjustAccountInstrumentView()
        {
            // Builds the markup-declared controls; they stay unavailable until this runs.
            InitializeComponent();
        }
    }
}

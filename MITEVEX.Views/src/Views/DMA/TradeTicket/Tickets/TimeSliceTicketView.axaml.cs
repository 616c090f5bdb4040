/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets
{
    using Avalonia.Controls;

    public partial class TimeSliceTicketView : UserControl
    {
        public TimeSliceTicketView()
        {
            this.InitializeComponent();
        }
    }
}

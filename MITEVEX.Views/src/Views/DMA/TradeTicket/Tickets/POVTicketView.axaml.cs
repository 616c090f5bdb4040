/*
 * Avalonia user control whose code-behind only loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.Views.Behaviors;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets
{
    public partial class POVTicketView : UserControl
    {
        public POVTicketView()
        {
            // Builds the controls declared in the paired markup file.
            InitializeComponent();
        }
    }
}

/*
 * Avalonia user control whose code-behind only builds the control from its XAML markup, with no
 * further logic.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.TradingView;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.Views.Views.DMA.TradeTicket.AccountInstrumentInformation;
using Observable = global::System.Reactive.Linq.Observable;
using PlacementMode = Avalonia.Controls.PlacementMode;

namespace MITEVEX.Views.Views.DMA.TradeTicket
{
    public partial class TradeTicketView : UserControl
    {
        public TradeTicketView()
        {
            // Loads the markup and connects named elements, so it must run before any code touches
            // those elements.
            InitializeComponent();
        }
    }
}

/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.DMA.TradeTicket.InstrumentInformation;
public partial class InstrumentInformationView : UserControl
{
    public InstrumentInformationView()
    {
        // Loads that markup; named child controls are unavailable until this runs.
        InitializeComponent();
    }
}

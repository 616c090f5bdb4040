/*
 * Avalonia user control code-behind; its layout comes from paired markup.
 */
using Avalonia.Controls;
namespace MITEVEX.Views.Views.DMA.TradeTicket.AccountInstrumentInformation;

public partial class AccountInformationView : UserControl
{
    public AccountInformationView()
    {
        // Builds the markup-defined child controls, which exist only after this call.
        InitializeComponent();
    }
}

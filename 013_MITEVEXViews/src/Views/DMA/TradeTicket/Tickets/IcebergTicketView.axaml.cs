using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public class IcebergTicketView : UserControl
{
    public IcebergTicketView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the paired markup, so no content is built.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

/*
 * Code-behind whose constructor only loads the control's XAML layout; nothing else.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.SimExchange;

public partial class DevToolsSimExchangeTradingHaltTabView : UserControl
{
    public DevToolsSimExchangeTradingHaltTabView()
    {
        InitializeComponent();
    }
}

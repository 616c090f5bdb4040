/*
 * Code-behind with no logic of its own: the constructor only loads the XAML layout.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.SimExchange;

public partial class DevToolsSimExchangeInstrumentChangesTabView : UserControl
{
    public DevToolsSimExchangeInstrumentChangesTabView()
    {
        InitializeComponent();
    }
}

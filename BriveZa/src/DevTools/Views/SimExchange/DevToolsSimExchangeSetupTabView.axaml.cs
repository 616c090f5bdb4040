/*
 * Avalonia user control whose code only loads its markup layout.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.SimExchange;

public partial class DevToolsSimExchangeSetupTabView : UserControl
{
    public DevToolsSimExchangeSetupTabView()
    {
        // Builds the child controls declared in the markup.
        InitializeComponent();
    }
}

/*
 * Avalonia user control code-behind whose constructor only loads the layout declared in its paired
 * markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DevTools;

public partial class DevToolInstrumentServiceView : UserControl
{
    public DevToolInstrumentServiceView()
    {
        InitializeComponent();
    }
}

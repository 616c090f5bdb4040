/*
 * Code-behind for an Avalonia user control whose layout is defined in XAML.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views;

public partial class DevToolsBobsView : UserControl
{
    public DevToolsBobsView()
    {
        // Loads the XAML content, so named child controls exist only after this call.
        InitializeComponent();
    }
}

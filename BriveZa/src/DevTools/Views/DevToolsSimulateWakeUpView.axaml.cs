/*
 * Code-behind that only loads this control's XAML layout when constructed.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views;

public partial class DevToolsSimulateWakeUpView : UserControl
{
    public DevToolsSimulateWakeUpView()
    {
        InitializeComponent();
    }
}

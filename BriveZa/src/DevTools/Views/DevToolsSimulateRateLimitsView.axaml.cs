/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BriveZa.DevTools.Views;


public partial class DevToolsSimulateRateLimitsView : UserControl
{
    public DevToolsSimulateRateLimitsView()
    {
        InitializeComponent();
    }
}

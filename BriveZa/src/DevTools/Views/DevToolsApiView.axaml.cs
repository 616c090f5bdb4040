using Avalonia.Controls;

namespace BriveZa.DevTools.Views;

/// <summary>
/// DevTool view for API server endpoint exploration.
/// </summary>
public partial class DevToolsApiView : UserControl
{
    public DevToolsApiView()
    {
        // Loads the XAML, whose compiled bindings expect a DevToolsApiViewModel DataContext.
        InitializeComponent();
    }
}

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BriveZa.DevTools.Views;


public partial class DevToolsSimulateRateLimitsView : UserControl
{
    public DevToolsSimulateRateLimitsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, so no child controls exist.
    /// </summary>
    public void InitializeComponent([System.Diagnostics.CodeAnalysis.ConstantExpected] bool loadXaml = true)

    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}

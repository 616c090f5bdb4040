using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BriveZa.DevTools.Views;

public partial class DevToolsDirectoriesView : UserControl
{
    public DevToolsDirectoriesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML, so no path rows appear.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}

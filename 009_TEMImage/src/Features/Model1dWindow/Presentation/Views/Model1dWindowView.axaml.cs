using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TEMImage.Features.Model1dWindow.Presentation.Infrastructure;

namespace TEMImage.Features.Model1dWindow.Presentation.Views;

public class Model1dWindowView : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    internal Grid PlotHost;

    public Model1dWindowView()
    {
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        var nameScope = this.FindNameScope();
        PlotHost = nameScope?.Find<Grid>("PlotHost");
    }

    static Model1dWindowView()
    {
        Model1dWindowContextMenu.EnsureRegistered();
    }
}

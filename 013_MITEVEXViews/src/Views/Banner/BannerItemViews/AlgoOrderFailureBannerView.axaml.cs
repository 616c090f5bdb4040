using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner.BannerItemViews;

/// <summary>
/// Sets no DataContext, so Title, Value and NumFailure bind to whatever context the host assigns.
/// </summary>
public class AlgoOrderFailureBannerView : UserControl
{

    public AlgoOrderFailureBannerView()
    {
        InitializeComponent();
    }

    [ExcludeFromCodeCoverage]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}

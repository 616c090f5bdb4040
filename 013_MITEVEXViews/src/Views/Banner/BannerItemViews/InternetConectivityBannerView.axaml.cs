using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner.BannerItemViews;

/// <summary>
/// Sets no DataContext. Title and Value bind to the context the host assigns, and the banner stays
/// empty without it.
/// </summary>
public class InternetConectivityBannerView : UserControl
{
    
    public InternetConectivityBannerView()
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

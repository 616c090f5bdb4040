using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;
using global::Avalonia.Styling;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Media.Immutable;
using global::MITEVEX.WebService.Models;
namespace MITEVEX.Views.Views.Authentication.SetupOTP;
public class SelectOTPProviderView : global::Avalonia.Controls.UserControl
{
    public SelectOTPProviderView()
    {
        InitializeComponent(true);

    }
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    [ExcludeFromCodeCoverage]

    public void InitializeComponent([global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Rider is not smart enough to realize, that this method is always called from ctor")] bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Settings;

public class SettingsGeneralView : UserControl
{
    public SettingsGeneralView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the paired .axaml, leaving the control without content or
    /// bindings.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}

/*
 * Loads the view's markup and binds the two named list boxes from its name scope to fields, so
 * code in the class can reach them after construction.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.Header;

public partial class InstrumentSelectionView : UserControl
{
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    internal global::Avalonia.Controls.ListBox lbCloseItems;
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    internal global::Avalonia.Controls.ListBox lbItems;
    public InstrumentSelectionView()
    {
        this.InitializeComponent();
    }
    /// <summary>
    /// With loadXaml false the markup is skipped, and the fields take whatever the current name
    /// scope holds, or null when no scope is found.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        global::Avalonia.Controls.INameScope __nameScopeOfThis = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        lbCloseItems = __nameScopeOfThis?.Find<global::Avalonia.Controls.ListBox>("lbCloseItems");
        lbItems = __nameScopeOfThis?.Find<global::Avalonia.Controls.ListBox>("lbItems");
    }
}

/*
 * Code-behind for a header user control. The constructor calls InitializeComponent, which loads
 * the control's matching Avalonia markup onto this instance.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Core.Views;

namespace MITEVEX.Views.Views.DMA.DepositsAndWithdraws;

public partial class DepositsAndWithdrawsWidgetHeaderView : UserControl
{
    public DepositsAndWithdrawsWidgetHeaderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips the markup load entirely.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}

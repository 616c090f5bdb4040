/*
 * Code-behind for a widget user control. Its constructor runs InitializeComponent, which loads the
 * matching Avalonia markup onto this instance.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.DMA.HistoricalPrice;

public class HistoricalPriceWidgetView : UserControl
{
    public HistoricalPriceWidgetView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A false argument skips the load.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode (
        "Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator",
        "11.3.12.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if( loadXaml )
            AvaloniaXamlLoader.Load( this );
    }
}

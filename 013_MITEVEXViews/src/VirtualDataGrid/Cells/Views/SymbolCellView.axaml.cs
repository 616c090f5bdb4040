using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public class SymbolCellView : UserControl
{
    public SymbolCellView()
    {
        InitializeComponent(true);
    }

    [ExcludeFromCodeCoverage]
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

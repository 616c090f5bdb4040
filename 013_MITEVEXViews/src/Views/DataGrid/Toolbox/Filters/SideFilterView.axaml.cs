using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public class SideFilterView : UserControl
{
    public SideFilterView()
    {
        // Loads the markup; Long and Short share one radio group, so checking one unchecks the
        // other.
        InitializeComponent(true);
    }
    
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

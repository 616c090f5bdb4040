using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace MITEVEX.Views.Widgets;

/// <summary>
/// Compact account summary with its sections stacked vertically.
/// </summary>
public partial class GeneralInfoView : UserControl
{
    public GeneralInfoView()
    {
        // Loads the paired axaml, whose compiled bindings expect a GeneralInfoViewModel data
        // context.
        InitializeComponent();
    }
}

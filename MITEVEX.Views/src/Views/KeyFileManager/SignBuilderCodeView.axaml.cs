using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.KeyFileManager;

/// <summary>
/// Interaction logic for SignBuilderCodeView.axaml
/// </summary>
public partial class SignBuilderCodeView : UserControl
{
    public SignBuilderCodeView()
    {
        // Loads the AXAML markup, whose bindings expect a SignBuilderCodeViewModel DataContext.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.Login;

/// <summary>
/// Interaction logic for EnterOTPView.axaml
/// </summary>
public partial class EnterOTPView : UserControl
{
    public EnterOTPView()
    {
        // Loads the XAML, whose compiled bindings expect an EnterOTPViewModel DataContext.
        InitializeComponent();
    }
}

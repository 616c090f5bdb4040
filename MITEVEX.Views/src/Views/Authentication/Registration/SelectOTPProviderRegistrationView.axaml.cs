/*
 * Avalonia user control code-behind whose constructor only loads its XAML markup; it holds no
 * state or logic.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.Registration;

public partial class SelectOTPProviderRegistrationView : UserControl
{
    public SelectOTPProviderRegistrationView()
    {
        InitializeComponent();
    }
}

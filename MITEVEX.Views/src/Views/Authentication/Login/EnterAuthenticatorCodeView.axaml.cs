/*
 * Avalonia user control with no logic of its own beyond loading its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Authentication.Login;

public partial class EnterAuthenticatorCodeView : UserControl
{
    public EnterAuthenticatorCodeView()
    {
        InitializeComponent();
    }
}

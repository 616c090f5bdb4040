/*
 * Code-behind for an Avalonia user control defined in XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.Guest;

public partial class AuthenticationFromGuestView : UserControl
{
    public AuthenticationFromGuestView()
    {
        this.InitializeComponent(loadXaml: true);
    }
}

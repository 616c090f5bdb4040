/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.SetupOTP;

public partial class SetupAuthenticatorView : UserControl
{
    public SetupAuthenticatorView()
    {
        // Passing true has the generated initializer load the XAML.
        InitializeComponent(true);
    }
}

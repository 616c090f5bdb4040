/*
 * Avalonia user control whose constructor only loads its XAML markup; it adds no other behaviour.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.Registration;

public partial class SetupYubikeyRegistrationView : UserControl
{
    public SetupYubikeyRegistrationView()
    {
        InitializeComponent();
    }
}

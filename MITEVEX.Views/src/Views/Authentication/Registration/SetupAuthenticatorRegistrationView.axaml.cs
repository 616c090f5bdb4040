/*
 * Registration subclass of the shared authenticator setup view; its constructor only calls
 * InitializeComponent, which this non-partial class does not declare itself.
 */
using MITEVEX.Views.Views.Authentication.SetupOTP;

namespace MITEVEX.Views.Views.Authentication.Registration;

public class SetupAuthenticatorRegistrationView : SetupAuthenticatorView
{
    public SetupAuthenticatorRegistrationView()
    {
        InitializeComponent();
    }
}

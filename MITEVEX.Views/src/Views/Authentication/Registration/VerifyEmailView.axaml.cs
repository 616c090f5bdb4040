using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.Registration;

public partial class VerifyEmailView : UserControl
{
    public VerifyEmailView()
    {
        // Loads the XAML content; the view stays empty without this call.
        InitializeComponent();
    }
}

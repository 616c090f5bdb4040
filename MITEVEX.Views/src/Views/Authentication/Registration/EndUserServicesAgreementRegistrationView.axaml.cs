/*
 * Avalonia user control code-behind; the constructor only builds the layout declared in its paired
 * XAML.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MITEVEX.Views.Views.Authentication.Registration
{
    public partial class EndUserServicesAgreementRegistrationView : UserControl
    {
        public EndUserServicesAgreementRegistrationView()
        {
            InitializeComponent();
        }
    }
}

using Avalonia.Controls;
using Avalonia.Interactivity;
using MITEVEX.Core.ViewModels.Authentication.Registration;
using MITEVEX.ViewModels.Components;
using MITEVEX.ViewModels.Helpers.Enums;

namespace MITEVEX.Views.Views.Authentication.Registration
{
    public partial class EndUserServicesAgreementRegistrationView : UserControl
    {
        public EndUserServicesAgreementRegistrationView()
        {
            // Loads the XAML, which passes this view's own DataContext unchanged to the nested
            // EndUserServicesAgreementView.
            InitializeComponent();
        }
    }
}

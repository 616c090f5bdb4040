/*
 * Avalonia user control whose only logic is loading its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Authentication.Registration
{
    public partial class EndUserServicesAgreementView : UserControl
    {
        public EndUserServicesAgreementView()
        {
            // Without this call, the markup's controls are never created.
            InitializeComponent();
        }
    }
}

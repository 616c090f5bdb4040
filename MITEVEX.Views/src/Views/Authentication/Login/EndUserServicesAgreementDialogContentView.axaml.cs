/*
 * Avalonia user control whose constructor only loads the control tree defined in its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Authentication.Login;

public partial class EndUserServicesAgreementDialogContentView : UserControl
{
    public EndUserServicesAgreementDialogContentView()
    {
        InitializeComponent();
    }
}

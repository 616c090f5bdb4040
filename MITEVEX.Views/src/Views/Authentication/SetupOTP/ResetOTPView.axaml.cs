/*
 * Avalonia user control whose constructor loads its XAML-defined layout via InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.SetupOTP;

public partial class ResetOTPView : UserControl
{
    public ResetOTPView()
    {
        InitializeComponent();
    }
    
}

/*
 * Avalonia user control code-behind; its constructor loads the markup-defined layout and adds no
 * behaviour.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.SetupOTP;

public partial class ResetOTPDialogContentView : UserControl
{
    public ResetOTPDialogContentView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor only builds the controls declared in its markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.SetupOTP;

public partial class SetupYubikeyView : UserControl
{
    public SetupYubikeyView()
    {
        InitializeComponent();
    }
}

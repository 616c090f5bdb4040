/*
 * Avalonia code-behind for a user control whose constructor only builds its declared markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication.Login;

public partial class EnterYubikeyCodeView : UserControl
{
    public EnterYubikeyCodeView()
    {
        InitializeComponent();
    }
}

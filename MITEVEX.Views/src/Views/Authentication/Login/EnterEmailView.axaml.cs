/*
 * Avalonia user control whose constructor only loads the control's XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Authentication.Login;

public partial class EnterEmailView : UserControl
{
    public EnterEmailView()
    {
        // Builds the control tree from markup; controls are unavailable before this.
        this.InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor loads the layout declared in its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Settings;

public partial class AuthorizeTelegramView : UserControl
{
    public AuthorizeTelegramView()
    {
        InitializeComponent();
    }
}

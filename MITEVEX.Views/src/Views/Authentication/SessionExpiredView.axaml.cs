/*
 * Avalonia user control code-behind whose constructor only loads the layout declared in its
 * markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Authentication;

public partial class SessionExpiredView : UserControl
{
    public SessionExpiredView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for an Avalonia user control whose layout comes from XAML.
 */
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Servers;

public partial class ServerSpinner : Avalonia.Controls.UserControl
{
    public ServerSpinner()
    {
        // Passing true loads the paired XAML markup.
        InitializeComponent(true);
    }
}

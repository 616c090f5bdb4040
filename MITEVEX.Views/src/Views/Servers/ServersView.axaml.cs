/*
 * Avalonia user control whose constructor only loads its XAML-declared layout, with no further
 * logic.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using MITEVEX.Views.Views.Servers.Behaviors;

namespace MITEVEX.Views.Views.Servers;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control code-behind whose constructor only builds the layout declared in its
 * paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.InternetHealth;

public partial class InternetHealthEndPointPingView : UserControl
{
    public InternetHealthEndPointPingView()
    {
        this.InitializeComponent();
    }
}

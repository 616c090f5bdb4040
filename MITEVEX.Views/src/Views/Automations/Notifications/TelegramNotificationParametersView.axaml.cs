/*
 * Code-behind for an Avalonia user control defined in XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Notifications;

public partial class TelegramNotificationParametersView : UserControl
{
    public TelegramNotificationParametersView()
    {
        // Loads the paired XAML markup into this control.
        InitializeComponent();
    }
}

/*
 * Avalonia user control code-behind whose constructor only builds its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Notifications;

public partial class WebhookNotificationParametersView : UserControl
{
    public WebhookNotificationParametersView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control; construction just loads the markup-defined visual tree.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Notifications;

public partial class WebhookNotificationView : UserControl
{
    public WebhookNotificationView()
    {
        InitializeComponent();
    }
}

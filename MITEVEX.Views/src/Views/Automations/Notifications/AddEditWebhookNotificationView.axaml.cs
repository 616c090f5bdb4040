/*
 * Code-behind whose constructor only loads the control's markup, so the layout comes entirely from
 * that markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Automations.Notifications;

public partial class AddEditWebhookNotificationView : UserControl
{
    public AddEditWebhookNotificationView()
    {
        InitializeComponent();
    }
}

/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Notifications;

public partial class AddEditTelegramNotificationView : UserControl
{
    public AddEditTelegramNotificationView()
    {
        InitializeComponent();
    }
}

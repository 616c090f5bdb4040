/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Notifications
{
    public partial class AddEditNotificationView : UserControl
    {
        public AddEditNotificationView()
        {
            // Passing true makes the generated method load that markup.
            InitializeComponent(true);
        }
    }
}

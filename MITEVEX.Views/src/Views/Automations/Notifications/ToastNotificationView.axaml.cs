/*
 * Avalonia user control code-behind whose constructor only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;

namespace MITEVEX.Views.Views.Automations.Notifications;

public partial class ToastNotificationView : UserControl {



    public ToastNotificationView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}

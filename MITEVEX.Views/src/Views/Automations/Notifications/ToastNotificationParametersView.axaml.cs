/*
 * Avalonia user control code-behind whose constructor does nothing beyond loading its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Automations.Notifications;

public partial class ToastNotificationParametersView : UserControl
{

    public ToastNotificationParametersView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}

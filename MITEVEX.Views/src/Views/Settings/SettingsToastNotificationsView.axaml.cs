/*
 * Avalonia user control code-behind whose constructor only loads its generated markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Settings;

public partial class SettingsToastNotificationsView : UserControl
{
    public SettingsToastNotificationsView()
    {
        InitializeComponent();
    }
}

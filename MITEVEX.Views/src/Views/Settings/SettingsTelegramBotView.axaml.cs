/*
 * Avalonia user control code-behind; the constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Settings;

public partial class SettingsTelegramBotView : UserControl
{
    public SettingsTelegramBotView()
    {
        InitializeComponent();
    }
}

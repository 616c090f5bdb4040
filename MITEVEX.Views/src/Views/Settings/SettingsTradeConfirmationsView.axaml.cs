/*
 * Avalonia user control whose contents come entirely from its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Settings;

public partial class SettingsTradeConfirmationsView : UserControl
{
    public SettingsTradeConfirmationsView()
    {
        // Loads the paired XAML markup into this control.
        InitializeComponent();
    }
}

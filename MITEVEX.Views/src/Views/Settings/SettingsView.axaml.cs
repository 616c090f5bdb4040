/*
 * Avalonia settings user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }
}

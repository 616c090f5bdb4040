/*
 * Avalonia user control whose constructor only loads its XAML-declared content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Settings;

public partial class SettingsGeneralView : UserControl
{
    public SettingsGeneralView()
    {
        // Without this call the control shows none of its XAML markup.
        InitializeComponent();
    }
}

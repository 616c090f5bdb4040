/*
 * Avalonia user control for trading settings; its only code loads the control's XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LoadingIndicators.Avalonia;
using MITEVEX.Core.Views.Controls;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.Views.Views.Settings;

namespace MITEVEX.Views.Views.Settings;

public partial class SettingsTradingView : UserControl
{
    public SettingsTradingView()
    {
        // Builds the controls declared in the XAML, so it must run before any child element is
        // used.
        InitializeComponent();
    }

}

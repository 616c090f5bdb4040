/*
 * Shows a settings control bound to itself, exposing a localized name, a description and a newly
 * constructed MapColorShortcuts value.
 */
using Avalonia.Controls;
using TEMImage.Shared.Localization.Service;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

public partial class MapColorShortcutsSettingViewPreview : UserControl
{
    public string DisplayName => SettingsLocalization.Resolve("MapColorShortcuts_DisplayName", "MapColorShortcuts");

    public string Description => SettingsLocalization.Resolve("MapColorShortcuts_Description", string.Empty);

    public MapColorShortcuts Value { get; } = new();

    public MapColorShortcutsSettingViewPreview()
    {
        InitializeComponent();
        // Setting the control as its own DataContext lets the XAML bindings read these properties.
        DataContext = this;
    }
}

/*
 * Holds the gesture text for three shortcuts, such as "D" or "Ctrl+R". KeyboardShortcutHandler
 * reparses these strings on every key event, so empty or unparseable text makes that shortcut
 * never fire rather than raising an error.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.UI.Settings;

[AppSettingsFeature(
    FeatureName = "Shortcuts",
    Description = "Keyboard shortcuts used by the application",
    PreferencesPage = "Shortcuts",
    PreferencesPageOrder = 0,
    AllowRestoreDefaults = true)]
public sealed class KeyboardShortcutSettings
{
    [AppSettingSection("DataSelection", DisplayName = "Data selection")]
    [AppSettingValue(
        DisplayName = "Disable selected data",
        Description = "Shortcut used to disable selected data points in Data Plot and Sounding Plot",
        KeyGesture = true)]
    public string DisableSelectedData { get; set; } = "D";

    [AppSettingSection("DataSelection", DisplayName = "Data selection")]
    [AppSettingValue(
        DisplayName = "Enable selected data",
        Description = "Shortcut used to enable selected data points in Data Plot and Sounding Plot",
        KeyGesture = true)]
    public string EnableSelectedData { get; set; } = "E";

    /// <summary>
    /// "Ctrl+R" parses to the Control modifier plus Key.R. Ctrl+Shift+R does not match, because the
    /// handler requires the modifiers to be exactly equal.
    /// </summary>
    [AppSettingSection("Layout", DisplayName = "Dock layout")]
    [AppSettingValue(
        DisplayName = "Reset dock layout",
        Description = "Shortcut used to reset the dock layout",
        KeyGesture = true)]
    public string ResetLayout { get; set; } = "Ctrl+R";
}

/*
 * Declares six user-editable key gestures for the Single Sounding window, which the attributes
 * group onto the Shortcuts preferences page with restorable defaults.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.SingleSounding.Settings;

/// <summary>
/// Keyboard shortcuts for browsing around the Single Sounding window: stations and lines within the
/// current inversion run, plus switching between inversion runs.
/// </summary>
[AppSettingsFeature(
    FeatureName = "Single Sounding",
    Description = "Keyboard shortcuts for browsing stations, lines and inversions in the Single Sounding window",
    PreferencesPage = "Shortcuts",
    PreferencesPageOrder = 1,
    AllowRestoreDefaults = true)]
[AppSettingSection("SingleSounding", DisplayNameKey = "ContextMenu_SingleSoundingView")]
public sealed class SingleSoundingShortcutSettings
{
    /// <summary>
    /// Plain arrow keys move between stations (Up and Down) and lines (Left and Right); KeyGesture
    /// = true marks each default as a key gesture string.
    /// </summary>
    [AppSettingValue(DisplayName = "Previous station", KeyGesture = true)]
    public string PreviousStation { get; set; } = "Up";

    [AppSettingValue(DisplayName = "Next station", KeyGesture = true)]
    public string NextStation { get; set; } = "Down";

    [AppSettingValue(DisplayName = "Previous line", KeyGesture = true)]
    public string PreviousLine { get; set; } = "Left";

    [AppSettingValue(DisplayName = "Next line", KeyGesture = true)]
    public string NextLine { get; set; } = "Right";

    /// <summary>
    /// The inversion shortcuts reuse Up and Down with Shift added, so they stay distinct from the
    /// station shortcuts.
    /// </summary>
    [AppSettingValue(DisplayName = "Previous inversion", KeyGesture = true)]
    public string PreviousInversion { get; set; } = "Shift+Up";

    [AppSettingValue(DisplayName = "Next inversion", KeyGesture = true)]
    public string NextInversion { get; set; } = "Shift+Down";
}

/*
 * Holds the default colours for raw GPS points, off-line raw GPS points, station GPS points, the
 * highlighted line, model points and profile lines, plus the ten-slot shortcut palette. The class
 * has no feature attribute of its own; AppearanceSettings exposes it as Defaults. Its plain colour
 * properties raise no change events, and only the nested Shortcuts object notifies.
 */
using System;
using Avalonia.Media;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.UI.Settings;

public sealed class MarkerAndLineDefaultsSettings : ICloneable
{
    /// <summary>
    /// Each default is parsed or looked up at construction, so a new instance always starts from
    /// these colours.
    /// </summary>
    [AppSettingValue(
        DisplayNameKey = "MapColorShortcutPalette_RawGpsPoints",
        DescriptionKey = "MapColorSettings_RawGpsPointColor_Description")]
    public Color RawGpsPointColor { get; set; } = Color.Parse("#000000");

    [AppSettingValue(
        DisplayNameKey = "MapPointsEditor_RawGpsOffLine",
        DescriptionKey = "MarkerAndLineDefaultsSettings_RawGpsNonProductionPointColor_Description")]
    public Color RawGpsNonProductionPointColor { get; set; } = Color.Parse("#6B7280");

    /// <summary>
    /// This default and HighlightedLineColor's default come from the same hex string, so both start
    /// out identical until one is changed.
    /// </summary>
    [AppSettingValue(
        DisplayNameKey = "MapPointsEditor_StationGps",
        DescriptionKey = "MapColorSettings_StationGpsPointColor_Description")]
    public Color StationGpsPointColor { get; set; } = Color.Parse("#F59E0B");

    [AppSettingValue(
        DisplayNameKey = "MapPointsEditor_HighlightedLine",
        DescriptionKey = "MarkerAndLineDefaultsSettings_HighlightedLineColor_Description")]
    public Color HighlightedLineColor { get; set; } = Color.Parse("#F59E0B");

    [AppSettingValue(
        DisplayNameKey = "MapColorSettings_ModelPoints",
        DescriptionKey = "MapColorSettings_ModelPointColor_Description")]
    public Color ModelPointColor { get; set; } = Color.Parse("#FF0000");

    [AppSettingValue(
        DisplayNameKey = "MapColorSettings_ProfileLines",
        DescriptionKey = "MapColorSettings_ProfileLineColor_Description")]
    public Color ProfileLineColor { get; set; } = Colors.Magenta;

    /// <summary>
    /// The whole palette is exposed as one setting value. Replacing Shortcuts swaps the object, so
    /// handlers attached to the old palette stop seeing changes.
    /// </summary>
    [AppSettingValue(
        DisplayNameKey = "MapColorShortcuts_DisplayName",
        DescriptionKey = "MapColorShortcuts_Description")]
    public MapColorShortcuts Shortcuts { get; set; } = new();

    /// <summary>
    /// Colours are copied as values and the palette through its own Clone, so the copy gets a
    /// separate palette. Shortcuts must be non-null when this runs.
    /// </summary>
    public object Clone() => new MarkerAndLineDefaultsSettings
    {
        RawGpsPointColor = RawGpsPointColor,
        RawGpsNonProductionPointColor = RawGpsNonProductionPointColor,
        StationGpsPointColor = StationGpsPointColor,
        HighlightedLineColor = HighlightedLineColor,
        ModelPointColor = ModelPointColor,
        ProfileLineColor = ProfileLineColor,
        Shortcuts = (MapColorShortcuts)Shortcuts.Clone(),
    };
}

/*
 * Multi-value converter that picks a vector icon for a settings category from two bound values, an
 * icon string and a display name, and returns the geometry itself or a flag saying whether one was
 * found. A resource key is chosen from keywords in the lower-cased name, the emoji table, then a
 * broader keyword list, and that key is looked up first in the application resources and then in
 * its styles. UsesStrokeIcon shares the same key choice, so the geometry and the stroke-style
 * decision stay in agreement.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Converters;

public sealed class SettingsCategoryIconConverter : IMultiValueConverter
{
    private const string HasGeometryMode = "HasGeometry";
    private const string UseTextMode = "UseText";
    /// <summary>
    /// Ordinal keys require exact emoji text; NormalizeIcon strips the emoji variation selector
    /// first so "⚙️" still matches "⚙".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IconResourceKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["🎨"] = "color_palette_ext",
            ["🗺"] = "maps_plain_ext",
            ["🌐"] = "navigation_regular",
            ["📐"] = "ruler_regular",
            ["📄"] = "document_regular",
            ["📈"] = "analytics_line_ext",
            ["🗃"] = "database_ext",
            ["💾"] = "save_regular",
            ["⚙"] = "settings_regular"
        };

    public object? Convert(
        IList<object?> values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        string? icon = GetStringValue(values, 0);
        string? displayName = GetStringValue(values, 1);
        Geometry? geometry = ResolveGeometry(icon, displayName);
        bool hasGeometry = geometry is not null;

        // With parameter "HasGeometry" the result is a bool, with "UseText" its inverse, so a view
        // can switch between icon and text; any other parameter, including null, returns the
        // geometry or null.
        return (parameter as string) switch
        {
            HasGeometryMode => hasGeometry,
            UseTextMode => !hasGeometry,
            _ => geometry
        };
    }

    /// <summary>
    /// True only for four resource keys, which are presumably drawn as outlines rather than filled
    /// shapes; any other key, or no key, returns false.
    /// </summary>
    public static bool UsesStrokeIcon(string? icon, string? displayName)
    {
        string? resourceKey = ResolveResourceKey(icon, displayName);
        return string.Equals(resourceKey, "maps_plain_ext", StringComparison.Ordinal) ||
               string.Equals(resourceKey, "models_ext", StringComparison.Ordinal) ||
               string.Equals(resourceKey, "chart_line_regular", StringComparison.Ordinal) ||
               string.Equals(resourceKey, "resistivity_maps_ext", StringComparison.Ordinal);
    }

    private static Geometry? ResolveGeometry(string? icon, string? displayName)
    {
        string? resourceKey = ResolveResourceKey(icon, displayName);
        if (string.IsNullOrWhiteSpace(resourceKey))
            return null;

        Application? application = Application.Current;
        // Application resources are checked before styles, so a geometry defined in both places
        // comes from the resources; a missing application or a non-geometry resource gives null.
        if (application?.Resources.TryGetResource(resourceKey, null, out object? applicationResource) == true &&
            applicationResource is Geometry resourceGeometry)
        {
            return resourceGeometry;
        }

        if (application?.Styles.TryGetResource(resourceKey, null, out object? styleResource) == true &&
            styleResource is Geometry styleGeometry)
        {
            return styleGeometry;
        }

        return null;
    }

    private static string? ResolveResourceKey(string? icon, string? displayName)
    {
        string? normalizedName = NormalizeName(displayName);
        // Keywords found by ResolveRequestedIcon override the icon string; e.g. name "Resistivity
        // Maps" with icon "⚙" yields resistivity_maps_ext, not settings_regular.
        string? requestedIcon = ResolveRequestedIcon(normalizedName);
        if (!string.IsNullOrWhiteSpace(requestedIcon))
            return requestedIcon;

        // Only when no priority keyword matches does the emoji decide; e.g. name "Display" with
        // icon "⚙" yields settings_regular.
        string? normalizedIcon = NormalizeIcon(icon);
        if (!string.IsNullOrWhiteSpace(normalizedIcon) &&
            IconResourceKeys.TryGetValue(normalizedIcon, out string? resourceKey))
        {
            return resourceKey;
        }

        if (string.IsNullOrWhiteSpace(normalizedName))
            return null;

        // From here the first keyword found wins, so order matters; e.g. "color map" matches "map"
        // before any later keyword.
        if (normalizedName.Contains("appearance", StringComparison.Ordinal))
            return "color_palette_ext";
        if (normalizedName.Contains("language", StringComparison.Ordinal))
            return "language_ext";
        if (normalizedName.Contains("license", StringComparison.Ordinal))
            return "key_ext";
        if (normalizedName.Contains("map", StringComparison.Ordinal))
            return "maps_plain_ext";
        if (normalizedName.Contains("visualization", StringComparison.Ordinal))
            return "eye_show_regular";
        if (normalizedName.Contains("model plot", StringComparison.Ordinal) ||
            normalizedName.Contains("plot", StringComparison.Ordinal) ||
            normalizedName.Contains("profile", StringComparison.Ordinal))
        {
            return "chart_line_regular";
        }
        if (normalizedName.Contains("filter", StringComparison.Ordinal))
            return "filter_ext";
        if (normalizedName.Contains("resistivity", StringComparison.Ordinal))
            return "resistivity_maps_ext";
        if (normalizedName.Contains("stack", StringComparison.Ordinal))
            return "models_ext";
        if (normalizedName.Contains("model", StringComparison.Ordinal))
            return "models_ext";
        if (normalizedName.Contains("workspace", StringComparison.Ordinal) ||
            normalizedName.Contains("database", StringComparison.Ordinal))
        {
            return "database_ext";
        }
        if (normalizedName.Contains("logging", StringComparison.Ordinal))
            return "document_regular";
        if (normalizedName.Contains("import", StringComparison.Ordinal))
            return "file_import_solid_ext";
        if (normalizedName.Contains("update", StringComparison.Ordinal))
            return "refresh_ext";

        return null;
    }

    private static string? ResolveRequestedIcon(string? normalizedName)
    {
        if (string.IsNullOrWhiteSpace(normalizedName))
            return null;

        // Order decides overlaps: "stack" is tested before "model plot", so "stack model plot"
        // yields models_ext, while "model plot options" yields chart_line_regular.
        if (normalizedName.Contains("license", StringComparison.Ordinal))
            return "key_ext";
        if (normalizedName.Contains("resistivity", StringComparison.Ordinal))
            return "resistivity_maps_ext";
        if (normalizedName.Contains("stack", StringComparison.Ordinal))
            return "models_ext";
        if (normalizedName.Contains("model plot", StringComparison.Ordinal))
            return "chart_line_regular";
        if (normalizedName.Contains("visualization", StringComparison.Ordinal))
            return "eye_show_regular";
        if (normalizedName.Contains("language", StringComparison.Ordinal))
            return "language_ext";
        if (normalizedName.Contains("filter", StringComparison.Ordinal))
            return "filter_ext";

        return null;
    }

    private static string? GetStringValue(IList<object?> values, int index)
    {
        // A shorter binding list or an unset value gives null instead of throwing, and non-string
        // values are turned into text with ToString.
        if (index >= values.Count)
            return null;

        object? value = values[index];
        if (value is null || value == AvaloniaProperty.UnsetValue)
            return null;

        return value as string ?? value.ToString();
    }

    private static string? NormalizeIcon(string? icon) =>
        string.IsNullOrWhiteSpace(icon)
            ? null
            : icon.Replace("\uFE0F", string.Empty, StringComparison.Ordinal).Trim();

    /// <summary>
    /// Removing the construction emoji and lower-casing lets the ordinal keyword tests match names
    /// regardless of case or that marker.
    /// </summary>
    private static string? NormalizeName(string? displayName) =>
        string.IsNullOrWhiteSpace(displayName)
            ? null
            : displayName.Replace("🚧", string.Empty, StringComparison.Ordinal)
                .Trim()
                .ToLowerInvariant();
}

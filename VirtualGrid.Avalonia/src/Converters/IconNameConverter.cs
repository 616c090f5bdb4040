/*
 * Resolves an icon key to an application resource for display. A key of the form
 * "iconLinkColor:{Name}" returns the shared iconLink geometry as a PathIcon tinted with one of the
 * named preset colours. If the name, the application or the geometry is missing, the whole key is
 * looked up as an ordinary resource. StreamGeometry resources are wrapped in a new PathIcon, other
 * resources are returned as found, and an unknown key gives UnsetValue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform;

namespace VirtualGrid.Avalonia.Converters;

public class IconNameConverter : IValueConverter
{
    // Named presets used by iconLinkColor:{Name} — values are applied in code, not via static resources.
    private static readonly IReadOnlyDictionary<string, Color> LinkColors =
        new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["Red"]    = Color.Parse("#FF453A"),
            ["Blue"]   = Color.Parse("#0A84FF"),
            ["Green"]  = Color.Parse("#30D158"),
            ["Yellow"] = Color.Parse("#FFD60A"),
            ["Purple"] = Color.Parse("#BF5AF2"),
            ["Orange"] = Color.Parse("#FF9F0A"),
            ["Pink"]   = Color.Parse("#FF375F"),
            ["Teal"]   = Color.Parse("#64D2FF"),
            ["Brown"]  = Color.Parse("#A2845E"),
        };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // iconLinkColor:{Color} — link glyph (iconLink resource) recolored in code.
        if (value is string key && key.StartsWith("iconLinkColor:", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "iconLinkColor:teal" leaves "teal", which matches the Teal entry because
            // the dictionary ignores case.
            var colorName = key.Substring("iconLinkColor:".Length);
            if (LinkColors.TryGetValue(colorName, out var linkColor)
                && Application.Current is { } appLink
                && appLink.TryGetResource("iconLink", out object? iconLinkGeometry)
                && iconLinkGeometry is Geometry linkGeometry)
            {
                // A new PathIcon and brush are built on each call, so callers never share one icon
                // instance.
                return new PathIcon
                {
                    Data = linkGeometry,
                    Foreground = new SolidColorBrush(linkColor, opacity: 1.0),
                };
            }
        }

        if (value is not null && Application.Current is { } app && app.TryGetResource(value, out object? icon))
        {
            // Only StreamGeometry is wrapped here, while the link branch accepts any Geometry.
            if (icon is StreamGeometry sg)
                return new PathIcon { Data = sg };
            return icon;
        }
        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return AvaloniaProperty.UnsetValue;
    }
}

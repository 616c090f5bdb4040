using System.Globalization;
using Avalonia.Controls;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.ThemeResources;

/// <summary>
/// Avalonia implementation of <see cref="IResourceResolver"/>. Reads raw theme
/// resources (Avalonia <c>Color</c>/<c>Brush</c> and numeric values) from a
/// live <see cref="Avalonia.Application"/>'s resource dictionary without
/// converting them to any particular graphics library type.
/// </summary>
public class ResourceResolver : IResourceResolver
{
    private readonly Avalonia.Application _app;

    /// <summary>
    /// Creates a resolver backed by the given Avalonia application.
    /// </summary>
    public ResourceResolver(Avalonia.Application app)
    {
        _app = app;
    }

    /// <summary>
    /// Looks up the raw Avalonia theme resource for the given key.
    /// </summary>
    public bool TryGetResource(string key, out object value)
    {
        // The lookup follows the current theme variant, so results change when the app switches
        // theme.
        return _app.TryFindResource(key, _app.ActualThemeVariant, out value);
    }

    /// <inheritdoc cref="IResourceResolver.GetDouble"/>
    public double GetDouble(string key, double? fallback = null)
    {
        if (TryGetDouble(key, out var value))
            return value;
        // A missing key without a fallback gives 0, with no error.
        return fallback ?? 0;
    }

    /// <inheritdoc cref="IResourceResolver.TryGetDouble"/>
    public bool TryGetDouble(string key, out double value)
    {
        // TryGetResource with the theme variant is used here, whereas TryGetResource above uses
        // TryFindResource.
        if (_app.TryGetResource(key, _app.ActualThemeVariant, out var resource))
        {
            switch (resource)
            {
                case double d:
                    value = d;
                    return true;
                case float f:
                    value = f;
                    return true;
                case int i:
                    value = i;
                    return true;
                case Avalonia.Thickness t:
                    // Thickness resources resolve to their left value.
                    value = t.Left;
                    return true;
                // Strings are parsed with invariant culture, so "1.5" works in any locale and
                // "1,5" is rejected.
                case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                    value = parsed;
                    return true;
            }
        }
        // An unrecognised type or an unparseable string counts as a miss.
        value = default;
        return false;
    }
}
